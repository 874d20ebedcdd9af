using SabioAPI.Services.Playground;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Links queued jobs to the conversation that started them and schedules the wake-up when they
/// finish.
/// </summary>
public sealed class PlaygroundDespertar
{
    private readonly PlaygroundTrabajos _trabajos;
    private readonly SelrovikDespertador   _despertador;

    public PlaygroundDespertar(
        PlaygroundTrabajos trabajos,
        SelrovikDespertador despertador)
    {
        _trabajos    = trabajos;
        _despertador = despertador;
    }

    /// <summary>
    /// El restaurar/actualizar/aplicar sigue corriendo después de la respuesta. Anotamos la
    /// charla en el trabajo y avisamos cuando termine; si en ese ratito Selrovik ya había atado otro
    /// turno, la respuesta de este llega sola cuando el turno actual termine.
    /// </summary>
    public ToolResult Registrar(ToolExecutionContext contexto, ToolResult resultado)
    {
        // Errors pass through untouched: no job was queued, so there is nothing to link or wait
        // for.
        if (resultado.IsError)
        {
            return resultado;
        }

        var    idTrabajo = resultado.Facts.GetValueOrDefault("trabajo")?.ToString();
        var    demo      = resultado.Facts.GetValueOrDefault("alias")?.ToString();
        // Without a job id, this falls back to running jobs whose alias matches the "alias" fact,
        // ignoring case. If neither fact is present the list is empty and nothing is linked or
        // scheduled.
        var    ids       = string.IsNullOrEmpty(idTrabajo)
                           ? _trabajos.Listar().Where(t => t.Corriendo
                                 && !string.IsNullOrEmpty(demo)
                                 && string.Equals(t.Alias, demo, StringComparison.OrdinalIgnoreCase))
                                      .Select(t => t.Id).ToList()
                           : [idTrabajo];
        // The session is recorded before the early return below, so even jobs that get no wake-up
        // still know their conversation.
        AnotarSesion(contexto, ids);

        var origen = _despertador.Capturar(contexto);
        // Turns fired from the background never schedule another wake-up, and neither do turns
        // with no capturable origin.
        if (origen == null || origen.Disparo == "fondo")
        {
            return resultado;
        }

        // The session id is captured here so the callback, which runs after this turn has ended,
        // does not read it from the context.
        var sesion = contexto.Emitter.SessionId;
        foreach (var id in ids)
        {
            _trabajos.AlTerminarSinEspera(id, terminados =>
            {
                // If every job in the batch was cancelled, nobody is woken. An empty list does not
                // count as all cancelled, so it still wakes with the default title.
                if (terminados.Count > 0 && terminados.TrueForAll(t => t.Cancelado))
                {
                    return Task.CompletedTask;
                }

                var titulo   = terminados.FirstOrDefault()?.Titulo ?? "el trabajo";
                var detalles = string.Join("\n", terminados.Select(t => t.Exito
                    ? $"- {t.Titulo}: terminó. {t.Paso}"
                    : t.Cancelado
                        ? $"- {t.Titulo}: lo cancelaron. {t.Error}"
                        : $"- {t.Titulo}: FALLÓ. {t.Error}"));
                _despertador.Despertar(
                    origen,
                    sesion,
                    $"terminó «{titulo}»",
                    "Terminó lo que lanzaste en esta charla (no lo estabas esperando):\n" + detalles + "\n" +
                    "Seguí desde ahí como lo haría una persona del equipo: si hay que revisar o corregir (una demo, por ejemplo), "
                    + "delegalo en el especialista que corresponde; después contale al usuario en qué quedó y qué falta. "
                    + "No repitas lo que ya le dijiste.",
                    sigueHaciendoFalta: () => terminados.Any(t => !_trabajos.FueVisto(t.Id)));
                return Task.CompletedTask;
            });
        }

        return resultado;
    }

    /// <summary>
    /// Liga el trabajo a la charla sin despertar: sirve cuando el trabajo termina solo en un rato
    /// (el actualizar de estructura) y el aviso tiene que saber a qué sesión pertenece.
    /// </summary>
    public void AnotarSesion(ToolExecutionContext contexto, IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            _trabajos.AnotarSesion(id, contexto.Emitter.SessionId);
        }
    }
}
