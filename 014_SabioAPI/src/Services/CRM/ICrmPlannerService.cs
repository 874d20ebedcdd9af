/*
 * Interface for per-alias work on numbered items. Most operations take alias and numero and return
 * the item's whole CrmPlannerExtraDTO, so one response is enough to redraw the item. Comments,
 * steps, marks, attachments, recordings and mail origins each have their own calls. Config, plan
 * listing, closing overdue items and plan deletion work at alias or account scope. Avisar and
 * SuscribirseAsync make up a push path: the first is a synchronous signal, and the second is an
 * async stream that needs a cancellation token.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface ICrmPlannerService
{
    Task<CrmPlannerExtraDTO> ObtenerAsync(string alias, int numero, CancellationToken ct = default);
    /// <summary>
    /// Returns summaries keyed by item number, so a list of items needs one call instead of one
    /// ObtenerAsync per number.
    /// </summary>
    Task<Dictionary<int, CrmPlannerResumenDTO>> ResumenesAsync(string alias, IReadOnlyCollection<int> numeros, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> ComentarAsync(string alias, int numero, string texto, CancellationToken ct = default);
    /// <summary>
    /// Unlike ComentarAsync, this returns no DTO, so a caller that needs the updated item must
    /// fetch it again.
    /// </summary>
    Task ComentarComoSabioAsync(string alias, int numero, string texto, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> EditarComentarioAsync(string alias, int numero, string id, string texto, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> AgregarPasoAsync(string alias, int numero, string texto, CancellationToken ct = default);
    /// <summary>
    /// One method both toggles a step and deletes it; the two booleans hecho and borrar choose
    /// which.
    /// </summary>
    Task<CrmPlannerExtraDTO> MarcarPasoAsync(string alias, int numero, string id, bool hecho, bool borrar, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> MarcarAsync(string alias, int numero, CrmPlannerMarcasDTO marcas, CancellationToken ct = default);
    /// <summary>
    /// exigirPermiso defaults to true and comes after the token, so a caller that sets it to false
    /// must name it or pass the token by position.
    /// </summary>
    Task<CrmPlannerExtraDTO> AdjuntarAsync(string alias, int numero, string nombre, string tipo, byte[] contenido, CancellationToken ct = default, bool exigirPermiso = true);
    /// <summary>
    /// The result is a nullable tuple, so callers must handle null before they read Contenido,
    /// Nombre or Tipo.
    /// </summary>
    Task<(byte[] Contenido, string Nombre, string Tipo)?> BajarAdjuntoAsync(string alias, int numero, int adjunto, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> QuitarAdjuntoAsync(string alias, int numero, int adjunto, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> SumarGrabacionAsync(string alias, int numero, CrmPlannerGrabacionDTO grabacion, CancellationToken ct = default);
    /// <summary>
    /// Returns the removed recording together with the updated item, so its data is still available
    /// after removal.
    /// </summary>
    Task<(CrmPlannerExtraDTO extra, CrmPlannerGrabacionDTO grabacion)> QuitarGrabacionAsync(string alias, int numero, string id, CancellationToken ct = default);
    /// <summary>
    /// Takes a callback over the recording that yields an optional string, and reports a boolean
    /// instead of the item.
    /// </summary>
    Task<bool> ActualizarGrabacionAsync(string alias, int numero, string id, Func<CrmPlannerGrabacionDTO, string?> cambio, CancellationToken ct = default);
    Task AnotarAsync(string alias, int numero, string texto, CancellationToken ct = default);
    Task<CrmPlannerExtraDTO> IniciarDesdeMailAsync(string alias, int numero, CrmPlannerTareaPropuestaDTO tarea, CrmPlannerOrigenMailDTO origen, string contexto, CancellationToken ct = default);
    /// <summary>
    /// Takes the same origin and context as IniciarDesdeMailAsync, but no proposed task.
    /// </summary>
    Task<CrmPlannerExtraDTO> SumarMailAsync(string alias, int numero, CrmPlannerOrigenMailDTO origen, string contexto, CancellationToken ct = default);
    Task<List<int>> TareasDeConversacionAsync(string alias, int cuenta, string conversacion, CancellationToken ct = default);
    Task<List<CrmPlannerPlanDTO>> PlanesAsync(string alias, int? tipo, CancellationToken ct = default);
    CrmPlannerConfigDTO LeerConfig(string alias);
    Task<CrmPlannerConfigDTO> GuardarConfigAsync(string alias, CrmPlannerConfigDTO config, CancellationToken ct = default);
    /// <summary>
    /// Bulk operations return a count instead of an item DTO, and EliminarPlanAsync does the same.
    /// </summary>
    Task<int> CerrarVencidasAsync(string alias, CrmPlannerCerrarVencidasDTO pedido, CancellationToken ct = default);
    /// <summary>
    /// Deleting one item returns a string rather than a DTO.
    /// </summary>
    Task<string> EliminarAsync(string alias, int numero, CancellationToken ct = default);
    Task<int> EliminarPlanAsync(string alias, int cuenta, int? tipo, CancellationToken ct = default);
    void Avisar(string alias, int numero);
    /// <summary>
    /// The token has no default here, so every subscriber must supply one.
    /// </summary>
    IAsyncEnumerable<CrmPlannerEventoDTO> SuscribirseAsync(string alias, CancellationToken ct);
}
