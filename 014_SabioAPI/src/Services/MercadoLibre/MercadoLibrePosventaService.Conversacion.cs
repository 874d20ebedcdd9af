/*
 * Reads a sale's message thread and turns Mercado Libre codes into Spanish text for the user.
 * MensajesVentaAsync pages through the pack's messages. It also returns the conversation status
 * and the seller's length limit found in those pages. Bloqueo explains a blocked conversation,
 * EstadoMensaje and MotivoModeracion describe the moderation of one message, and Adjuntos turns an
 * attachment array into DTOs. ConversacionAsync in the main file consumes all of them.
 */
using System.Text.Json.Nodes;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService
    {
        /// <summary>
        /// Maps the substatus of a blocked conversation to an explanation, and several codes share
        /// one text. Null or empty gives a generic line. An unknown code is quoted with underscores
        /// replaced by spaces, so "blocked_by_x" ends in "(blocked by x)."
        /// </summary>
        private static string Bloqueo(string? motivo) => motivo switch
        {
            "blocked_by_time" => "Pasaron 30 días desde el último mensaje: se reabre sólo si el comprador escribe.",
            "blocked_by_buyer" => "El comprador bloqueó los mensajes.",
            "blocked_by_mediation" or "blocked_by_mediation_fbm" => "Hay una mediación en curso: se escribe en el reclamo.",
            "blocked_by_fulfillment" => "Venta de Full: los mensajes se habilitan cuando el paquete se entrega.",
            "blocked_by_payment" => "El pago todavía no se acreditó.",
            "blocked_by_conversation_initiated_by_seller" or "blocked_by_conversation_initiated_by_seller_limited" => "Para escribir primero, Mercado Libre pide un motivo: elegilo arriba del mensaje.",
            "blocked_by_conversation_use_message_api" => "El comprador ya escribió: respondé sin elegir motivo.",
            "blocked_by_cancelled_order" or "blocked_by_cancelled_order_by_fraud" or "blocked_by_cancelled_order_hidden" => "La venta está cancelada.",
            "blocked_by_conversation_expired" => "Pasaron 18 meses de la compra.",
            "blocked_by_refund" => "Se devolvió el dinero: se reabre sólo si el comprador escribe.",
            "blocked_by_claim_change_open" or "blocked_by_claim_change_closed" => "Hay un cambio de producto en curso.",
            "blocked_by_deactivated_account" => "El comprador o el vendedor dio de baja la cuenta.",
            "blocked_by_restrictions" => "Mercado Libre tiene una restricción sobre la cuenta.",
            "blocked_by_message_pending_review" => "Mercado Libre está revisando la conversación: se habilita después.",
            "blocked_by_return_to_buyer_fulfillment" => "Full le devuelve el producto al comprador.",
            "blocked_by_ai_assistant_expired" or "blocked_by_ai_assistant" or "blocked_by_ai_assistant_contact_closed" => "La conversación la atiende el asistente de Mercado Libre.",
            "blocked_by_claim" => "Hay un reclamo abierto: se escribe en el reclamo.",
            "blocked_by_resale" => "La venta tiene un producto de reventa.",
            "blocked_by_proximity_groceries" => "Es una compra de supermercado con entrega inmediata.",
            null or "" => "Mercado Libre no deja escribir en esta conversación.",
            _ => "Mercado Libre no deja escribir (" + motivo.Replace('_', ' ') + ")."
        };

        /// <summary>
        /// Moderation is read from message_moderation, or from moderation when the first is absent.
        /// A pending state wins over a rejected one. Null means there is nothing to report about
        /// the message.
        /// </summary>
        private static string? EstadoMensaje(JsonNode m)
        {
            JsonNode? moderacion = m["message_moderation"] ?? m["moderation"];
            string? estado = MercadoLibreApp.Texto(m["status"]);
            string? revision = MercadoLibreApp.Texto(moderacion?["status"]);

            if (estado == "pending_review" || revision == "pending")
                return "En revisión de Mercado Libre";

            if (estado == "rejected" || revision == "rejected")
            {
                string? razon = MercadoLibreApp.Texto(moderacion?["reason"]);
                // The reason is appended only when it is not empty. For example, a rejection with
                // PERSONAL_DATA reads "Mercado Libre no lo entregó (datos personales)".
                return "Mercado Libre no lo entregó" + (razon is { Length: > 0 } ? " (" + MotivoModeracion(razon) + ")" : string.Empty);
            }

            return estado == "moderated" ? "Moderado por Mercado Libre" : null;
        }

        /// <summary>
        /// Unlisted codes become lower-case words, so LINK_OTHER reads "link other".
        /// </summary>
        private static string MotivoModeracion(string motivo) => motivo switch
        {
            "OUT_OF_PLACE_LANGUAGE" => "lenguaje fuera de lugar",
            "SOCIAL_NETWORK_LINK"   => "link a una red social",
            "LINK_SHORT_URL"        => "link acortado",
            "AUTOMATIC_MESSAGE"     => "mensaje automático",
            "PERSONAL_DATA"         => "datos personales",
            "LINK_MERCADOPAGO"      => "link de Mercado Pago",
            "ML_LINKS_PAYPAL"       => "link de PayPal",
            "EVASION_CLAIM_SELLER"  => "pide evitar el reclamo",
            _                       => motivo.Replace('_', ' ').ToLowerInvariant()
        };

        /// <summary>
        /// Reads at most TopeLista messages in pages of 50. marcar is sent as mark_as_read, so only
        /// the caller that opens the conversation marks it read.
        /// </summary>
        private static async Task<(List<JsonNode> Mensajes, JsonNode? Estado, int? Largo)> MensajesVentaAsync(MercadoLibreApi api, string pack, long vendedor, CancellationToken ct, bool marcar = false)
        {
            List<JsonNode> mensajes = [];
            JsonNode? estado = null;
            int? largo = null;
            int offset = 0;

            while (offset < MercadoLibrePosventaService.TopeLista)
            {
                JsonNode? pagina = await api.LeerAsync($"messages/packs/{Uri.EscapeDataString(pack)}/sellers/{vendedor}?tag=post_sale&mark_as_read={(marcar ? "true" : "false")}&limit=50&offset={offset}", ct);

                // Status and length limit come from the first page that carries them; later pages
                // do not overwrite them.
                estado ??= pagina?["conversation_status"];
                largo ??= (int?)MercadoLibreApp.Numero(pagina?["seller_max_message_length"]);

                List<JsonNode> recibidos = (pagina?["messages"] as JsonArray)?.OfType<JsonNode>().ToList() ?? [];
                mensajes.AddRange(recibidos);

                // A short page ends the loop; otherwise the loop stops once the collected count
                // reaches paging.total. With a total of 120 it reads offsets 0, 50 and 100, and
                // stops on the page of 20. A missing total counts as 0, so then only one full page
                // is read.
                if (recibidos.Count < 50) break;
                if (mensajes.Count >= (MercadoLibreApp.Numero(pagina?["paging"]?["total"]) ?? 0)) break;
                offset += 50;
            }

            return (mensajes, estado, largo);
        }

        /// <summary>
        /// Id prefers filename over id. The name prefers original_filename, then filename, then
        /// "adjunto". Attachments with neither filename nor id are dropped, and a null array gives
        /// an empty list.
        /// </summary>
        private static List<QuataTia.DTOs.MercadoLibre.MercadoLibreAdjuntoDTO> Adjuntos(JsonArray? lista)
            => [.. lista?.OfType<JsonNode>().Select(a => new QuataTia.DTOs.MercadoLibre.MercadoLibreAdjuntoDTO
            {
                Id     = MercadoLibreApp.Texto(a["filename"]) ?? MercadoLibreApp.Texto(a["id"]) ?? string.Empty,
                Nombre = MercadoLibreApp.Texto(a["original_filename"]) ?? MercadoLibreApp.Texto(a["filename"]) ?? "adjunto"
            }).Where(a => a.Id.Length > 0) ?? []];
    }
}
