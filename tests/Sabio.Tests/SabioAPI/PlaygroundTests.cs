/*
 * Covers four playground rules. PlaygroundAcceso.Habilitado reads a per-company Playground flag
 * from configuration, GuardiaCaeInterceptor rejects a save that turns Escaea on, and
 * FichasClientes.Buscar picks a client ficha file by CUIT or by name. The private
 * PlaygroundBaseDeTrabajo.Vigentes rebuilds the live script from a work journal. The ficha test
 * writes real files under the app's base directory and removes them in a finally block.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Playground;

namespace Sabio.Tests.SabioAPI;

/// <summary>The playground's rules: who reaches it, that a demo base never turns on CAEA, and which client ficha a search gets.</summary>
public class PlaygroundTests
{
    /// <summary>
    /// Builds an in-memory configuration with one Settings:Empresas:{alias}:Funciones:Playground
    /// key per pair, the key shape Habilitado looks up.
    /// </summary>
    private static IConfiguration Config(params (string Alias, string Valor)[] funciones) => new ConfigurationBuilder()
        .AddInMemoryCollection(funciones.Select(f => new KeyValuePair<string, string?>($"Settings:Empresas:{f.Alias}:Funciones:Playground", f.Valor)))
        .Build();

    [Fact]
    public void Playground_solo_para_seldetia_con_la_funcion_prendida()
    {
        var prendida = Config(("seldetia", "true"), ("cliente1", "true"));
        // The padded, capitalised alias still passes, so the alias is trimmed and compared without
        // regard to case.
        Assert.True(PlaygroundAcceso.Habilitado(prendida, " Seldetia "));
        Assert.False(PlaygroundAcceso.Habilitado(prendida, "cliente1"));   // another company, even with the function on
        Assert.False(PlaygroundAcceso.Habilitado(prendida, null));
        // The right alias with the function set to false is refused, so both the alias and the
        // flag must hold.
        Assert.False(PlaygroundAcceso.Habilitado(Config(("seldetia", "false")), "seldetia"));
    }

    [Fact]
    public void Una_base_demo_no_prende_CAEA_en_un_talonario()
    {
        // The interceptor is added to the options so it runs inside SaveChanges, ahead of anything
        // EF Core would send to the server.
        var opciones = new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>()
            .UseNpgsql("Host=127.0.0.1;Database=PLAY_prueba;Username=postgres;Password=postgres")
            .AddInterceptors(new GuardiaCaeInterceptor())
            .Options;
        using var db = new global::SabioDbContext.SabioDbContext(opciones);
        db.Add(new global::SabioDbContext.TalonariosModel { Numero = 1, Escaea = true });

        // The guard throws before any connection is opened, so no server is needed.
        var ex = Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
        Assert.Equal(BasesDemo.MsgCae, ex.Message);
    }

    [Fact]
    public void La_ficha_se_halla_por_cuit_y_entre_varios_prefijos_no_se_adivina()
    {
        // The test places its fichas in features/agents/Clientes under the base directory and
        // creates the folder in case it does not exist yet.
        var carpeta = Path.Combine(AppContext.BaseDirectory, "features", "agents", "Clientes");
        Directory.CreateDirectory(carpeta);
        var archivos = new[] { "zzferre.md", "zzferreteria.md" }.Select(a => Path.Combine(carpeta, a)).ToArray();
        try
        {
            // Each file opens with a front-matter block that carries the cuit, and the file name
            // without its extension is what comes back as Folder.
            File.WriteAllText(archivos[0], "---\ncuit: 30-71234567-8\n---\nFicha corta");
            File.WriteAllText(archivos[1], "---\ncuit: 30-70000000-1\n---\nFicha larga");

            // A matching CUIT wins even though the name matches no file. The next line finds the
            // accent-free file from an accented, spaced, capitalised name.
            Assert.Equal("zzferre", FichasClientes.Buscar("otra empresa", "30-71234567-8")?.Folder);
            Assert.Equal("zzferreteria", FichasClientes.Buscar("ZZ Ferretería")?.Folder);
            // Both ficha keys are prefixes of the one asked for: two candidates, no guess.
            Assert.Null(FichasClientes.Buscar("ZZ Ferretería Norte"));
        }
        finally
        {
            foreach (var a in archivos) File.Delete(a);
        }
    }

    [Fact]
    public void Volver_a_un_punto_posterior_deja_en_el_script_lo_que_ese_punto_tenia()
    {
        // Vigentes is private and static, so it is fetched by reflection and later invoked with a
        // null target.
        var vigentes = typeof(PlaygroundBaseDeTrabajo).GetMethod("Vigentes", BindingFlags.NonPublic | BindingFlags.Static)!;
        EntradaDiarioDeTrabajo E(string hora, string sql, string punto) =>
            new(DateTime.Parse("2026-12-14 " + hora), "admin", sql, 1, null, "20261214-" + punto);
        // Each entry's last field is a restore point. An entry whose statement is a comment about
        // going back to a point cuts the script back to what that point held.
        var diario = new List<EntradaDiarioDeTrabajo>
        {
            E("10:00:05", "UPDATE A", "100000"),
            E("10:01:05", "UPDATE B", "100100"),
            E("10:02:05", "UPDATE C", "100200"),
            E("10:03:00", "-- volvió al punto 20261214-100100 (antes de: UPDATE B)", "100100"),
            E("10:04:05", "UPDATE D", "100400"),
            // The point before UPDATE C was taken after UPDATE B: B is back in the base.
            E("10:05:00", "-- volvió al punto 20261214-100200 (antes de: UPDATE C)", "100200"),
        };

        // Trace: A, B and C are applied. Going back to the point before B leaves A, and D is
        // added. Going back to the point recorded with C restores A and B, so D drops out.
        var r = (List<EntradaDiarioDeTrabajo>)vigentes.Invoke(null, [diario])!;
        Assert.Equal(new[] { "UPDATE A", "UPDATE B" }, r.Select(e => e.Sentencia));
    }
}
