/*
 * Handles claim actions other than resolutions, plus attachment downloads. PruebaEnvioAsync checks
 * and builds a shipping evidence body, and PromesaEnvioAsync announces a future dispatch date.
 * Like the resolutions and claim messages elsewhere in the class, both go through
 * AccionReclamoAsync: one POST, one activity entry, then a fresh read of the claim through
 * ConversacionAsync. BajarAdjuntoAsync fetches a message or claim attachment. The last three
 * helpers map shipping methods and message reasons to Spanish labels and templates.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService
    {
        /// <summary>
        /// tipo "mensajes" fetches a sale-message attachment by its id alone; any other tipo
        /// fetches it under the claim id. Errors come back in the third element, with null bytes
        /// and an empty name, rather than as a failed DTO.
        /// </summary>
        public async Task<(byte[]? Archivo, string Nombre, string? Error)> BajarAdjuntoAsync(string tipo, string id, string adjunto, CancellationToken ct = default)
        {
            string? alias = Alias();
            if (alias is null) return (null, string.Empty, "No se pudo identificar la empresa.");
            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);
                (byte[]? archivo, string nombre) = tipo == "mensajes" ? await api.ArchivoAsync("messages/attachments/" + Uri.EscapeDataString(adjunto) + "?tag=post_sale&site_id=MLA", ct) : await api.ArchivoAsync($"post-purchase/v1/claims/{Uri.EscapeDataString(id)}/attachments/{Uri.EscapeDataString(adjunto)}/download", ct);
                return (archivo, nombre, null);
            }
            catch (MercadoLibreSinConexionException erConCodigoCaido) { return (null, string.Empty, erConCodigoCaido.Message); }
            catch (MercadoLibreApiException erConCodigoCaido) { return (null, string.Empty, "Mercado Libre no dio el adjunto: " + erConCodigoCaido.ParaElUsuario); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return (null, string.Empty, "Mercado Libre no respondió. Probá de nuevo en un rato."); }
        }

        public async Task<MercadoLibreConversacionAbiertaDTO> PruebaEnvioAsync(string reclamo, MercadoLibrePruebaEnvioRequestDTO prueba, CancellationToken ct = default)
        {
            MercadoLibreConversacionAbiertaDTO dto = new();

            string? alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            string? empresa = Limpio(prueba.Empresa);

            // Each shipping method has its own required fields. Blank text counts as missing
            // because Limpio turns whitespace into null. For "mail" with a company but no dispatch
            // date, the error reads "Para la prueba del envío falta la empresa de correo y el día
            // que lo despachaste.". Unknown methods ask how the item was sent.
            string? falta = prueba.Metodo switch
            {
                "mail"              => empresa is null || prueba.Enviado is null ? "la empresa de correo y el día que lo despachaste" : null,
                "entrusted"         => empresa is null || prueba.Enviado is null || Limpio(prueba.Agencia) is null || Limpio(prueba.Recibio) is null ? "el transporte, el día que lo despachaste, la sucursal de destino y quién lo recibe" : null,
                "personal_delivery" => null,
                "email"             => Limpio(prueba.Mail) is null || prueba.Enviado is null ? "el mail al que lo mandaste y el día" : null,
                _                   => "cómo lo enviaste"
            };
            if (falta is not null)
            {
                return Fallar(dto, CreateParameterError("Para la prueba del envío falta " + falta + "."));
            }

            JsonObject cuerpo = new()
            {
                ["type"] = "shipping_evidence",
                ["shipping_method"] = prueba.Metodo
            };
            // Optional fields go only for the methods that use them, and only when not null.
            // Personal delivery sends no shipping date. Only entrusted sends agency, receiver name
            // and receiver id, and the receiver email goes for entrusted and email.
            Agregar("shipping_company_name", prueba.Metodo is "mail" or "entrusted" ? empresa : null);
            Agregar("date_shipped", prueba.Metodo == "personal_delivery" ? null : Fecha(prueba.Enviado));
            Agregar("date_delivered", prueba.Metodo is "entrusted" or "personal_delivery" ? Fecha(prueba.Entregado) : null);
            Agregar("tracking_number", prueba.Metodo is "mail" or "entrusted" ? Limpio(prueba.Seguimiento) : null);
            Agregar("destination_agency", prueba.Metodo == "entrusted" ? Limpio(prueba.Agencia) : null);
            Agregar("receiver_name", prueba.Metodo == "entrusted" ? Limpio(prueba.Recibio) : null);
            Agregar("receiver_id", prueba.Metodo == "entrusted" ? Limpio(prueba.Documento) : null);
            Agregar("receiver_email", prueba.Metodo is "entrusted" or "email" ? Limpio(prueba.Mail) : null);

            // Blank attachment ids are dropped, and the attachments key is left out entirely when
            // none remain.
            List<string> adjuntos = [.. prueba.Adjuntos.Where(a => !string.IsNullOrWhiteSpace(a))];
            if (adjuntos.Count > 0)
            {
                cuerpo["attachments"] = new JsonArray([.. adjuntos.Select(a => (JsonNode)JsonValue.Create(a)!)]);
            }

            MercadoLibreConversacionAbiertaDTO resultado = await AccionReclamoAsync(
                alias, reclamo, "post-purchase/v1/claims/" + Uri.EscapeDataString(reclamo) + "/actions/evidences",
                cuerpo, "mandó la prueba del envío (" + MetodoEnvio(prueba.Metodo) + ")", ct);

            return resultado;

            // This captures cuerpo, so it can only run after the object exists.
            void Agregar(string campo, string? valor)
            {
                if (valor is not null) cuerpo[campo] = valor;
            }

            static string? Limpio(string? texto)
                => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

            // Dates go out as yyyy-MM-dd in invariant culture. Null stays null, so Agregar skips
            // the field.
            static string? Fecha(DateTime? fecha)
                => fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public async Task<MercadoLibreConversacionAbiertaDTO> PromesaEnvioAsync(string reclamo, DateTime dia, CancellationToken ct = default)
        {
            string? alias = Alias();
            if (alias is null)
            {
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // Compares calendar dates against the server's local today, so today is allowed and
            // yesterday is rejected.
            if (dia.Date < DateTime.Today)
            {
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("El día del envío tiene que ser hoy o más adelante."));
            }

            // The activity text shows day and month: 7 March reads "avisó que lo despacha el
            // 07/03".
            var cuerpo = new { type = "handling_shipping_evidence", date_shipped = dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            MercadoLibreConversacionAbiertaDTO avisado = await AccionReclamoAsync(
                alias, reclamo, "post-purchase/v1/claims/" + Uri.EscapeDataString(reclamo) + "/actions/evidences",
                cuerpo, $"avisó que lo despacha el {dia:dd/MM}", ct);
            return avisado;
        }

        /// <summary>
        /// Every claim action goes through here, and texto is appended to the user name in the
        /// activity log. Failures return a new failed DTO and skip the reload. On success the
        /// result is the claim as reread by ConversacionAsync, so the caller sees the new messages
        /// and the remaining actions. If that reread fails, its own failed DTO comes back even
        /// though the action itself went through.
        /// </summary>
        private async Task<MercadoLibreConversacionAbiertaDTO> AccionReclamoAsync(string alias, string reclamo, string ruta, object cuerpo, string texto, CancellationToken ct)
        {
            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);
                await api.CrearAsync(ruta, cuerpo, ct);
                actividad.Registrar(alias, new MercadoLibreActividadDTO { Sentido = MercadoLibreSentido.Entrada, Resultado = MercadoLibreResultado.Exitoso, Que = "Reclamo " + reclamo, Detalle = (Usuario() ?? "Un usuario") + " " + texto + ".", Evento = "claims", Recurso = "/claims/" + reclamo });
            }
            catch (MercadoLibreSinConexionException erConCodigoCaido) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError(erConCodigoCaido.Message)); }
            catch (MercadoLibreApiException erConCodigoCaido) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError($"Mercado Libre no lo aceptó: {erConCodigoCaido.ParaElUsuario}")); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }

            MercadoLibreConversacionAbiertaDTO resultado = await ConversacionAsync("reclamo", reclamo, ct);
            return resultado;
        }

        /// <summary>
        /// Unknown methods are shown as their raw code.
        /// </summary>
        private static string MetodoEnvio(string metodo) => metodo switch {
            "mail" => "por correo",
            "entrusted" => "por encomienda",
            "personal_delivery" => "en mano",
            "email" => "por mail",
            _ => metodo
        };

        /// <summary>
        /// Labels for the reasons offered when the seller must write first. Unknown codes become
        /// lower-case words.
        /// </summary>
        private static string MotivoMensaje(string motivo) => motivo switch
        {
            "REQUEST_BILLING_INFO"   => "Pedir datos para la factura",
            "SEND_INVOICE_LINK"      => "Mandar el link de la factura",
            "REQUEST_VARIANTS"       => "Confirmar talle, color o variante",
            "OTHER"                  => "Otro motivo",
            _                        => motivo.Replace('_', ' ').ToLowerInvariant()
        };

        /// <summary>
        /// Suggested text for a reason. Reasons without a template give an empty string, which
        /// ConversacionAsync passes on as Detalle.
        /// </summary>
        private static string Plantilla(string motivo) => motivo switch
        {
            "REQUEST_BILLING_INFO" => "Para adjuntarte la factura de tu compra necesito los siguientes datos: nombre y apellido, DNI, domicilio y código postal.",
            "REQUEST_VARIANTS"     => "Hola, por favor confirma las características que quieres del producto que compraste, así podemos concretar el envío.",
            _                      => string.Empty
        };
    }
}
