using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Despliegue;
using QuataTia.DTOs.Agenda;
using System.Text.Json;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Las automatizaciones también dan vueltas cuando el agente está en otro contenedor: una tarea de encargos recurrente corre dentro de la API y no tiene forma de llegar a la cola ni al lazo de Selrovik. Se las manda por el mismo buzón de adentro y la web los reparte en su proceso.
///
/// Existe para que un encargo automático no se atore solo porque corra en la otra caja.
/// </summary>
public sealed record PedidoEncargoSelrovik(AutomatizacionCorrida Corrida, DateTime VenceUtc);
public sealed record PedidoVigiaSelrovik(int Usuario, AutomatizacionSelrovikDTO Selrovik, string Titulo, string Hallazgo);

/// <summary>Este proceso no maneja, así que le entrega la automatización a la web por el buzón de adentro y espera a que le diga a qué corrida se enganchó.</summary>
public sealed class EncargosEnLaWeb : IAutomatizacionEncargos
{
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(60);

    public async Task<AutomatizacionCorridaInicio> IniciarAsync(string alias, AutomatizacionCorrida corrida, CancellationToken ct)
    {
        // The deadline travels in the request, so the web can see it was given 60 seconds and
        // ignore requests that are already stale.
        var pedido = new PedidoEncargoSelrovik(corrida, DateTime.UtcNow + Espera);
        var pedidoId = BuzonEntreContenedores.Pedir(RolApi.Web, "selrovik-encargo", alias, JsonSerializer.Serialize(pedido));

        // The wait runs 5 seconds past the deadline sent to the web, so a reply made right at that
        // deadline still arrives before this side gives up.
        var respuesta = await BuzonEntreContenedores.EsperarRespuestaAsync(pedidoId, Espera + TimeSpan.FromSeconds(5), ct);
        // A null reply (timeout) or a body that deserializes to null both fall back to a start
        // with no run and a retry message, so callers never get null.
        return (respuesta is null ? null
            : JsonSerializer.Deserialize<AutomatizacionCorridaInicio>(respuesta))
              ?? new AutomatizacionCorridaInicio(null, null, "la web no contestó a tiempo para arrancar a Selrovik; se vuelve a intentar.");
    }
}

/// <summary>Igual que el anterior, para la vigía de un tirón.</summary>
public sealed class VigiasEnLaWeb : IAutomatizacionSelrovik
{
    public Task DespertarAsync(string alias, int usuario, AutomatizacionSelrovikDTO selrovik, string titulo, string hallazgo)
    {
        var pedido = new PedidoVigiaSelrovik(usuario, selrovik, titulo, hallazgo);
        // Fire and forget: the request id is dropped and nothing waits for the web, so a lost
        // watch request goes unnoticed here.
        BuzonEntreContenedores.Pedir(RolApi.Web, "selrovik-vigia", alias, JsonSerializer.Serialize(pedido));
        return Task.CompletedTask;
    }
}
