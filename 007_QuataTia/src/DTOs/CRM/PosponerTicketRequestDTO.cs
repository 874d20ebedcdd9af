using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Posponer un ticket hasta la fecha y hora indicadas.
    /// </summary>
    public class PosponerTicketRequestDTO
    {
        /// <summary>
        /// Required does not reject the default DateTime, so the date needs checking against a real
        /// value.
        /// </summary>
        [Required(ErrorMessage = "La fecha y hora del recordatorio son requeridas")]
        public DateTime FechaHora { get; set; }

        [StringLength(500, ErrorMessage = "El motivo no puede exceder 500 caracteres")]
        public string? Motivo { get; set; }
    }
}
