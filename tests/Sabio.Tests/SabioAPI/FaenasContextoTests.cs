/*
 * Integration tests of the slaughter module's user scope and lookup queries, run on a disposable
 * PostgreSQL database. The database is seeded with two depots, one plain user and two client
 * accounts, and only one of those accounts has delivery-day rows in AYUDA. The fixture runs once
 * and both tests share its rows. The service reads them through a factory that always opens a new
 * context on the test database. One test counts what the lookups return; the other passes branch
 * numbers to ResolverSucursalAsync as user 7.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// User scope and lookups of the slaughter module on PostgreSQL (FaenasContextoService): the accounts offered
// are only the clients with a delivery day configured in AYUDA, and a user who is neither root nor holds the
// consolidated permission can only work on his own branch.
public class FaenasContextoTests : IClassFixture<FaenasContextoTests.Base>
{
    /// <summary>
    /// Built once per class with the same steps as the other slaughter fixtures in this document,
    /// limited to the tables listed below.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_faenas_contexto";
        /// <summary>
        /// FAE_AYUDANTES, FAE_ART_PARAM and ARTICULOS are created but get no seed rows, so any
        /// lookup drawn from them comes back empty.
        /// </summary>
        private static readonly string[] Tablas = { "DEPOSITOS", "USUARIOS", "CUENTAS", "AYUDA", "FAE_AYUDANTES", "FAE_ART_PARAM", "ARTICULOS" };

        public Base()
        {
            // Keeps Npgsql accepting DateTime values that are not UTC, matching the other
            // slaughter fixtures.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                // WITH (FORCE) ends leftover sessions on the test database so the drop cannot be
                // blocked.
                using var drop = new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_faenas_contexto WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new NpgsqlCommand("CREATE DATABASE sabio_test_faenas_contexto", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Keeps only the CREATE TABLE statements for the listed tables. Braces are doubled
                // so ExecuteSqlRaw does not read them as format placeholders.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Removes NOT NULL from non-key columns so the seed rows can leave unrelated required
            // fields unset.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");

            // Client 10 has two delivery days in AYUDA; client 20 has none.
            db.Depositos.Add(new DepositosModel { Numero = 1, Nombre = "Centro" });
            db.Depositos.Add(new DepositosModel { Numero = 2, Nombre = "Sur" });
            // User 7 matches the UserId claim in Servicio. With Esroot false and depot 1, branch 1
            // is his own.
            db.Usuarios.Add(new UsuariosModel { Numero = 7, Nombre = "Operario", Deposi = 1, Esroot = false });
            db.Cuentas.Add(new CuentasModel { Numint = 10, Nombre = "Carniceria Norte", Tipo = 1 });
            db.Cuentas.Add(new CuentasModel { Numint = 20, Nombre = "Carniceria Oeste", Tipo = 1 });
            // Two rows for the same account 10, on days 2 and 4. Account 20 gets none.
            db.Ayuda.Add(new AyudaModel { Numero = 1, Numint = 10, Diaent = 2 });
            db.Ayuda.Add(new AyudaModel { Numero = 2, Numint = 10, Diaent = 4 });
            db.SaveChanges();
        }

        /// <summary>
        /// Each call returns a new context that the caller must dispose.
        /// </summary>
        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias and always returns a fresh context on the test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The user carries only alias and id claims, with no root or consolidated-permission claim.
    /// The system configuration double is built from an empty handler set.
    /// </summary>
    private static FaenasContextoService Servicio() => new(new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA"), new Claim("UserId", "7")], "test")) }
    }, new Fabrica(), ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()));

    [Fact]
    public async Task Los_lookups_ofrecen_solo_las_cuentas_con_dia_de_entrega_en_AYUDA()
    {
        var r = await Servicio().ObtenerLookupsAsync();

        Assert.True(r.Success);
        // Matches the two AYUDA rows, both of which belong to account 10.
        Assert.Equal(2, r.DiasEntrega.Count);
        // The two delivery-day rows of client 10 give a single account.
        var cuenta = Assert.Single(r.Cuentas);
        // Numint comes back as text. Account 20 is missing from the list because it has no AYUDA
        // row.
        Assert.Equal("10", cuenta.Numint);
        // Both DEPOSITOS rows are offered.
        Assert.Equal(2, r.Sucursales.Count);
    }

    [Fact]
    public async Task Sin_root_ni_permiso_de_consolidado_solo_resuelve_la_sucursal_propia()
    {
        var servicio = Servicio();

        // Asking for branch 0 yields depot 1, the user's own.
        Assert.Equal((short?)1, await servicio.ResolverSucursalAsync(0));
        // Asking for another branch yields null rather than an error.
        Assert.Null(await servicio.ResolverSucursalAsync(2));
    }
}
