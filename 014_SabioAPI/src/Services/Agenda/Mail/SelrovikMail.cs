using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Mail
{
    /// <summary>
    /// Un archivo adjunto de un correo que mandó Selrovik: su nombre, su tipo, su tamaño y su contenido en base64.
    /// </summary>
    public sealed class SelrovikMailArchivo
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string? Tipo { get; set; }
        /// <summary>
        /// Size in bytes of the file itself, kept apart from the length of the Base64 text.
        /// </summary>
        public long Bytes { get; set; }
        public string Base64 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Una fila de la bitácora de los correos que mandó Selrovik.
    /// </summary>
    public sealed class SelrovikMailRegistro
    {
        /// <summary>
        /// Mailbox address and mode sit apart from the log fields below.
        /// </summary>
        public string? DireccionBuzon { get; set; }
        public MailModo Modo { get; set; }

        public string Id { get; set; } = string.Empty;
        public string Buzon { get; set; } = string.Empty;
        /// <summary>
        /// Stays null until the mail provider has assigned an id to the sent message.
        /// </summary>
        public string? MensajeId { get; set; }
        /// <summary>
        /// Set only when the mail answers an earlier message.
        /// </summary>
        public string? RespondeA { get; set; }
        public List<MailDireccionDTO> Para { get; set; } = [];
        public List<MailDireccionDTO> Cc { get; set; } = [];
        public string Asunto { get; set; } = string.Empty;
        public string Html { get; set; } = string.Empty;
        public SelrovikMailEstado Estado { get; set; }
        /// <summary>
        /// Null while the mail has no recorded send time.
        /// </summary>
        public DateTime? Cuando { get; set; }
        public string? Detalle { get; set; }
        public List<SelrovikMailArchivo> Archivos { get; set; } = [];
        public string? BorradorId { get; set; }

    }
}
