/*
 * Contract that asynchronously processes one webhook event DTO for an alias and returns a bool
 * outcome.
 */
using QuataTia.DTOs.WhatsApp;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.WhatsApp
{
    public interface IZernioInboxService
    {
        Task<bool> ProcesarEventoAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default);
    }
}
