/*
 * Balance tests for CrmCobrosService.SaldoAsync on PostgreSQL. The Base fixture builds the
 * database once, and xUnit shares it across the class's tests. Account 10 has SALDO 1500, and its
 * movements are used as follows. The overdue invoice 'fa' of 1000 minus the overdue receipt of 400
 * gives the expected 600. The invoice due in ten days and the one with no due date are not
 * overdue. Account 11's 9000 belongs to another counterpart. The 600 only holds if the lowercase
 * 'fa' counts as the FA document type. Total is 0 because the pending-documents double returns an
 * empty list, not the 1500 in SALDO.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.CobrosPagos;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// The CRM balance of an account on PostgreSQL (CrmCobrosService.SaldoAsync): the total is that of its pending
// documents (CrmFacturacion; none in the stand-in here), not CUENTAS.SALDO; the overdue part adds the overdue
// invoices and takes off the overdue collections of its movements (MOVCTAS by counterpart); without Mercado Pago
// the balance cannot be charged by link.
public class CrmCobrosSaldoTests : IClassFixture<CrmCobrosSaldoTests.Base>
{
    /// <summary>
    /// Created once by xUnit through IClassFixture. It drops, recreates and seeds the database
    /// before the first test runs.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_crmcobros";
        /// <summary>
        /// Tables taken from the model script; matching here is ordinal, so case must agree
        /// exactly.
        /// </summary>
        private static readonly string[] Tablas = { "CUENTAS", "MOVCTAS", "PARAMETROS", "USECASE", "COMPROBANTES" };

        public Base()
        {
            // Legacy timestamp mode must be on before Npgsql maps its first DateTime.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // FORCE ends any sessions still attached to an earlier copy, so the drop cannot be
                // blocked.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_crmcobros WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_crmcobros", con);
                create.ExecuteNonQuery();
            }
            // The context is disposed when the constructor ends; tests open their own contexts
            // through Nuevo.
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.Ordinal)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Non-key NOT NULL columns become nullable, so the seed INSERTs can name only the
            // columns these tests need.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // The account name ends in a space, and the test expects it trimmed. FA is signed '+'
            // and REC '-'.
            db.Database.ExecuteSqlRaw(@"
                INSERT INTO ""CUENTAS"" (""NUMINT"", ""TIPO"", ""NUMERO"", ""NOMBRE"", ""SALDO"", ""REGIVA"", ""VENDED"", ""PERMISO"") VALUES (10, 1, 10, 'Almacén Sur ', 1500, 1, 0, 0);
                INSERT INTO ""COMPROBANTES"" (""CODIGO"", ""TIPO"", ""SIGNO"") VALUES ('FA', 1, '+'), ('REC', 4, '-');
                INSERT INTO ""MOVCTAS"" (""CONTRAC"", ""VENCTO"", ""COMPRANT"", ""DEBE"", ""HABER"") VALUES
                    (10, CURRENT_DATE - 30, 'fa', 1000, 0),
                    (10, CURRENT_DATE - 5, 'REC', 0, 400),
                    (10, CURRENT_DATE + 10, 'FA', 500, 0),
                    (10, NULL, 'FA', 700, 0),
                    (11, CURRENT_DATE - 30, 'FA', 9000, 0);");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// Only the factory, the payment connections and CrmFacturacion are real; SaldoAsync's path
    /// here uses nothing else. The PARAMETROS table is created but left empty, and the
    /// pending-documents double returns no documents.
    /// </summary>
    private static CrmCobrosService Servicio() => new(new Fabrica(), new MercadoPagoConexiones(new Fabrica(), null!, null!, null!),
        null!, null!, null!, null!, null!, null!, null!, null!, new CrmFacturacion(null!, null!, ContabilidadAsientosTests.Doble<ICobrosPagosService>.Con(new()
        { ["ObtenerComprobantesPendientesAsync"] = _ => Task.FromResult(new List<ComprobantePendienteAplicacionDTO>()) }), null!, null!), null!, null!, null!, null!, null!, null!);

    [Fact]
    public async Task Vencido_suma_facturas_vencidas_menos_cobros_vencidos()
    {
        var saldo = await Servicio().SaldoAsync("test", 10);

        // Expected results: the name comes back trimmed, the total is 0 from the empty pending
        // list, and the overdue amount is 1000 − 400 = 600.
        Assert.Equal((10, "Almacén Sur", 0m, 600m), (saldo.Cuenta, saldo.Nombre, saldo.Total, saldo.Vencido));
        // No payment-link connection is set up for the alias, so the balance cannot be charged.
        Assert.False(saldo.PuedeCobrar);
    }

    [Fact]
    public async Task Cuenta_inexistente_no_tiene_saldo()
    {
        // Account 99 has no CUENTAS row, and the service throws KeyNotFoundException rather than
        // returning an empty balance.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Servicio().SaldoAsync("test", 99));
    }
}
