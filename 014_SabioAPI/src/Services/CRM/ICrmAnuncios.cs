/*
 * Records ad clicks in the CRM: registering and completing clicks from a ZernioWebhookEventoDTO,
 * reading one click, and listing people by a filter.
 */
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.CRM
{
    public interface ICrmAnuncios
    {
        Task RegistrarClicAsync(string alias, ZernioWebhookEventoDTO evento, ChatBandejaDTO? chat,
            CancellationToken ct = default);

        Task CompletarClicAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default);

        /// <summary>
        /// ticket, conversacion and cuenta are all nullable.
        /// </summary>
        Task<CrmClicAnuncioDTO> ClicAsync(string alias, int? ticket, string? conversacion, int? cuenta,
            CancellationToken ct = default);

        Task<CrmAnunciosPersonasDTO> PersonasAsync(string alias, CrmAnunciosFiltroDTO filtro, CancellationToken ct = default);
    }
}
