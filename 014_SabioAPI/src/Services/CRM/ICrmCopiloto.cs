/*
 * The CRM AI helper, which exposes the Disponible property. Summaries and transcripts are built
 * per ticket number, while classification takes raw message strings.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmCopiloto
    {
        bool Disponible { get; }

        Task<string> ResumirAsync(string alias, int ticketNumero, CancellationToken ct = default);

        Task<CrmTriageDTO> ClasificarAsync(string alias, IReadOnlyList<string> mensajes, CancellationToken ct = default);

        /// <summary>
        /// When omitted, tope defaults to 60.
        /// </summary>
        Task<string> TranscripcionAsync(string alias, int ticketNumero, int tope = 60, CancellationToken ct = default);
    }
}
