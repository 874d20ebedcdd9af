/*
 * Options for FenriTec outbound mail, stored as plain properties with a display name and a
 * description for each. Defaults are empty strings, false and zero, except the SMTP port. An
 * absent section therefore leaves mail off, the SMTP credentials unset and every cap at zero,
 * which the descriptions define as no limit.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// FenriTec (Brimetro Mail): envío de mails de los clientes por Amazon SES, directo por SMTP o a
    /// través del relay, con sus topes, la lista de supresión y los avisos de rebote y spam.
    /// </summary>
    public class FenriTecConfig
    {
        /// <summary>
        /// Defaults to false, so mail stays off on any server whose configuration omits this flag.
        /// </summary>
        [DisplayAttribute(Name = "Habilitado")]
        [Description("Prende el envío de mails de FenriTec en este servidor. Apagado, todo envío responde que no está habilitado.")]
        public bool Enabled { get; set; }

        /// <summary>
        /// With User, Password and Host set, mail goes straight to SES; otherwise through RelayUrl.
        /// </summary>
        [DisplayAttribute(Name = "Servidor SMTP")]
        [Description("Servidor SMTP de Amazon SES. Con usuario, contraseña y servidor se manda directo; si falta alguno, por el relay.")]
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// The default of 587 applies only while configuration sets no other port.
        /// </summary>
        [DisplayAttribute(Name = "Puerto SMTP")]
        [Description("Puerto SMTP de SES (con SSL).")]
        public int Port { get; set; } = 587;

        [DisplayAttribute(Name = "Usuario SMTP")]
        [Description("Usuario SMTP de SES.")]
        public string User { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Contraseña SMTP")]
        [Description("Contraseña SMTP de SES.")]
        public string Password { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Dirección del relay")]
        [Description("Dirección del relay que manda por SES cuando este servidor no tiene las credenciales SMTP. La consulta de supresión va al mismo relay, cambiando el último tramo por «supresion».")]
        public string RelayUrl { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Clave del relay")]
        [Description("Clave que va en cada pedido al relay y con la que el relay valida los que le llegan.")]
        public string ApiKey { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Remitente")]
        [Description("Dirección desde la que salen los mails.")]
        public string FromAddress { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Nombre del remitente")]
        [Description("Nombre que se muestra cuando el pedido no trae el suyo.")]
        public string FromNameDefault { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Configuration set de SES")]
        [Description("Configuration set de SES con que se etiquetan los envíos para recibir sus eventos. Vacío: sin etiquetas.")]
        public string ConfigurationSet { get; set; } = string.Empty;

        /// <summary>
        /// The three caps all start at zero. A server must set them explicitly to limit sending per
        /// CUIT, per destination or per second.
        /// </summary>
        [DisplayAttribute(Name = "Envíos por CUIT por hora")]
        [Description("Tope de envíos por hora de cada CUIT (o Reply-To si no viene). 0: sin tope.")]
        public int MaxPerCuitPerHour { get; set; }

        [DisplayAttribute(Name = "Avisos por destinatario por hora")]
        [Description("Tope de avisos por hora a un mismo destinatario. 0: sin tope.")]
        public int MaxAvisosPerDestPerHour { get; set; }

        [DisplayAttribute(Name = "Envíos por segundo")]
        [Description("Ritmo máximo de envíos por segundo hacia SES. 0: sin ritmo.")]
        public int MaxPorSegundo { get; set; }

        [DisplayAttribute(Name = "Espera máxima")]
        [Description("Segundos que un envío puede esperar su turno del ritmo antes de rechazarse (mínimo 1).")]
        public int EsperaMaximaSegundos { get; set; }

        /// <summary>
        /// Avisos go out only when this flag is true and AvisoReplyTo is not empty; either alone is
        /// not enough.
        /// </summary>
        [DisplayAttribute(Name = "Avisos habilitados")]
        [Description("Manda un aviso al Reply-To del envío cuando SES informa un rebote o una queja de spam.")]
        public bool AvisosEnabled { get; set; }

        [DisplayAttribute(Name = "Reply-To de los avisos")]
        [Description("Dirección a la que se responde un aviso de rebote o spam. Vacía: no se mandan avisos.")]
        public string AvisoReplyTo { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, which under its description means events from any topic are accepted.
        /// </summary>
        [DisplayAttribute(Name = "Topic de SNS")]
        [Description("ARN del topic de SNS que manda los eventos de SES. Con valor, se descartan los eventos de otro topic.")]
        public string SnsTopicArn { get; set; } = string.Empty;

        [DisplayAttribute(Name = "Días del rebote en la supresión")]
        [Description("Días que un rebote queda en la lista de supresión. 0: no vence. El spam no vence nunca.")]
        public int SupresionDiasRebote { get; set; }
    }
}
