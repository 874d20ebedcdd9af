using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// DTO para enviar un mensaje en el chat del CRM desde el agente al cliente.
    /// </summary>
    public class EnviarMensajeRequestDTO
    {
        /// <summary>
        /// Texto del mensaje a enviar
        /// </summary>
        [Required(ErrorMessage = "El texto del mensaje es requerido")]
        public string Texto { get; set; } = string.Empty;
        
        /// <summary>
        /// Si es true, es una nota interna (no se envía a Infobip/WhatsApp).
        /// </summary>
        public bool NotaInterna { get; set; }

        /// <summary>
        /// Id de mensaje en la plataforma al que este responde (si es una cita).
        /// </summary>
        public string? ReplyToPlatformMessageId { get; set; }
    }
    
    /// <summary>
    /// Response al enviar un mensaje
    /// </summary>
    public class EnviarMensajeResponseDTO
    {
        /// <summary>
        /// Success and Entregado are separate. A message can be saved (Success) and still not be
        /// delivered.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// False si el mensaje se guardó pero no se pudo enviar por WhatsApp (p.ej. fuera de la
        /// ventana de 24h sin template configurado). El front muestra un aviso en vez de éxito.
        /// </summary>
        public bool Entregado { get; set; } = true;
        /// <summary>
        /// Motivo por el que el mensaje no se entregó, para dar un aviso al operador.
        /// </summary>
        public string? MotivoNoEntregado { get; set; }
    }
}
