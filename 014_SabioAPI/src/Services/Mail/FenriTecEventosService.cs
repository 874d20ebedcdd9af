using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Mail;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Recibe los rebotes y los reclamos de spam que manda SES por SNS.
    ///
    /// El flujo es este: SES genera un evento de rebote o de reclamo, lo manda a un
    /// topic de SNS, y Amazon le pega a este endpoint. Hay que validar la firma del
    /// sobre, confirmar la suscripción la primera vez y procesar lo que importa.
    ///
    /// Lo que importa es sacar de la lista a las casillas que no existen o que
    /// reportan spam. Si sigo mandando a esas casillas, la reputación del dominio
    /// baja y los mails dejan de llegar.
    /// </summary>
    public class FenriTecEventosService : ServiceErrorBase, IFenriTecEventosService
    {
        private readonly FenriTecConfig _config;
        private readonly IFenriTecSender _sender;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly FenriTecSnsVerifier _verificador;
        private readonly FenriTecSupresion _supresion;

        public FenriTecEventosService(
            IOptions<FenriTecConfig> options,
            IFenriTecSender sender,
            IHttpClientFactory httpClientFactory,
            FenriTecSupresion supresion)
        {
            _config = options.Value ?? new FenriTecConfig();
            _sender = sender;
            _httpClientFactory = httpClientFactory;
            _supresion = supresion;
            _verificador = new FenriTecSnsVerifier(httpClientFactory);
        }

        #region Procesar

        /// <summary>
        /// Returns an HTTP status for the SNS caller: 400 for an empty or unparseable body, 403 for
        /// a bad signature or foreign topic, 500 when processing fails, and 200 otherwise,
        /// including for envelopes that are ignored. A 200 stops SNS from delivering the same
        /// envelope again; a 500 lets it retry.
        /// </summary>
        public async Task<int> ProcesarCuerpoAsync(string cuerpo, CancellationToken cancellationToken = default)
        {
            FuncionesComunes.StreamActivo = "MelvaZaAPI";

            if (string.IsNullOrWhiteSpace(cuerpo))
            {
                return 400;
            }

            //  Primero se valida la firma. Sin esto cualquiera podría llenar la
            //  lista de supresión mandando rebotes falsos.
            if (!await _verificador.FirmaValidaAsync(cuerpo, cancellationToken).ConfigureAwait(false))
            {
                MyLogger.logger.Warning("FenriTec SNS: firma inválida");
                return 403;
            }

            SnsEnvelope sobre;

            try
            {
                // The signature has already been checked against the raw text, so the body is
                // parsed only after that check and never re-serialized.
                sobre = JsonSerializer.Deserialize<SnsEnvelope>(cuerpo, JsonOpts);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "FenriTec SNS: JSON inválido");
                return 400;
            }

            if (sobre == null || string.IsNullOrWhiteSpace(sobre.Type))
            {
                return 400;
            }

            //  El topic tiene que ser el que configuré. Si no, alguien pudo haberse suscrito desde su cuenta.
            if (!string.IsNullOrWhiteSpace(_config.SnsTopicArn)
                && !string.Equals(sobre.TopicArn, _config.SnsTopicArn.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                MyLogger.logger.Warning("FenriTec SNS: TopicArn no coincide ({Topic})", sobre.TopicArn);
                return 403;
            }

            if (string.Equals(sobre.Type, "SubscriptionConfirmation", StringComparison.OrdinalIgnoreCase))
            {
                return await ConfirmarSuscripcionAsync(sobre.SubscribeURL, cancellationToken).ConfigureAwait(false);
            }

            if (string.Equals(sobre.Type, "UnsubscribeConfirmation", StringComparison.OrdinalIgnoreCase))
            {
                //  No se borra nada: si se cancela la suscripción el servicio deja de
                //  enterarse de los rebotes y hay que avisar.
                MyLogger.logger.Warning("FenriTec SNS: se canceló la suscripción del topic {Topic}", sobre.TopicArn);
                return 200;
            }

            // Other envelope types are answered with 200 so that SNS does not keep retrying them.
            if (!string.Equals(sobre.Type, "Notification", StringComparison.OrdinalIgnoreCase))
            {
                return 200;
            }

            //  SNS puede reenviar el mismo sobre más de una vez: se filtra por el MessageId del sobre.
            if (string.IsNullOrWhiteSpace(sobre.MessageId) || !MarcarNuevo("sns:" + sobre.MessageId))
            {
                return 200;
            }

            try
            {
                await ProcesarEventoSesAsync(sobre.Message, cancellationToken).ConfigureAwait(false);
                return 200;
            }
            catch (Exception ex)
            {
                // The key is removed so that the retry SNS sends after this 500 is not treated as
                // a duplicate.
                EventosVistos.TryRemove("sns:" + sobre.MessageId, out _);
                MyLogger.logger.Error(ex, "FenriTec SNS: error al procesar el evento {MessageId}", sobre.MessageId);
                return 500;
            }
        }

        /// <summary>
        /// La primera vez que se agrega la suscripción, SNS manda un mensaje con
        /// una URL. Hay que pegarle a esa URL para que empiece a mandar eventos.
        /// </summary>
        private async Task<int> ConfirmarSuscripcionAsync(string url, CancellationToken cancellationToken)
        {
            if (!FenriTecSnsVerifier.EsUrlSnsAmazon(url))
            {
                MyLogger.logger.Warning("FenriTec SNS: SubscribeURL inválida");
                return 400;
            }

            var http = _httpClientFactory.CreateClient();

            // The URL has already passed EsUrlSnsAmazon, so this request can only reach an SNS
            // host.
            using var respuesta = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);

            if (!respuesta.IsSuccessStatusCode)
            {
                MyLogger.logger.Warning("FenriTec SNS: confirmación HTTP {Status}", (int)respuesta.StatusCode);
                return 500;
            }

            return 200;
        }

        private async Task ProcesarEventoSesAsync(string message, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            SesEvento evento = JsonSerializer.Deserialize<SesEvento>(message, JsonOpts);

            if (evento == null)
            {
                return;
            }

            // EventType is used when present and NotificationType otherwise, so both SES event
            // formats take the same path.
            string tipo = (!string.IsNullOrWhiteSpace(evento.EventType) ? evento.EventType : evento.NotificationType ?? "").Trim();

            if (!tipo.Equals("Bounce", StringComparison.OrdinalIgnoreCase)
                && !tipo.Equals("Complaint", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            List<string> destinatarios = tipo.Equals("Bounce", StringComparison.OrdinalIgnoreCase)
                ? Destinatarios(evento.Bounce?.BouncedRecipients)
                : Destinatarios(evento.Complaint?.ComplainedRecipients);

            // Only the recipients listed in the event are suppressed.
            List<string> aSuprimir = destinatarios;

            // When the event lists no recipients, the To header is used instead for the notice.
            // Those addresses may include people who never bounced, so they are not suppressed.
            if (destinatarios.Count == 0)
            {
                destinatarios = DestinatariosDeHeaders(evento.Mail);
            }

            //  Se suprime un rebote permanente que no depende del contenido del mail
            //  (tamaño, contenido o adjunto rechazados) y un reclamo que no es "not-spam".
            bool suprimir;

            if (tipo.Equals("Bounce", StringComparison.OrdinalIgnoreCase))
            {
                string? subTipo = evento.Bounce?.BounceSubType;

                // A bounce with no BounceType is never suppressed. Subtypes are compared
                // case-sensitively, so only the exact spellings are exempt.
                suprimir = string.Equals(evento.Bounce?.BounceType, "Permanent", StringComparison.OrdinalIgnoreCase)
                    && subTipo != "MessageTooLarge"
                    && subTipo != "ContentRejected"
                    && subTipo != "AttachmentRejected";
            }
            else
            {
                // A complaint with no feedback type counts as spam and is suppressed.
                suprimir = !string.Equals(evento.Complaint?.ComplaintFeedbackType, "not-spam", StringComparison.OrdinalIgnoreCase);
            }

            if (suprimir)
            {
                bool esSpam = tipo.Equals("Complaint", StringComparison.OrdinalIgnoreCase);
                // Complaints carry no short reason, and the store receives null for them.
                string? motivoCorto = esSpam ? null : MotivoCorto(evento.Bounce);

                foreach (string dest in aSuprimir)
                {
                    // Suppression happens before the checks for own notices and AvisosEnabled, so
                    // it applies even when no notice is sent.
                    _supresion.Agregar(dest, esSpam ? "spam" : "rebote", motivoCorto, PrimerTag(evento.Mail?.Tags, "empresa"));
                }
            }

            //  Un aviso propio no se reenvía: si ese mensaje también rebota o lo marcan,
            //  mandar otro aviso entraría en loop con el destino del aviso.
            if (EsAvisoPropio(evento.Mail?.Tags))
            {
                MyLogger.logger.Warning("FenriTec {Evento} de un aviso (no se reenvía) messageId={MessageId}", tipo, evento.Mail?.MessageId);

                return;
            }

            //  El destino lo puso el que mandó el mail, así que se busca primero en
            //  los tags y después en los headers.
            string replyTo = ExtraerReplyTo(evento.Mail);

            string asunto = UnaLinea(evento.Mail?.CommonHeaders?.Subject);

            string motivo = tipo.Equals("Bounce", StringComparison.OrdinalIgnoreCase)
                ? MotivoBounce(evento.Bounce)
                : MotivoComplaint(evento.Complaint);

            string dests = string.Join(", ", destinatarios);

            //  La empresa viene en los tags del mail; si está, queda activa para el aviso.
            string empresa = PrimerTag(evento.Mail?.Tags, "empresa");

            if (!string.IsNullOrWhiteSpace(empresa))
            {
                // This sets shared state that the notice sender later reads. An event with no
                // empresa tag leaves whatever value was set before.
                FuncionesComunes.EmpresaActiva = empresa;
            }

            MyLogger.logger.Warning(
                "FenriTec {Evento} dest={Dest} replyTo={ReplyTo} asunto={Asunto} motivo={Motivo} messageId={MessageId}",
                tipo, dests, replyTo, asunto, motivo, evento.Mail?.MessageId);

            if (!_config.AvisosEnabled)
            {
                return;
            }

            //  Bounce "Transient" = está temporalmente indisponible (buzón lleno, servidor caído). NO quedó supresión (queda reintentable). Informar un "transient" al usuario genera ruido constante. Solo los permanentes se informan.
            if (tipo.Equals("Bounce", StringComparison.OrdinalIgnoreCase)
    && string.Equals(evento.Bounce?.BounceType, "Transient", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            //  Un complaint "not-spam" llega cuando la casilla marco el mail como "no es spam", es una falsa alarma y no se informa.
            if (tipo.Equals("Complaint", StringComparison.OrdinalIgnoreCase)
    && string.Equals(evento.Complaint?.ComplaintFeedbackType, "not-spam", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(replyTo) || !replyTo.Contains('@'))
            {
                return;
            }

            //  Si el destino del aviso era justamente el destino rebotado, sin esto se
            //  manda el aviso a una casilla que ya no anda.
            if (destinatarios.Any(d => string.Equals(d, replyTo, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // The key combines SES messageId, event type and the lowercased recipients. SNS can
            // redeliver one SES event under a new envelope MessageId, and this key blocks the
            // duplicate notice in that case.
            string claveSes = "ses:" + evento.Mail?.MessageId + "|" + tipo.ToLowerInvariant() + "|" + dests.ToLowerInvariant();

            if (!MarcarNuevo(claveSes))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_config.AvisoReplyTo) || !_config.AvisoReplyTo.Contains('@'))
            {
                // The key is released so that a later event can send the notice once AvisoReplyTo
                // has been configured.
                EventosVistos.TryRemove(claveSes, out _);
                MyLogger.logger.Warning("FenriTec aviso no enviado: falta AvisoReplyTo");

                return;
            }

            bool porSpam = tipo.Equals("Complaint", StringComparison.OrdinalIgnoreCase);

            var aviso = new FenriTecEnviarRequestDTO
            {
                Para = replyTo,
                ReplyTo = _config.AvisoReplyTo.Trim(),
                FromName = "MelvaZa",
                Asunto = porSpam
                    ? "Un destinatario marcó tu mail como no deseado"
                    : "No se pudo entregar un mail que enviaste",
                Cuerpo = porSpam
                    ? CuerpoComplaint(dests, asunto)
                    : suprimir && aSuprimir.Count > 0
                        ? CuerpoBounce(dests, asunto, motivo)
                        : CuerpoBounceSinSupresion(dests, asunto, motivo),
                EsHtml = false,
                Empresa = empresa,
                Cuit = PrimerTag(evento.Mail?.Tags, "cuit")
            };

            FenriTecEnviarResponseDTO r =
                await _sender.SendAvisoEventoAsync(aviso, cancellationToken).ConfigureAwait(false);

            if (!r.Success)
            {
                //  Si el aviso no sale, se saca la clave para reintentar con el próximo rebote.
                EventosVistos.TryRemove(claveSes, out _);

                // The exception makes the caller return 500. That also removes the sns: key, so
                // SNS retries the whole event, and suppression runs again for the same addresses.
                throw new InvalidOperationException(r.Mensaje ?? "No se pudo enviar el aviso de Sabio Mail.");
            }
        }

        private static string CuerpoBounce(string dest, string asunto, string motivo)
        {
            return
                "El mail que enviaste desde MelvaZa no se pudo entregar.\r\n\r\n" +
                "Destinatario: " + dest + "\r\n" +
                "Asunto: " + (string.IsNullOrWhiteSpace(asunto) ? "(sin asunto)" : asunto) + "\r\n" +
                "Motivo: " + (string.IsNullOrWhiteSpace(motivo) ? "rebote permanente" : motivo) + "\r\n\r\n" +
                "MelvaZa no le va a volver a mandar a esa dirección (queda en la lista de supresión): " +
                "si un envío programado lo incluye, queda afuera y se avisa en su resumen.\r\n" +
                "Revisá el mail en la ficha de la cuenta y volvé a enviar.";
        }

        private static string CuerpoBounceSinSupresion(string dest, string asunto, string motivo)
        {
            return
                "El mail que enviaste desde MelvaZa no se pudo entregar.\r\n\r\n" +
                "Destinatario: " + dest + "\r\n" +
                "Asunto: " + (string.IsNullOrWhiteSpace(asunto) ? "(sin asunto)" : asunto) + "\r\n" +
                "Motivo: " + (string.IsNullOrWhiteSpace(motivo) ? "rebote" : motivo) + "\r\n\r\n" +
                "Revisá el mail y el contenido del mensaje, y volvé a enviar.";
        }

        private static string CuerpoComplaint(string dest, string asunto)
        {
            return
                "Un destinatario indicó que un mail enviado desde MelvaZa es no deseado, " +
                "o lo mandó a spam.\r\n\r\n" +
                "Destinatario: " + dest + "\r\n" +
                "Asunto: " + (string.IsNullOrWhiteSpace(asunto) ? "(sin asunto)" : asunto) + "\r\n\r\n" +
                "Muchas veces el mail SÍ llegó y está en la carpeta de correo no deseado. " +
                "Pedile al destinatario que:\r\n" +
                "1. Revise Spam / Correo no deseado.\r\n" +
                "2. Marque el mensaje como \"No es spam\".\r\n" +
                "3. Agregue noreply@mail.example a contactos seguros.\r\n\r\n" +
                "Si esa persona no quiere recibir estos mails, no la vuelvas a incluir.";
        }

        /// <summary>
        /// Notices are tagged tipo=aviso, and any event about such a mail stops before another
        /// notice is sent.
        /// </summary>
        private static bool EsAvisoPropio(Dictionary<string, List<string>>? tags)
        {
            string tipo = PrimerTag(tags, "tipo");

            return string.Equals(tipo, "aviso", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// El destino del aviso sale del tag replyTo; si no está, del header
        /// Reply-To común y, por último, del header crudo.
        /// </summary>
        private static string ExtraerReplyTo(SesMail? mail)
        {
            string viaTags = PrimerTag(mail?.Tags, "replyTo");

            // Only a tag value that contains '@' is taken; otherwise the lookup falls through to
            // the headers.
            if (viaTags.Contains('@'))
            {
                return ExtraerEmail(viaTags);
            }

            string fallback = ExtraerEmail(mail?.CommonHeaders?.ReplyTo?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)));

            if (fallback.Contains('@'))
            {
                return fallback;
            }

            SesHeader? header = mail?.Headers?.FirstOrDefault(h => string.Equals(h.Name, "Reply-To", StringComparison.OrdinalIgnoreCase));

            return ExtraerEmail(header?.Value);
        }

        private static List<string> Destinatarios(List<SesRecipient>? lista)
        {
            var resultado = new List<string>();

            if (lista == null)
            {
                return resultado;
            }

            foreach (SesRecipient recipient in lista)
            {
                string email = ExtraerEmail(recipient.EmailAddress);

                // Duplicates are dropped without regard to case, and the first spelling seen is
                // kept. Entries without '@' are discarded.
                if (email.Contains('@') && !resultado.Contains(email, StringComparer.OrdinalIgnoreCase))
                {
                    resultado.Add(email);
                }
            }

            return resultado;
        }

        private static List<string> DestinatariosDeHeaders(SesMail? mail)
        {
            var resultado = new List<string>();

            if (mail?.CommonHeaders?.To == null)
            {
                return resultado;
            }

            foreach (string dest in mail.CommonHeaders.To)
            {
                string email = ExtraerEmail(dest);

                if (email.Contains('@') && !resultado.Contains(email, StringComparer.OrdinalIgnoreCase))
                {
                    resultado.Add(email);
                }
            }

            return resultado;
        }

        private static string MotivoBounce(SesBounce? bounce)
        {
            if (bounce == null)
            {
                return "rebote";
            }

            // Only the first non-empty diagnostic code is used, flattened to a single line.
            string codigo = bounce.BouncedRecipients?.Select(x => x.DiagnosticCode).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

            var partes = new[] { bounce.BounceType, bounce.BounceSubType, UnaLinea(codigo) }
                .Where(x => !string.IsNullOrWhiteSpace(x));

            var motivo = string.Join(" / ", partes);

            // The reason is capped at 400 characters so it cannot flood the log line or the notice
            // body.
            return motivo.Length > 400 ? motivo.Substring(0, 400) : motivo;
        }

        private static string MotivoCorto(SesBounce? bounce)
        {
            // The match is case-sensitive, and any other subtype, including null, gives the
            // generic reason.
            return bounce?.BounceSubType switch
            {
                "NoEmail" => "la casilla no existe",
                "Suppressed" or "OnAccountSuppressionList" => "la casilla rebotó antes y Amazon la tiene suprimida",
                _ => "rebote permanente"
            };
        }

        private static string MotivoComplaint(SesComplaint? complaint)
        {
            if (complaint == null || string.IsNullOrWhiteSpace(complaint.ComplaintFeedbackType))
            {
                return "marcado como no deseado";
            }

            return complaint.ComplaintFeedbackType.Trim();
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Returns the first non-blank value of the first tag whose name matches without regard to
        /// case, trimmed. It returns "" when nothing matches, never null, which lets callers use
        /// Contains directly.
        /// </summary>
        private static string PrimerTag(Dictionary<string, List<string>>? tags, string nombre)
        {
            if (tags == null)
            {
                return "";
            }

            foreach (var par in tags)
            {
                if (string.Equals(par.Key, nombre, StringComparison.OrdinalIgnoreCase) && par.Value != null)
                {
                    var valor = par.Value.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                    if (!string.IsNullOrWhiteSpace(valor))
                    {
                        return valor.Trim();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// El reply-to suele venir como "Nombre" &lt;email&gt;, o con varias
        /// direcciones separadas por coma o punto y coma: se toma la primera.
        /// </summary>
        private static string ExtraerEmail(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            raw = raw.Trim();

            int inicio = raw.LastIndexOf('<');
            int fin = raw.LastIndexOf('>');

            if (inicio >= 0 && fin > inicio)
            {
                raw = raw.Substring(inicio + 1, fin - inicio - 1).Trim();
            }

            string? primero = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            return (primero ?? "").Trim();
        }

        private static string UnaLinea(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }

            return string.Join(" ", s.Replace('\r', ' ').Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Evita procesar dos veces el mismo evento y limpia lo viejo (más de un día).</summary>
        private static bool MarcarNuevo(string clave)
        {
            long ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Cleanup runs only once the table holds more than 4000 keys, and it then removes
            // entries older than 86400 seconds (one day). Entries less than a day old are always
            // kept, so the table can grow beyond 4000.
            if (EventosVistos.Count > 4000)
            {
                foreach (var par in EventosVistos)
                {
                    if (par.Value < ahora - 86400)
                    {
                        EventosVistos.TryRemove(par.Key, out _);
                    }
                }
            }

            // TryAdd is atomic, so when two concurrent deliveries carry the same key, only one of
            // them gets true.
            return EventosVistos.TryAdd(clave, ahora);
        }

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// This table is static and held in memory, shared by every instance of the service. It is
        /// empty after a restart, and it is not shared between processes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> EventosVistos = new();

        //  Sobre de SNS. El evento de SES va cadena adentro de Message.
        private sealed class SnsEnvelope
        {
            public string Type { get; set; } = "";
            public string MessageId { get; set; } = "";
            public string TopicArn { get; set; } = "";
            public string Message { get; set; } = "";
            public string SubscribeURL { get; set; } = "";
        }

        //  Solo los campos que hacen falta.
        private sealed class SesEvento
        {
            public string EventType { get; set; } = "";
            public string NotificationType { get; set; } = "";
            public SesMail? Mail { get; set; }
            public SesBounce? Bounce { get; set; }
            public SesComplaint? Complaint { get; set; }
        }

        private sealed class SesMail
        {
            public string MessageId { get; set; } = "";
            public SesCommonHeaders? CommonHeaders { get; set; }
            public List<SesHeader>? Headers { get; set; }
            public Dictionary<string, List<string>>? Tags { get; set; }
        }

        private sealed class SesCommonHeaders
        {
            public string Subject { get; set; } = "";
            public List<string>? ReplyTo { get; set; }
            public List<string>? To { get; set; }
        }

        private sealed class SesHeader
        {
            public string Name { get; set; } = "";
            public string Value { get; set; } = "";
        }

        private sealed class SesBounce
        {
            public string BounceType { get; set; } = "";
            public string BounceSubType { get; set; } = "";
            public List<SesRecipient>? BouncedRecipients { get; set; }
        }

        private sealed class SesComplaint
        {
            public string ComplaintFeedbackType { get; set; } = "";
            public List<SesRecipient>? ComplainedRecipients { get; set; }
        }

        private sealed class SesRecipient
        {
            public string EmailAddress { get; set; } = "";
            public string DiagnosticCode { get; set; } = "";
        }

        #endregion
    }
}
