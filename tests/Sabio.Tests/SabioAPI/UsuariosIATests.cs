/*
 * Tests for UsuariosIAService's user listing and free-login proposal on PostgreSQL. Base recreates
 * the database and creates only four tables from the EF model's own create script. It then drops
 * NOT NULL from non-key columns and seeds three users, one group and one membership. Each service
 * call gets new contexts through Fabrica, and the tests only read, so they share the seeded rows.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Listado de usuarios del asistente on PostgreSQL: each row carries its USUXGRU groups and how many
// share its mail; support logins are left out and "sin grupos" keeps only users with none.
public class UsuariosIATests : IClassFixture<UsuariosIATests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_usuariosia";
        /// <summary>
        /// V_COMPROBANTES_BASE is created as an empty table from the model's script, alongside the
        /// three user tables.
        /// </summary>
        private static readonly string[] Tablas = { "USUARIOS", "USUXGRU", "GRUPOS", "V_COMPROBANTES_BASE" };

        public Base()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_usuariosia WITH (FORCE)", con).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE sabio_test_usuariosia", con).ExecuteNonQuery();
            }
            using var db = Nuevo();
            // The generated script is split on ";\n" into single statements. Braces are doubled
            // because ExecuteSqlRaw reads {n} as a parameter placeholder.
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The quoted name plus the trailing space must match exactly, so a table whose
                // name merely starts with USUARIOS is not created.
                if (s.StartsWith("CREATE TABLE") && Tablas.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ", StringComparison.OrdinalIgnoreCase)))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Every non-key column in public becomes nullable, so the seed rows can leave fields
            // unset.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Usuarios.Add(new UsuariosModel { Numero = 4, Login = "ANA", Nombre = "ANA", Email = "caja@x.com" });
            // BETO's mail differs from ANA's only in case and a trailing space. The listing still
            // counts both as sharing one mail.
            db.Usuarios.Add(new UsuariosModel { Numero = 5, Login = "BETO", Nombre = "BETO", Email = "Caja@x.com " });
            // The support login has no mail. It is left out of the rows and reported in Excluidos.
            db.Usuarios.Add(new UsuariosModel { Numero = 6, Login = "tecnico", Nombre = "Soporte" });
            db.Grupos.Add(new GruposModel { Numero = 2, Nombre = "VENTAS" });
            // Only BETO belongs to a group, so ANA is the only listed user without one.
            db.Usuxgru.Add(new UsuxgruModel { Usuari = 5, Grupo = 2 });
            db.SaveChanges();
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// The service is built with the factory only, and every other dependency is null.
    /// </summary>
    private static UsuariosIAService Servicio() => new(new Fabrica(), null!, null!, null!, null!, null!, null!);

    public UsuariosIATests(Base _) { }

    [Fact]
    public async Task Listar_DaGruposYMailCompartidoSinSoporte()
    {
        var r = await Servicio().ListarAsync("test", new UsuarioListarRequestDTO(), default, true);

        Assert.True(r.Success, r.Mensaje);
        Assert.Equal(new[] { "ANA", "BETO" }, r.Filas.Select(f => f.Login).OrderBy(l => l).ToArray());
        Assert.Equal(new[] { "VENTAS" }, r.Filas.Single(f => f.Numero == 5).Grupos);
        Assert.Equal(2, r.Filas.Single(f => f.Numero == 4).CompartenElMail);
        Assert.Contains(r.Excluidos, e => e.StartsWith("tecnico"));
    }

    [Fact]
    public async Task Listar_ConActividad_DaElMailCompartidoPorDos()
    {
        // Asking for users with no activity in 3 months switches ConActividad on. The shared-mail
        // count is still 2 in that case.
        var r = await Servicio().ListarAsync("test", new UsuarioListarRequestDTO { SinActividadMeses = 3 }, default, true);

        Assert.True(r.ConActividad);
        Assert.Equal(2, r.Filas.Single(f => f.Numero == 4).CompartenElMail);
    }

    [Fact]
    public async Task Listar_SinGrupos_DejaSoloLosQueNoTienen()
    {
        var r = await Servicio().ListarAsync("test", new UsuarioListarRequestDTO { SinGrupos = true }, default, true);

        // BETO is dropped for having a group, and the support login was already excluded, which
        // leaves ANA.
        Assert.Equal(new[] { "ANA" }, r.Filas.Select(f => f.Login).ToArray());
    }

    [Fact]
    public async Task ProponerLogin_Tomado_DaUnoLibreYQuienLoTiene()
    {
        using var db = Base.Nuevo();
        // The requested login "beto" matches user 5's BETO. The reply names the holder as login
        // and name, and proposes a free login built from the detail's Nombre with its space
        // removed.
        var (login, tomado) = await Servicio().ProponerLoginLibreAsync(
            new global::QuataTia.DTOs.GestionUsuarios.UsuarioDetalleDTO { Numero = 4, Login = "ANA", Nombre = "Ana Lopez" }, "beto", db, default);

        Assert.Equal("AnaLopez", login);
        Assert.Equal("BETO (BETO)", tomado);
    }
}
