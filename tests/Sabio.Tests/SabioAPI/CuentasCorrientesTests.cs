/*
 * Checks current-account movements read from PostgreSQL. The Base fixture recreates the database
 * once for the class and fills one ctacte table with four rows. Each test opens its own context
 * and passes it to ObtenerMovimientosAsync with a filter.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Movimientos de cuenta corriente sobre PostgreSQL (CuentasCorrientesService): los de la cuenta en el
// período, con el importe al debe o al haber según el tipo y el saldo corrido; vencidos solo con saldo.
public class CuentasCorrientesTests : IClassFixture<CuentasCorrientesTests.Base>
{
    /// <summary>
    /// As an IClassFixture it is built once and shared by every test in the class.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_cuentascorrientes";

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_cuentascorrientes WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_cuentascorrientes", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            // Account 10 has an invoice of 1000 that is past due, a receipt of -400 with no due
            // date, and 300 due far in the future. Account 11 has 250 with no due date.
            db.Database.ExecuteSqlRaw(@"
                CREATE TABLE ctacte (ctacte int, asient int, fecha timestamp, total numeric, saltot numeric, oculta smallint,
                    tipo smallint, forpag smallint, monto numeric, fecven timestamp, moneda smallint, tasa numeric, retdgr numeric,
                    nombre varchar(40), concepto varchar(60), observ varchar(60));
                INSERT INTO ctacte VALUES
                    (10, 1, '2026-01-10', 1000, 1000, 0, 1, 1, 0, '2026-02-10', 1, 1, 0, 'Almacén Sur', 'FAC 1', ''),
                    (10, 2, '2026-01-20', -400, -400, 0, 1, 1, 0, NULL, 1, 1, 0, 'Almacén Sur', 'REC 2', ''),
                    (10, 3, '2026-03-05', 300, 300, 0, 1, 1, 0, '2099-01-01', 1, 1, 0, 'Almacén Sur', 'FAC 3', ''),
                    (11, 4, '2026-01-15', 250, 250, 0, 1, 1, 0, NULL, 1, 1, 0, 'Kiosco Norte', 'FAC 4', '');");
        }

        /// <summary>
        /// Each call makes a new context on the test database.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// A null dependency is enough because the context is handed to the tested method.
    /// </summary>
    private static CuentasCorrientesService Servicio() => new(null!);

    [Fact]
    public async Task Movimientos_del_periodo_van_al_debe_o_al_haber_con_saldo_corrido()
    {
        using var db = Base.Nuevo();
        // The January filter on account 10 keeps entries 1 and 2; entry 3 falls in March.
        var movs = await Servicio().ObtenerMovimientosAsync(db, new FiltroCtaCtesModel
        {
            CUENTA = 10, FECDSD = new DateTime(2026, 1, 1), FECHST = new DateTime(2026, 1, 31), REALES = true,
        }, 10);

        // 1000 goes to Debe and the balance is 1000; -400 goes to Haber as 400, leaving 1000 - 400
        // = 600.
        Assert.Equal(new[] { (1, 1000m, 0m, 1000m), (2, 0m, 400m, 600m) }, movs.Select(m => (m.Asiento, m.Debe, m.Haber, m.Saldo)));
    }

    [Fact]
    public async Task Vencidos_son_los_de_vencimiento_pasado_con_saldo()
    {
        using var db = Base.Nuevo();
        // Only entry 1 is overdue with a balance: 2 and 4 have no due date and 3 falls due in the
        // future.
        var movs = await Servicio().ObtenerMovimientosAsync(db, new FiltroCtaCtesModel { FVencidos = true }, 10);

        Assert.Equal(new[] { 1 }, movs.Select(m => m.Asiento));
    }
}
