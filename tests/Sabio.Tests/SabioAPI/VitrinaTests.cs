/*
 * Creates an empty database holding only the USECASE, USUARIOS and PERUSUARIOS tables taken from
 * the EF model script, makes every non-key column nullable, and seeds an ADMIN user and four
 * screens. VitrinaService.PrepararBaseAsync then prepares that database for the distribuidora
 * rubro through a factory that always returns a context on it. The test reads back the vitrina
 * user, its enabled permissions and its depósito.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.Piezas;
using SabioAPI.Services;
using SabioAPI.Services.Vitrina;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// La vitrina de la landing: la base de una demo se prepara con el usuario «vitrina» habilitado solo en las pantallas del rubro que la base tiene a la vista.
public class VitrinaTests
{
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_vitrina";
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    [Fact]
    public async Task LaBasePreparadaHabilitaAlUsuarioVitrinaSoloEnLasPantallasDelRubroALaVista()
    {
        // This switch is process-wide and is set before any context is built, so the DateTime.Now
        // passed below goes through Npgsql's legacy timestamp handling.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_vitrina WITH (FORCE)", con).ExecuteNonQuery();
            new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_vitrina", con).ExecuteNonQuery();
        }
        using (var db = Nuevo())
        {
            // The generated script is split on semicolon plus newline, and only the three CREATE
            // TABLE statements are run.
            foreach (var s in db.Database.GenerateCreateScript().Split(";\n").Select(x => x.Trim()))
                if (new[] { "USECASE", "USUARIOS", "PERUSUARIOS" }.Any(t => s.StartsWith($"CREATE TABLE \"{t}\" ")))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            // Drops NOT NULL from every public column that takes part in no key, so the seed rows
            // below only need the fields they set.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
            db.Usuarios.Add(new UsuariosModel { Numero = 1, Nombre = "ADMIN", Login = "admin", Deposi = 3 });
            // Four screens: CONSCOMPED with Oculta left at its default, ABMCLIENTE visible,
            // COMPRO-FAC hidden, and OTRAPANTAL. Only the first two are expected to end up
            // enabled.
            db.Usecase.AddRange(
                new UsecaseModel { Codigo = "CONSCOMPED" }, new UsecaseModel { Codigo = "ABMCLIENTE", Oculta = false },
                new UsecaseModel { Codigo = "COMPRO-FAC", Oculta = true }, new UsecaseModel { Codigo = "OTRAPANTAL" });
            db.SaveChanges();
        }
        var rubro = CatalogoPiezas.Buscar("distribuidora")!;

        var pantallas = await new VitrinaService(new ConfigurationBuilder().Build(), new Fabrica(), null!)
            .PrepararBaseAsync("dist", rubro, "Distribuidora del Sur", DateTime.Now, CancellationToken.None);

        using var leer = Nuevo();
        var usuario = leer.Usuarios.Single(u => u.Login == VitrinaSesion.LoginUsuario);
        // Two screens are enabled, and the hidden COMPRO-FAC and OTRAPANTAL stay off.
        Assert.Equal(2, pantallas);
        Assert.Equal(["ABMCLIENTE", "CONSCOMPED"], leer.Perusuarios.Where(p => p.Usuari == usuario.Numero && p.Habili).Select(p => p.Casous).OrderBy(c => c).ToArray());
        // The vitrina user is expected in depósito 3, the same depósito as the seeded ADMIN.
        Assert.Equal((short)3, usuario.Deposi);
    }
}
