/*
 * Checks the current-account browser against a PostgreSQL database that the Base fixture builds
 * once for the class. Base recreates the database, creates only the listed tables from the model's
 * DDL and relaxes non-key NOT NULL columns. It then seeds one account type, one locality, two
 * accounts and four movements, one of them hidden. Servicio builds the service with a caller that
 * has only an Alias claim, a factory that always opens that database, null for three dependencies,
 * and a default-answering proxy for IAlcanceCuentaService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Cuentas;
using SabioAPI.Services;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Current-account browser on PostgreSQL (ConsultaCtaCteService): the balances view adds each account's
// movements, shows its data with the names of its locality and account type, and hides the hidden
// movements from whoever is not root; a Desde balance above Hasta is refused before any query.
public class ConsultaCtaCteTests : IClassFixture<ConsultaCtaCteTests.Base>
{
    /// <summary>
    /// Built once by xUnit through IClassFixture and shared by both tests, which only read from it.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_consultactacte";
        /// <summary>
        /// The two V_ names are created here as plain tables, because their statements in the
        /// generated script begin with CREATE TABLE.
        /// </summary>
        private static readonly string[] Tablas = { "V_MOVCONTABLES_1", "V_MOVCONTABLES_SALDOS", "CUENTAS", "TIPOCUENTA", "LOCALIDADES", "CATEGORIAS" };

        public Base()
        {
            // Set before any Npgsql connection is opened in this fixture.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_consultactacte WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_consultactacte", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The match is ordinal and needs the quote and trailing space, so only the exact
                // listed names are created.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.Ordinal)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Account 11 has no locality; account 10 has movements of 1000 and −400, and account
            // 11 has 250 plus a hidden 9999 with OCULTA 1.
            db.Database.ExecuteSqlRaw(@"
                INSERT INTO ""TIPOCUENTA"" (""NUMERO"", ""NOMBRE"", ""ESDEUD"") VALUES (1, 'Deudores', 1);
                INSERT INTO ""LOCALIDADES"" (""NUMERO"", ""NOMBRE"", ""PROVIN"", ""PAIS"") VALUES (7, 'Rafaela', 1, 1);
                INSERT INTO ""CUENTAS"" (""NUMINT"", ""TIPO"", ""NUMERO"", ""NOMBRE"", ""LOCALI"") VALUES (10, 1, 10, 'Almacén Sur', 7), (11, 1, 11, 'Kiosco Norte', NULL);
                INSERT INTO ""V_MOVCONTABLES_1"" (""ASIENT"", ""CTACTE"", ""FECHA"", ""TIPO"", ""TOTAL"", ""MONEDA"", ""OCULTA"") VALUES
                    (1, 10, '2026-01-10', 1, 1000, 1, 0),
                    (2, 10, '2026-01-20', 1, -400, 1, 0),
                    (3, 11, '2026-01-15', 1, 250, 1, 0),
                    (4, 11, '2026-01-16', 1, 9999, 1, 1);");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    private static ConsultaCtaCteService Servicio() => new(
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test") }, "test")) } },
        new Fabrica(), null!, null!, null!, ContabilidadAsientosTests.Doble<IAlcanceCuentaService>.Con(new()));

    [Fact]
    public async Task Saldos_suman_los_movimientos_de_cada_cuenta_sin_los_ocultos()
    {
        var r = await Servicio().ConsultarAsync(new ConsultaCtaCteFiltrosDTO { VerSaldos = true });

        Assert.True(r.Success, r.Error);
        // Account 10 sums to 1000 − 400 = 600, and account 11 keeps 250 because the hidden 9999 is
        // left out; rows come back in account order.
        Assert.Equal(new[] { (10, 600m), (11, 250m) }, r.Saldos.Select(s => (s.CtaCte, s.Saldo)));
        // The locality and account type are names looked up from LOCALIDADES and TIPOCUENTA
        // through the account's codes.
        Assert.Equal(("Almacén Sur", "Rafaela", "Deudores"), (r.Saldos[0].Nombre, r.Saldos[0].Localidad, r.Saldos[0].TipoCuenta));
        // 600 + 250 = 850.
        Assert.Equal(850m, r.SaldoTotal);
    }

    [Fact]
    public async Task Saldo_desde_mayor_que_hasta_se_rechaza()
    {
        // 500 above 100 must be refused with exactly this message; no data is checked on this
        // path.
        var r = await Servicio().ConsultarAsync(new ConsultaCtaCteFiltrosDTO { VerSaldos = true, SaldoDesde = 500, SaldoHasta = 100 });

        Assert.False(r.Success);
        Assert.Equal("¡El saldo Desde no puede ser mayor al saldo Hasta!", r.Error);
    }
}
