/*
 * Fills in missing file names of document messages directly on the DTOs passed in. For each
 * message, _media maps its platform message id to a detail number. One query then fetches the
 * Archivo of those details, and each name is copied back, trimmed.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp
{
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        /// <summary>
        /// A los documentos sin nombre les pone el del archivo que el CRM guardó para ese mensaje
        /// (el detalle que anotó su id de plataforma).
        /// </summary>
        private async Task CompletarNombresDeArchivoAsync(string alias, List<MensajeChatDTO> mensajes, CancellationToken ct)
        {
            // Keeps only "documento" messages that have a blank name and a platform id. It drops
            // those for which _media returns no detail, so every remaining pair has a value. The
            // lookup runs once per message.
            var sinNombre = mensajes
                .Where(m => m.TipomediaNombre == "documento" && string.IsNullOrWhiteSpace(m.NombreArchivo)
                    && !string.IsNullOrWhiteSpace(m.PlatformMessageId))
                .Select(m => (Mensaje: m, Detalle: _media.BuscarDetallePorIdMensaje(alias, m.PlatformMessageId!)))
                .Where(x => x.Detalle.HasValue)
                .ToList();
            // With nothing to complete, no database context is opened.
            if (sinNombre.Count == 0)
                return;

            // Distinct keeps the query's list short when several messages point to the same
            // detail.
            var detalles = sinNombre.Select(x => x.Detalle!.Value).Distinct().ToList();
            using var db = _dbContextFactory.CreateDbContext(alias);
            var archivos = await db.Crm_Det_Mov_Relaciones.AsNoTracking()
                .Where(d => detalles.Contains(d.Numero) && d.Archivo != null && d.Archivo != "")
                .Select(d => new { d.Numero, d.Archivo })
                .ToDictionaryAsync(d => d.Numero, d => d.Archivo!, ct);
            foreach (var (mensaje, detalle) in sinNombre)
            {
                // A detail without a row with a non-empty Archivo leaves the message's name as it
                // was. A found name is trimmed, so " a.pdf " becomes "a.pdf".
                if (archivos.TryGetValue(detalle!.Value, out var archivo))
                    mensaje.NombreArchivo = archivo.Trim();
            }
        }
    }
}
