/*
 * Builds a throwaway PostgreSQL model database once per test class through the Base fixture, then
 * drives IbisEmpresasService against it. Base drops any earlier new and model databases, creates
 * only the listed tables from the EF Core create script, lifts NOT NULL from non-key columns, and
 * seeds one company, one user, two account types and two accounts. Fabrica maps the alias
 * "testibis" to the new database and every other alias to the model, so the service reads the
 * seeded model and the test reads back what landed in the new one. The creation test also gives
 * the service a temporary appsettings.json and then reads the company keys from the same
 * IConfiguration.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using QuataTia.DTOs.Ibis;
using SabioAPI.Services;
using SabioAPI.Services.Ibis;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Alta de una empresa de Ibis sobre PostgreSQL (IbisEmpresasService): la base sale de la base modelo, la
// empresa queda en Settings:Empresas con su fecha de corte de prueba y el titular entra con su mail y su
// clave como administrador; los primeros pasos cuentan lo que la empresa cargó.
public class IbisEmpresasTests : IClassFixture<IbisEmpresasTests.Base>
{
    /// <summary>
    /// Pooling is off, so a disposed connection really closes and no idle pooled session stays
    /// attached to the model or the new database between steps.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres;Pooling=false";
    private const string Modelo = "cli_test_ibismodelo";
    /// <summary>
    /// The alias "TestIbis" is expected to end up as this database name, "cli_" plus the
    /// lower-cased alias, and Fabrica routes "testibis" here.
    /// </summary>
    private const string Nueva = "cli_testibis";
    /// <summary>
    /// Only these tables are created; the match in the constructor needs the closing quote and a
    /// space, so a table named CUENTASX would not be taken for CUENTAS.
    /// </summary>
    private static readonly string[] Tablas = { "USUARIOS", "EMPRESAS", "CUENTAS", "TIPOCUENTA", "ARTICULOS", "MOVCONTABLES" };

    public sealed class Base
    {
        public Base()
        {
            // Npgsql reads this AppContext switch, so it is set before the first connection;
            // legacy mode lets DateTime values of any Kind be written.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // Dropping both databases WITH (FORCE) ends sessions left by an earlier run, so
                // every run starts from an empty model.
                foreach (var sql in new[] { $"DROP DATABASE IF EXISTS {Nueva} WITH (FORCE)", $"DROP DATABASE IF EXISTS {Modelo} WITH (FORCE)", $"CREATE DATABASE {Modelo}" })
                {
                    using var cmd = new NpgsqlCommand(sql, con);
                    cmd.ExecuteNonQuery();
                }
            }
            using var db = Nuevo(Modelo);
            // GenerateCreateScript returns the whole model schema; splitting on ";\n" yields
            // single statements, and only the CREATE TABLE ones for the listed tables run, so
            // index statements and other tables are left out.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Braces are doubled because ExecuteSqlRaw treats {0}-style text as format
                // placeholders, and a brace in a column default would otherwise break the call.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.Ordinal)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Every public column that is NOT NULL and not part of a key loses the constraint, so
            // the seed inserts can name only the columns the tests care about.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // User 1 has DEPOSI 3, which the new owner is expected to carry; of the two accounts,
            // only account 10 has a debtor type (ESDEUD 1), which the counting test expects as its
            // one client.
            db.Database.ExecuteSqlRaw(@"
                INSERT INTO ""EMPRESAS"" (""NUMERO"", ""NOMBRE"") VALUES (1, 'Modelo');
                INSERT INTO ""USUARIOS"" (""NUMERO"", ""LOGIN"", ""NOMBRE"", ""DEPOSI"") VALUES (1, 'soporte', 'Soporte', 3);
                INSERT INTO ""TIPOCUENTA"" (""NUMERO"", ""NOMBRE"", ""ESDEUD"") VALUES (1, 'Deudores', 1), (2, 'Acreedores', 0);
                INSERT INTO ""CUENTAS"" (""NUMINT"", ""TIPO"", ""NUMERO"", ""NOMBRE"") VALUES (10, 1, 10, 'Cliente'), (11, 2, 11, 'Proveedor');");
        }
    }

    /// <summary>
    /// Each call builds a new context on the named database, and the caller disposes it.
    /// </summary>
    private static Contexto Nuevo(string baseDatos) => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Servidor + ";Database=" + baseDatos).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo(alias == "testibis" ? Nueva : Modelo);
    }

    [Fact]
    public async Task Alta_copia_la_base_modelo_anota_la_empresa_con_su_prueba_y_crea_al_titular()
    {
        // The settings file starts as an empty JSON object and must exist before Build because it
        // is not optional; since it is added after the in-memory values, any key it holds
        // overrides theirs.
        var carpeta = Directory.CreateTempSubdirectory().FullName;
        var archivo = Path.Combine(carpeta, "appsettings.json");
        File.WriteAllText(archivo, "{}");
        var configuracion = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Settings:Playground:Postgres:Servidor"] = "127.0.0.1", ["Settings:Playground:Postgres:Usuario"] = "postgres",
                ["Settings:Playground:Postgres:Clave"] = "postgres", ["Settings:Ibis:BaseModelo"] = Modelo, ["Settings:Ibis:DiasDePrueba"] = "14",
            })
            .AddJsonFile(archivo, optional: false, reloadOnChange: false)
            .Build();
        // The dependencies passed as null must stay unused on this path, or the call throws.
        var servicio = new IbisEmpresasService(configuracion, AppSettingsService.DeArchivo(archivo), null!, new Fabrica(), null!, null!);

        // The mail is given in mixed case, and the user name is expected back lower-cased.
        var (usuario, falla) = await servicio.CrearAsync(
            new IbisAltaDTO { Alias = "TestIbis", Mail = "Ana.Perez@ejemplo.com", Nombre = "Ana Pérez", Empresa = "Perez SRL", Cuit = "20123456786" }, "secreta1", default);

        Assert.Null(falla);
        Assert.Equal("ana.perez@ejemplo.com", usuario);
        // PruebaHasta is expected as today plus DiasDePrueba, 14 days, written yyyy-MM-dd.
        Assert.Equal((Nueva, "Postgres", DateTime.Today.AddDays(14).ToString("yyyy-MM-dd")),
            (configuracion["Settings:Empresas:testibis:Database"], configuracion["Settings:Empresas:testibis:Motor"], configuracion["Settings:Empresas:testibis:PruebaHasta"]));
        using var db = Nuevo(Nueva);
        var titular = await db.Usuarios.SingleAsync(u => u.Email == "ana.perez@ejemplo.com");
        // The owner is expected as user 2 because the copied model already holds user 1. The login
        // is taken from the mail's part before the @, and DEPOSI 3 is copied from that seed user.
        // Esroot is nullable, so it is compared against true.
        Assert.Equal(((short)2, "ana.perez", true, (short)3), (titular.Numero, titular.Login, titular.Esroot == true, titular.Deposi));
        // The password is stored encrypted in the Url column and is checked only by decrypting it
        // back.
        Assert.Equal("secreta1", EncriptadorWS.DesEncriptarCadena(titular.Url));
        // SingleAsync fails on two rows, so the model's own company row must have been replaced,
        // not joined by a second one.
        Assert.Equal("Perez SRL", await db.Empresas.Select(e => e.Nombre).SingleAsync());
    }

    [Fact]
    public async Task Primeros_pasos_cuentan_solo_clientes_deudores()
    {
        // An empty configuration and the alias "modelo" are enough, since Fabrica sends any alias
        // other than "testibis" to the model database.
        var cuenta = await new IbisEmpresasService(new ConfigurationBuilder().Build(), null!, null!, new Fabrica(), null!, null!).ContarAsync("modelo", default);

        // ARTICULOS and MOVCONTABLES exist in the model but hold no rows, so both counts are
        // expected at zero beside the one debtor account.
        Assert.Equal((1, 0, 0), (cuenta["clientes"], cuenta["articulos"], cuenta["comprobantes"]));
    }
}
