/*
 * Turns a resolution the seller picks for a claim into the matching Mercado Libre claim request.
 * It also holds small helpers the other parts of the class use: Spanish labels for claim reasons
 * and actions, and Fallar, which every public method uses to return its DTO marked as failed. The
 * request itself, the activity entry and the reload of the claim all happen in AccionReclamoAsync.
 */
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService
    {
        /// <summary>
        /// Each known action maps to an API sub-path, an optional body and a phrase appended to the
        /// user's name in the activity log. The partial refund arm matches only when porcentaje is
        /// strictly between 0 and 100. A null, 0, 100 or 150 falls to the default arm and is
        /// reported as an unknown action. With 30, the body carries porcentaje_reembolso 30 and the
        /// log reads "ofreció un reintegro del 30 %".
        /// </summary>
        public async Task<MercadoLibreConversacionAbiertaDTO> ResolverReclamoAsync(string id, string accion, decimal? porcentaje, CancellationToken ct = default)
        {
            string? alias = Alias();
            if (alias is null)
            {
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            (string? ruta, object? cuerpo, string? texto) = accion switch
            {
                "allow_return"  => ("expected-resolutions/allow-return", (object?)null,                            "aceptó la devolución"),
                "allow_replace" => ("expected-resolutions/allow-replace", (object?)null,                            "ofreció el cambio por el mismo artículo"),
                "refund"        => ("expected-resolutions/refund", (object?)null,                                   "devolvió el dinero"),
                "allow_partial_refund" or "partial_refund" when porcentaje is > 0 and < 100
                                => ("expected-resolutions/partial-refund", (object?)new { porcentaje_reembolso = porcentaje }, $"ofreció un reintegro del {porcentaje:0.#} %"),
                "open_dispute"  => ("actions/open-dispute", (object?)null,                                          "pidió que intervenga Mercado Libre"),
                _               => (null, null, null)
            };

            if (ruta is null)
            {
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Acción desconocida para el reclamo."));
            }

            // A null body is replaced by an empty anonymous object, so every action posts an
            // object. texto is never null when ruta is set, which the null-forgiving operator
            // relies on.
            MercadoLibreConversacionAbiertaDTO avisado = await AccionReclamoAsync(
                alias, id, "post-purchase/v1/claims/" + Uri.EscapeDataString(id) + "/" + ruta,
                cuerpo ?? new {}, texto!, ct);
            return avisado;
        }

        /// <summary>
        /// Labels a claim reason by its prefix, using ordinal comparison. For example, a reason
        /// starting with PNR reads "no recibió el producto". Null or empty gives "sin motivo", and
        /// an unmatched code is shown unchanged.
        /// </summary>
        private static string Motivo(string? motivo)
        {
            return motivo switch
            {
                null or "" => "sin motivo",
                _ when motivo.StartsWith("PDD", StringComparison.Ordinal) => "producto distinto o con fallas",
                var m when m.StartsWith("PNR", StringComparison.Ordinal) => "no recibió el producto",
                var m when m.StartsWith("CS", StringComparison.Ordinal) => "cancelación",
                _ => motivo
            };
        }

        /// <summary>
        /// Unknown actions fall back to the code with underscores turned into spaces, so "foo_bar"
        /// reads "foo bar".
        /// </summary>
        private static string Accion(string accion)
        {
            return accion switch
            {
                "send_message_to_complainant" => "Responderle al comprador",
                "send_message_to_mediator" => "Escribirle a Mercado Libre",
                "allow_return" => "Aceptar la devolución",
                "allow_replace" => "Ofrecer el cambio",
                "allow_partial_refund" => "Ofrecer un reintegro parcial",
                "refund" => "Devolver el dinero",
                "open_dispute" => "Pedir que intervenga Mercado Libre",
                "send_potential_shipping" => "Avisar el envío",
                "add_shipping_evidence" => "Subir la prueba del envío",
                "return_review_ok" => "La devolución llegó bien",
                "return_review_fail" => "La devolución llegó con problemas",
                _ => accion.Replace('_', ' ')
            };
        }

        /// <summary>
        /// Sets the failure on the same DTO and returns it, so callers can fail in a single return
        /// statement.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }
    }
}
