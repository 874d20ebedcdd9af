/*
 * Rebuilds a PostgreSQL database with four tables from the EF create script, drops NOT NULL on
 * every column outside a key, and seeds user 4 (ANA), deposit 1 and group 2 once for the class.
 * Each test builds GestionUsuariosService with a factory that opens a fresh context, so all three
 * tests share the one database. The numbering test expects 5, one above the seeded 4, so it relies
 * on the refused creations adding no user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.GestionUsuarios;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Gestión de usuarios on PostgreSQL: the new user takes the next number and its groups; a login
// already taken and an unknown deposit are refused.
public class GestionUsuariosTests : IClassFixture<GestionUsuariosTests.Base>
{
    /// <summary>
    /// The fixture follows the same pattern as the stock tests: the database is rebuilt, only the
    /// named tables are created, and non-key NOT NULL is removed.
    /// </summary>
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_gestionusuarios";
        /// <summary>
        /// A quoted name followed by a space must match exactly, so tables whose names merely start
        /// with these are skipped.
        /// </summary>
        private static readonly string[] Tablas = { "USUARIOS", "USUXGRU", "GRUPOS", "DEPOSITOS" };

        public Base()
        {
            // Set before any Npgsql connection opens, because the switch is read once and applies
            // to the whole process.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_gestionusuarios WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_gestionusuarios", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL on non-key columns so the seed can set only Numero, Login, Nombre and
            // Deposi.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            // ANA holds number 4 and the login that the 409 test repeats.
            db.Usuarios.Add(new UsuariosModel { Numero = 4, Login = "ANA", Nombre = "ANA", Deposi = 1 });
            db.Depositos.Add(new DepositosModel { Numero = 1, Nombre = "CENTRAL" });
            db.Grupos.Add(new GruposModel { Numero = 2, Nombre = "VENTAS" });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias; every call returns a new context that the service owns.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The acting user is claim UserId 4. The config and settings doubles have no members set up,
    /// and two collaborators are null.
    /// </summary>
    private static GestionUsuariosService Servicio() => new(new Fabrica(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()), null!,
        ContabilidadAsientosTests.Doble<IAppSettingsService>.Con(new()), null!,
        new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("UserId", "4") }, "test")) } },
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));

    /// <summary>
    /// Taking the fixture makes xUnit build Base before any test runs; the parameter itself is
    /// unused.
    /// </summary>
    public GestionUsuariosTests(Base _) { }

    [Fact]
    public async Task CrearUsuario_TomaElNumeroSiguienteYSusGrupos()
    {
        // The login is padded with spaces, and the saved user must have the trimmed value BETO.
        var r = await Servicio().CrearUsuarioAsync("test", new UsuarioGuardarDTO
            { Login = "  BETO ", Nombre = "Beto", Deposi = 1, Habili = true, Grupos = new() { 2 } });

        Assert.True(r.Success, r.Mensaje);
        // 5 is the highest existing number, 4, plus one.
        Assert.Equal((short)5, r.Numero);
        using var db = Base.Nuevo();
        Assert.Equal("BETO", db.Usuarios.Single(u => u.Numero == 5).Login);
        // One USUXGRU row links user 5 to group 2.
        Assert.Equal(new short[] { 2 }, db.Usuxgru.Where(x => x.Usuari == 5).Select(x => x.Grupo).ToArray());
    }

    [Fact]
    public async Task CrearUsuario_ConLoginRepetido_Da409()
    {
        // ANA already exists, so the create is refused with 409.
        var r = await Servicio().CrearUsuarioAsync("test", new UsuarioGuardarDTO { Login = "ANA", Nombre = "Otra Ana", Deposi = 1 });

        Assert.False(r.Success);
        Assert.Equal(409, r.StatusCode);
    }

    [Fact]
    public async Task CrearUsuario_ConDepositoInexistente_Da400()
    {
        // Deposit 9 is not in DEPOSITOS, so the create is refused with 400 and a message that
        // names the deposit.
        var r = await Servicio().CrearUsuarioAsync("test", new UsuarioGuardarDTO { Login = "CARLA", Nombre = "Carla", Deposi = 9 });

        Assert.False(r.Success);
        Assert.Equal(400, r.StatusCode);
        Assert.Contains("depósito 9", r.Mensaje);
    }
}
