using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Las grabaciones del Planner: los videos que se hacen en la sala de reuniones y se guardan en
/// la carpeta de la tarea. Llegan al servidor de a pedazos, con el id de la subida.
/// </summary>
public interface ICrmPlannerGrabacionesService
{
    /// <summary>Abre una subida (o reanuda la de la misma persona y tamaño) y el servidor le
    /// avisa cuáles pedazos ya recibió — el largo de cada uno lo da el tamaño total.</summary>
    Task<CrmGrabacionSubidaDTO> IniciarAsync(string alias, CrmGrabacionSubidaPedidoDTO pedido, CancellationToken ct);

    /// <summary>Guarda un pedazo en su lugar del archivo a medias: si ya estaba (el navegador
    /// lo reintentó) se reescribe.</summary>
    Task GuardarParteAsync(string alias, string id, string generacion, int indice, Stream contenido, CancellationToken ct);

    /// <summary>Cierra la subida y suma la grabación a la tarea.</summary>
    Task<CrmPlannerExtraDTO> TerminarAsync(string alias, string id, CancellationToken ct);

    /// <summary>Cancela la subida en curso y borra lo que ya llegó</summary>
    Task CancelarAsync(string alias, string id, CancellationToken ct);

    /// <summary>La dirección firmada para ver una grabación.</summary>
    Task<CrmGrabacionUrlDTO> UrlAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>Quita una grabación de la tarea y borra su archivo.</summary>
    Task<CrmPlannerExtraDTO?> QuitarAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>Guarda un pedazo del audio de una subida en curso, para la transcripción.</summary>
    Task GuardarAudioAsync(string alias, string id, string generacion, int indice, string? tipo, Stream contenido, CancellationToken ct);

    /// <summary>La transcripción de una grabación.</summary>
    Task<CrmGrabacionTranscripcionDTO> TranscripcionAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>Enciende la transcripción de una grabación.</summary>
    Task<CrmPlannerExtraDTO> TranscribirAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>El análisis de una reunión ya analizada.</summary>
    Task<CrmGrabacionAnalisisDTO> AnalisisAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>Pide el análisis de una reunión transcripta.</summary>
    Task<CrmPlannerExtraDTO> AnalizarAsync(string alias, int tarea, string id, CancellationToken ct);

    /// <summary>Aplica la propuesta de la IA en la venta: crea la tarea, le corre la etapa al lead o cambia una tarea que ya hay.</summary>
    Task<CrmGrabacionAnalisisDTO?> AplicarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct);

    /// <summary>Descarta la propuesta de la IA sin tocar el lead ni las tareas.</summary>
    Task<CrmGrabacionAnalisisDTO?> DescartarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct);
}
