/*
 * Tests how AutomatizacionEscuchas turns a company's automation configs into what that company
 * listens to. Actualizar replaces a company's settings, De looks them up, and EscuchaLog, Tablas
 * and EmpresasConLogs report what is being listened to. Publicar puts an event on Cola.
 */
using QuataTia.DTOs.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

/// <summary>Qué eventos disparan las automatizaciones prendidas de una empresa (AutomatizacionEscuchas).</summary>
public class AutomatizacionEscuchasTests
{
    /// <summary>
    /// The params array may be empty, and a grabacion with no cases then listens to every log name.
    /// </summary>
    private static AutomatizacionConfigDTO Con(string oido, string? tabla = null, params string[] casos)
        => new() { Evento = new AutomatizacionEventoDTO { Oido = oido, Tabla = tabla, Casos = [.. casos] } };

    [Fact]
    public void Grabacion_escucha_casos_exactos_y_prefijos_con_asterisco_sin_mirar_mayusculas()
    {
        var escuchas = new AutomatizacionEscuchas();
        // The cases are padded and in upper case, and "CUBOS.*" matches any name with that prefix;
        // looking up "DEMO" after registering "demo" shows the alias ignores case.
        escuchas.Actualizar("demo", [Con("grabacion", null, " VENTAS.FA ", "CUBOS.*")]);
        var e = escuchas.De("DEMO")!;

        Assert.True(e.Logs);
        Assert.True(e.EscuchaLog("ventas.fa"));
        Assert.True(e.EscuchaLog(" cubos.co "));
        Assert.False(e.EscuchaLog("VENTAS.FB"));
        // Empty and null names never match, even when cases are configured.
        Assert.False(e.EscuchaLog(""));
        Assert.False(e.EscuchaLog(null));
    }

    [Fact]
    public void Grabacion_sin_casos_escucha_todo_y_la_falla_es_el_caso_FALLOGRABA()
    {
        var escuchas = new AutomatizacionEscuchas();
        escuchas.Actualizar("a", [Con("grabacion")]);
        Assert.True(escuchas.De("a")!.EscuchaLog("CUALQUIERA.X"));

        escuchas.Actualizar("b", [Con("falla")]);
        Assert.True(escuchas.De("b")!.EscuchaLog("fallograba"));
        Assert.False(escuchas.De("b")!.EscuchaLog("VENTAS.FA"));
        // The names are sorted because the test does not rely on the order EmpresasConLogs
        // returns.
        Assert.Equal(["a", "b"], escuchas.EmpresasConLogs().OrderBy(x => x));
    }

    [Fact]
    public void Tablas_se_guardan_en_mayusculas_y_una_empresa_sin_oidos_se_olvida()
    {
        var escuchas = new AutomatizacionEscuchas();
        // The two tables differ only in spaces and case, so they keep a single entry, and the
        // config with a null Evento adds nothing.
        escuchas.Actualizar("demo", [Con("tabla", " clientes "), Con("tabla", "CLIENTES"), new AutomatizacionConfigDTO { Evento = null }]);
        var e = escuchas.De("demo")!;
        Assert.Equal(["CLIENTES"], e.Tablas);
        Assert.False(e.Logs);
        Assert.Empty(escuchas.EmpresasConLogs());

        // Ya nada prendido (o un oído que no se conoce): la empresa deja de escuchar.
        escuchas.Actualizar("demo", [Con("otro", "X")]);
        // A config with only an unknown oido leaves the company with nothing to listen to, so De
        // returns null for it.
        Assert.Null(escuchas.De("demo"));
    }

    [Fact]
    public void Publicar_deja_el_evento_en_la_cola_del_motor()
    {
        var escuchas = new AutomatizacionEscuchas();
        var evento = new AutomatizacionEvento("demo", DateTime.UtcNow, "grabacion", 1, "VENTAS.FA", "FACTURAS", "Insert", "1", null, null);
        escuchas.Publicar(evento);
        Assert.True(escuchas.Cola.TryRead(out var leido));
        // Same checks that the queued item is the very instance that was published.
        Assert.Same(evento, leido);
    }
}
