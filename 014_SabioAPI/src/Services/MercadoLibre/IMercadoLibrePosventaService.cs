using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// After-sales for the marketplace: questions, sale conversations and claims. Conversations are
/// addressed by a type, "order" or "claim", plus an id, so the same id under the other type names a
/// different conversation. Attachments are uploaded first and their references passed when sending
/// a message or reviewing a return. Deleting a question can also block the asker. Claim actions
/// take the claim id: return review with failure reason, shipping proof, a promised shipping day,
/// or resolution with an action and an optional percentage used only by actions that need it.
/// </summary>
public interface IMercadoLibrePosventaService
{
    /// <summary>Las preguntas: pendientes o respondidas.</summary>
    Task<MercadoLibrePreguntasDTO> PreguntasAsync(bool respondidas, CancellationToken ct = default);

    /// <summary>Responde una pregunta.</summary>
    Task<MercadoLibreMensajeDTO> ResponderAsync(long id, string texto, CancellationToken ct = default);

    /// <summary>Borra una pregunta, opcionalmente bloqueando a quien la hizo.</summary>
    Task<MercadoLibreMensajeDTO> BorrarPreguntaAsync(long id, bool bloquear,
        CancellationToken ct = default);

    /// <summary>Las ventas y sus conversaciones de posventa.</summary>
    Task<MercadoLibrePosventaDTO> PosventaAsync(CancellationToken ct = default);

    /// <summary>
    /// La conversación de una venta. tipo es "order" o "claim".
    /// </summary>
    Task<MercadoLibreConversacionAbiertaDTO> ConversacionAsync(string tipo, string id,
        CancellationToken ct = default);

    /// <summary>Manda un mensaje. destino es a quién se le manda cuando hay varios.</summary>
    Task<MercadoLibreConversacionAbiertaDTO> EnviarAsync(string tipo, string id, string texto,
        CancellationToken ct = default, string motivo = null, string destino = null,
        List<string> adjuntos = null);

    /// <summary>Un archivo de la conversación, subido antes de mandar el mensaje.</summary>
    Task<MercadoLibreAdjuntoSubidoDTO> SubirAdjuntoAsync(string tipo, string id,
        byte[] archivo, string nombre, string tipoArchivo, CancellationToken ct = default);

    /// <summary>
    /// Baja un adjunto de una conversación.
    /// </summary>
    Task<(byte[]? Archivo, string Nombre, string? Error)> BajarAdjuntoAsync(string tipo, string id,
        string adjunto, CancellationToken ct = default);

    /// <summary>
    /// Revisión de la devolución de un reclamo, con su motivo, mensaje y adjuntos.
    /// </summary>
    Task<MercadoLibreConversacionAbiertaDTO> RevisarDevolucionAsync(string reclamo,
        string motivoFalla, string mensaje, List<string> adjuntos,
        CancellationToken ct = default);

    /// <summary>Prueba de envío de un reclamo.</summary>
    Task<MercadoLibreConversacionAbiertaDTO> PruebaEnvioAsync(string reclamo,
        MercadoLibrePruebaEnvioRequestDTO prueba, CancellationToken ct = default);

    /// <summary>
    /// Promesa de envío: el vendedor le pone un día al reclamo.
    /// </summary>
    Task<MercadoLibreConversacionAbiertaDTO> PromesaEnvioAsync(string reclamo,
        DateTime dia, CancellationToken ct = default);

    /// <summary>
    /// Resuelve un reclamo con la acción elegida y, si corresponde, el porcentaje.
    /// </summary>
    Task<MercadoLibreConversacionAbiertaDTO> ResolverReclamoAsync(string id, string accion,
        decimal? porcentaje, CancellationToken ct = default);
}
