/*
 * Recordings for Planner tasks. An upload starts with IniciarAsync, sends parts by id, generation
 * and index, and ends with TerminarAsync or CancelarAsync. Stored recordings are addressed by task
 * number and id for their URL, removal, transcription, analysis and proposal review.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmPlannerGrabacionesService
    {
        Task<CrmGrabacionSubidaDTO> IniciarAsync(string alias, CrmGrabacionSubidaPedidoDTO pedido, CancellationToken ct);
        Task GuardarParteAsync(string alias, string id, string generacion, int indice, Stream contenido, CancellationToken ct);
        Task<CrmPlannerExtraDTO> TerminarAsync(string alias, string id, CancellationToken ct);
        Task CancelarAsync(string alias, string id, CancellationToken ct);
        Task<CrmGrabacionUrlDTO?> UrlAsync(string alias, int tarea, string id, CancellationToken ct);
        Task<CrmPlannerExtraDTO> QuitarAsync(string alias, int tarea, string id, CancellationToken ct);
        /// <summary>
        /// Audio parts also take a tipo string, which GuardarParteAsync does not.
        /// </summary>
        Task GuardarAudioAsync(string alias, string id, string generacion, int indice, string tipo, Stream contenido, CancellationToken ct);
        /// <summary>
        /// The transcript and analysis readers return nullable results, while TranscribirAsync and
        /// AnalizarAsync return CrmPlannerExtraDTO.
        /// </summary>
        Task<CrmGrabacionTranscripcionDTO?> TranscripcionAsync(string alias, int tarea, string id, CancellationToken ct);
        Task<CrmPlannerExtraDTO> TranscribirAsync(string alias, int tarea, string id, CancellationToken ct);
        Task<CrmGrabacionAnalisisDTO?> AnalisisAsync(string alias, int tarea, string id, CancellationToken ct);
        Task<CrmPlannerExtraDTO> AnalizarAsync(string alias, int tarea, string id, CancellationToken ct);
        /// <summary>
        /// Applying and discarding a proposal both take its string and return a
        /// CrmGrabacionAnalisisDTO.
        /// </summary>
        Task<CrmGrabacionAnalisisDTO> AplicarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct);
        Task<CrmGrabacionAnalisisDTO> DescartarPropuestaAsync(string alias, int tarea, string id, string propuesta, CancellationToken ct);
    }
}
