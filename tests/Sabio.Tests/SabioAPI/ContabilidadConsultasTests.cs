/*
 * Tests for GrabarAsientoAsync against a real PostgreSQL database. Each call to Servicio drops and
 * recreates that database. It then creates only the tables in Tablas from the EF Core model
 * script, lifts NOT NULL from non-key columns, and seeds a user, an entry type and two ledger
 * accounts. The service receives a factory that always returns a fresh context on that database,
 * an HTTP context carrying the user's claims, and doubles for configuration, numbering and the
 * event log. After each call, a new context reads back what was written. Both tests reuse one
 * database name, so they depend on xUnit running a class's tests one after another.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

// Manual journal entries (ContabilidadConsultasService) on PostgreSQL (pg_ctlcluster 15 main start): a balanced
// entry is stored with the debit lines first, an unbalanced one is refused before anything is written.
public class ContabilidadConsultasTests
{
    /// <summary>
    /// Server-only connection string; appending a database name gives either the maintenance
    /// database used for drop and create, or the test database.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_conta_consultas";
    /// <summary>
    /// Only CREATE TABLE statements for these names are run from the model script, so every other
    /// table in the model is left out.
    /// </summary>
    private static readonly string[] Tablas = { "ASIENTOS", "DETASIENTOS", "PLANCUENTAS", "USUARIOS", "TIPOASIENTOS" };

    /// <summary>
    /// A new context on every call; each caller disposes its own.
    /// </summary>
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// The alias is ignored: every company alias gets a context on the same test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    /// <summary>
    /// Rebuilds and reseeds the database before returning the service, so each test starts from the
    /// same four seed rows and no entries.
    /// </summary>
    private static ContabilidadConsultasService Servicio()
    {
        // Npgsql's legacy timestamp mode maps DateTime to timestamp without time zone whatever its
        // Kind. It has to be set before Npgsql maps any type.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            // FORCE ends any session still attached, such as pooled connections left by the
            // previous test, which would otherwise block the drop.
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_conta_consultas WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_conta_consultas", con).ExecuteNonQuery();
        }
        // Pooled connections to the dropped database are unusable, so the pools are emptied before
        // new contexts connect.
        NpgsqlConnection.ClearAllPools();
        using (var db = Nuevo())
        {
            // The script is split on ";\n" into statements. Foreign-key and index statements do
            // not start with CREATE TABLE, so they are skipped; they could refer to tables that
            // were never created.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The closing quote and trailing space in the pattern stop one table name from
                // matching a longer one that starts with it. ExecuteSqlRaw reads braces as
                // parameter placeholders, so literal braces are doubled.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Every public column that is NOT NULL and not part of a key constraint becomes
            // nullable. Seed rows and the service's inserts can then leave out columns the model
            // requires.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // User 7 matches the UserId claim below; the first test expects 7 as the entry's
            // responsible user.
            db.Usuarios.Add(new UsuariosModel { Numero = 7, Nombre = "CONTADOR", Esroot = false, Deposi = 3 });
            // Entry type 2 is the value the first test expects in the stored header's Tipo.
            db.Tipoasientos.Add(new TipoasientosModel { Numero = 2, Nombre = "MANUAL" });
            db.Plancuentas.Add(new PlancuentasModel { Cuenta = "110101001001", Descri = "CAJA" });
            db.Plancuentas.Add(new PlancuentasModel { Cuenta = "410101001001", Descri = "VENTAS" });
            db.SaveChanges();
        }
        // Claims seen by the service: alias "test", user 7, user type 0.
        var usuario = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "7"), new Claim("TipoUsuario", "0") }, "test")) }
        };
        // Every permission check passes, and the parameters come back as an empty dictionary.
        var config = Doble<ISistemaConfigService>.Con(new()
        {
            ["TienePermisoAsync"] = _ => Task.FromResult(true),
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>()),
        });
        // The numbering double always returns 500, which becomes the entry number the first test
        // asserts.
        var numeros = Doble<IPkSequenceService>.Con(new() { ["GetNextAsync"] = _ => Task.FromResult(500) });
        // The event-log double is built with no member behaviours.
        return new ContabilidadConsultasService(new Fabrica(), usuario, config, numeros, Doble<IUseCaseEventLogService>.Con(new()));
    }

    /// <summary>
    /// The credit line comes before the debit line, so a debit-first result proves the service
    /// reorders lines. The concept's surrounding spaces and the 15:30 time let the test check
    /// trimming and that only the date is stored.
    /// </summary>
    private static AsientoGrabarRequestDTO Asiento(decimal debe, decimal haber) => new()
    {
        Concepto = " COBRO EN EFECTIVO ",
        Fecha = new DateTime(2026, 3, 10, 15, 30, 0),
        Renglones = new List<AsientoRenglonRequestDTO>
        {
            new() { Cuenta = "410101001001", Haber = haber },
            new() { Cuenta = "110101001001", Debe = debe },
        }
    };

    [Fact]
    public async Task El_asiento_balanceado_se_graba_con_el_debe_en_el_primer_renglon()
    {
        // Debit 1000 and credit 1000 balance.
        var r = await Servicio().GrabarAsientoAsync(Asiento(1000m, 1000m));

        Assert.True(r.Success);
        Assert.Equal(500, r.Numero);
        using var db = Nuevo();
        var cabecera = await db.Asientos.SingleAsync();
        // One tuple comparison checks the trimmed concept, type 2, responsible user 7, and a date
        // with no time part.
        Assert.Equal(("COBRO EN EFECTIVO", (short?)2, (short?)7, new DateTime(2026, 3, 10)), (cabecera.Concep, cabecera.Tipo, cabecera.Respon, cabecera.Fecha));
        var renglones = await db.Detasientos.OrderBy(d => d.Reglon).ToListAsync();
        // Ordered by Reglon, the cash account's "D" line comes first even though the request
        // listed it second.
        Assert.Equal(new[] { ("110101001001", "D"), ("410101001001", "H") }, renglones.Select(d => (d.Cuenta, d.Tipo)));
    }

    [Fact]
    public async Task El_asiento_desbalanceado_no_se_graba()
    {
        // Debit 1000 against credit 970 leaves a difference of 30, so the request must be refused.
        var r = await Servicio().GrabarAsientoAsync(Asiento(1000m, 970m));

        Assert.False(r.Success);
        Assert.Contains("desbalanceado", r.Error.Detail);
        using var db = Nuevo();
        // No header row exists, so the refusal happens before anything is saved.
        Assert.False(await db.Asientos.AnyAsync());
    }
}
