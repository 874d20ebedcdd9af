/*
 * Recreates a PostgreSQL database once for the whole class and builds only the model tables the
 * service reads, plus three hand-made tables and a conta schema. It then seeds one account's
 * asientos and some cajas with their turnos. Every test builds a CobrosPagosService through
 * Servicio, whose claims set the user type and whose factory returns a new context on that one
 * database whatever alias is asked for. Both tests read the same seed, so changing a seeded row
 * can break either of them.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Collections and payments on PostgreSQL (CobrosPagosService): the documents pending application of an
// account are the validated ones not given low, each with its total less what the live applications
// (PROSALAES with Z 0) already applied to it.
public class CobrosPagosTests : IClassFixture<CobrosPagosTests.Base>
{
    /// <summary>
    /// xUnit builds this fixture once before the first test of the class, and the constructor drops
    /// the database first, so every run starts from exactly the rows below.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        private const string Cadena = Servidor + ";Database=sabio_test_cobrospagos";
        /// <summary>
        /// Only these entity tables are taken from the model script, and each name must match the
        /// quoted table name in that script exactly, case included.
        /// </summary>
        private static readonly string[] Tablas = { "Gralasien", "Prosalaes", "MOVCAJAS", "CAJAS" };

        public Base()
        {
            // Set before the first Npgsql connection is opened; it keeps Npgsql's older handling
            // of DateTime values against timestamp columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends any sessions still attached from an earlier run, so the drop
                // does not fail on open connections.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_cobrospagos WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_cobrospagos", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The quoted name plus a trailing space stops a listed name from matching a longer
                // table name. Braces are doubled because ExecuteSqlRaw would otherwise read them
                // as parameter placeholders.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.Ordinal)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every public column that is not part of a key, so the seed can
            // name only the columns these tests need; key columns stay required.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // Caja 1 has movement 10 closed and 11 and 12 open, and caja 2 has 20 open. Account 10
            // has asientos 1, 2 and 5, and the Prosalaes row applies 300 from origen 5 to desti 1
            // with z 0. Only asiento 1 must come back as pending.
            db.Database.ExecuteSqlRaw(@"
                INSERT INTO ""CAJAS"" (""NUMERO"", ""NOMBRE"") VALUES (1, 'Mostrador'), (2, 'Tesorería');
                INSERT INTO ""MOVCAJAS"" (""NROMOV"", ""NROCAJ"", ""FECCIE"") VALUES (10, 1, '2026-01-01'), (11, 1, NULL), (12, 1, NULL), (20, 2, NULL);
                CREATE TABLE ""Comprobantes_A_Traspasar"" (asient integer, fecha timestamp, fecven timestamp, compro varchar(10), sucurs smallint,
                    signo varchar(1), numcom varchar(20), tipcom smallint, alicu1 numeric, neto1 numeric, tasa numeric, alicu2 numeric, neto2 numeric,
                    nograb numeric, retiva numeric, observ varchar(60), moneda smallint, nrodes varchar(20), compor varchar(200));
                CREATE TABLE ""Monedas"" (numero smallint, nombre varchar(30));
                CREATE SCHEMA conta;
                CREATE TABLE conta.tr_comprobante_saldo (asient integer, codigo varchar(10), aplicado numeric);
                INSERT INTO ""Monedas"" VALUES (1, 'PESOS');
                INSERT INTO ""Gralasien"" (cuenta, asient, fecha, estado, total, signo, codigo, desfin) VALUES
                    (10, 1, '2026-01-10', 1, 1000, '+', 'REC', '-infinity'),
                    (10, 2, '2026-01-12', 5, 800, '+', 'REC', '-infinity'),
                    (10, 5, '2026-01-20', 0, 300, '-', 'REC', NULL);
                INSERT INTO ""Comprobantes_A_Traspasar"" (asient, fecha, fecven, compro, signo, numcom, moneda, tasa, neto1) VALUES
                    (1, '2026-01-10', '2026-02-10', 'FA', '+', '0001-00000001', 1, 1, 826.45),
                    (2, '2026-01-12', '2026-02-12', 'FA', '+', '0001-00000002', 1, 1, 661.16);
                INSERT INTO ""Prosalaes"" (cuenta, asient, cargo, z, desti, origen, aplicado, total) VALUES (10, 5, 1, 0, 1, 5, 300, 1000);");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored, so every alias lands on the one test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// TipoUsuario comes from the parameter, 0 by default. The ISistemaConfigService built by Doble
    /// grants only CAJA_00002 when permissions are asked for.
    /// </summary>
    private static CobrosPagosService Servicio(int tipoUsuario = 0) => new(
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("TipoUsuario", tipoUsuario.ToString()) }, "test")) } },
        new Fabrica(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetConfigComprobanteContableAsync"] = _ => Task.FromResult(new ComprobanteConfigDTO()),
            ["GetPermisosUsuarioAsync"] = _ => Task.FromResult(new Dictionary<string, bool> { ["CAJA_00002"] = true }),
        }),
        null!, null!, null!);

    [Fact]
    public async Task Pendientes_de_la_cuenta_descuentan_lo_aplicado_y_dejan_fuera_los_dados_de_baja()
    {
        var pendientes = await Servicio().ObtenerComprobantesPendientesAsync("rec", 10, 0, new DateTime(2026, 3, 1));

        var unico = Assert.Single(pendientes);
        // Monto is the asiento total of 1000, and Saldo is 1000 less the 300 applied by the live
        // Prosalaes row, which gives 700.
        Assert.Equal((1, "0001-00000001", 1000m, 700m), (unico.Asient, unico.NroCom, unico.Monto, unico.Saldo));
        // 50 equals the number of days from asiento 1's fecha to the cutoff date passed in.
        Assert.Equal(50, unico.DiaFac);
    }

    [Fact]
    public async Task Cajas_con_turno_abierto_el_administrador_las_ve_todas_y_el_resto_solo_las_permitidas()
    {
        var todas = await Servicio(tipoUsuario: 0).ObtenerCuentasCajaAsync();
        // Caja 1 reports turno 12, the higher of its open movements 11 and 12, because 10 is
        // closed; caja 2 reports 20. Sorting first keeps the check independent of the order the
        // service returns rows in.
        Assert.Equal(new[] { (1, 12), (2, 20) }, todas.Select(c => ((int)c.Numero, c.NromovTurnoAbierto)).OrderBy(c => c.Item1));

        var permitidas = await Servicio(tipoUsuario: 2).ObtenerCuentasCajaAsync();
        // User type 2 gets only caja 2, the one whose key CAJA_00002 is granted.
        Assert.Equal(new[] { 2 }, permitidas.Select(c => (int)c.Numero));
    }
}
