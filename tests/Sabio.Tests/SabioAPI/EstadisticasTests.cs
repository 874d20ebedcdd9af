/*
 * Seeds a throwaway PostgreSQL database with accounts, two operations and sales movements, several
 * of which must be filtered out. It checks EstadisticasService's seller ranking and per-period
 * seller figures. The fixture runs once per class, and tests read through fresh contexts from
 * Fabrica.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Estadisticas;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Sales statistics on PostgreSQL: the seller's client ranking adds up the sales of the last twelve
// months per account, leaving out cancelled movements, purchases and unnumbered movements.
public class EstadisticasTests : IClassFixture<EstadisticasTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_estadisticas";
        /// <summary>
        /// Only these tables are created from the EF script; the lookup needs the quoted name
        /// followed by a space.
        /// </summary>
        private static readonly string[] Tablas = { "MOVIMIENTOS", "MOVNOCONTABLES", "CUENTAS" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_estadisticas WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_estadisticas", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Relaxes NOT NULL on every non-key column, so movements can be inserted with just the
            // columns the service reads.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Cuentas.Add(new CuentasModel { Numint = 10, Tipo = 1, Nombre = "ALFA" });
            db.Cuentas.Add(new CuentasModel { Numint = 20, Tipo = 1, Nombre = "BETA" });
            // OPERAC on the movements points at these: operation 1 is a sale (Compra F) and
            // operation 2 a purchase (Compra T).
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 1, Compra = 'F' });
            db.Movnocontables.Add(new MovnocontablesModel { Numint = 2, Compra = 'T' });
            // Saved before the raw inserts, which run straight against the database outside the
            // change tracker.
            db.SaveChanges();
            // Movements are dated today, inside the twelve-month window; ExecuteSql turns each
            // interpolated value into a parameter, not SQL text.
            var hoy = DateTime.Today;
            // ALFA: 100 + 50; BETA: 300; left out: a cancelled one, a purchase operation, a purchase
            // movement, an unnumbered one and one of another seller.
            foreach (var (operac, numero, cancelado, compra, ctacte, vendedor, total) in new[]
            {
                (1, 1, 'F', 'F', 10, 5, 100m), (1, 2, 'F', 'F', 10, 5, 50m), (1, 3, 'F', 'F', 20, 5, 300m),
                (1, 4, 'T', 'F', 10, 5, 1000m), (2, 5, 'F', 'F', 10, 5, 1000m), (1, 6, 'F', 'T', 10, 5, 1000m),
                (1, 0, 'F', 'F', 10, 5, 1000m), (1, 7, 'F', 'F', 20, 6, 1000m),
            })
                db.Database.ExecuteSql($"INSERT INTO \"MOVIMIENTOS\" (\"OPERAC\", \"NUMERO\", \"CANCELADO\", \"COMPRA\", \"FECHA\", \"CTACTE\", \"VENDEDOR\", \"TOTAL\") VALUES ({operac}, {numero}, {cancelado}, {compra}, {hoy}, {ctacte}, {vendedor}, {total})");
            // Seller 7 sold once, in the afternoon of last month's last day.
            var ultimoDiaMesPasado = new DateTime(hoy.Year, hoy.Month, 1).AddDays(-1).AddHours(15);
            // Last day of the previous month at 15:00, built as the first of this month minus one
            // day plus 15 hours; a period ending at that day's midnight would miss it.
            db.Database.ExecuteSql($"INSERT INTO \"MOVIMIENTOS\" (\"OPERAC\", \"NUMERO\", \"CANCELADO\", \"COMPRA\", \"FECHA\", \"CTACTE\", \"VENDEDOR\", \"TOTAL\") VALUES (1, 8, 'F', 'F', {ultimoDiaMesPasado}, 10, 7, 70)");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// Ignores the alias; every call gets a fresh context on the test database.
    /// </summary>
    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    public EstadisticasTests(Base _) { }

    [Fact]
    public async Task RankingVendedor_SumaLasVentasPorCuentaYOrdenaPorMonto()
    {
        // The service gets the context factory, an empty cache stub and an Alias claim of test.
        var servicio = new EstadisticasService(new Fabrica(), ContabilidadAsientosTests.Doble<ICacheService>.Con(new()),
            new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } });

        // In seller 5's ranking, BETA's single 300 ranks above ALFA's 100 + 50 = 150 over two
        // orders. The cancelled, purchase, unnumbered and other-seller rows add nothing.
        var r = await servicio.ObtenerRankingClientesVendedorAsync(5, 10, TipoFuenteVenta.Movimientos);

        Assert.True(r.Success);
        Assert.Equal(new[] { (1, 20, "BETA", 1, 300m), (2, 10, "ALFA", 2, 150m) },
            r.Data!.Select(x => (x.Posicion, x.IdCliente, x.NombreCliente, x.CantidadPedidos, x.MontoTotal)).ToArray());
    }

    [Fact]
    public async Task EstadisticasVendedor_MesPasado_IncluyeLasVentasConHoraDelUltimoDia()
    {
        var servicio = new EstadisticasService(new Fabrica(), ContabilidadAsientosTests.Doble<ICacheService>.Con(new()),
            new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } });

        // Seller 7 has only the 70 from the last day of the previous month, so that period shows
        // one order of 70.
        var r = await servicio.ObtenerEstadisticasVendedorAsync(7);

        Assert.True(r.Success);
        Assert.Equal((1, 70m), r.Data!.Where(p => p.Periodo == "Mes Pasado").Select(p => (p.CantidadPedidos, p.MontoTotal)).Single());
    }
}
