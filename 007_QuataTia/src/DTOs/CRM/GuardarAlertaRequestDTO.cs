using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM;

/// <summary>
/// Alerta: lo que el cliente necesita resuelto, con fecha para que no se pierda.
/// Numero 0 = nueva.
/// </summary>
public class GuardarAlertaRequestDTO
{
    /// <summary>
    /// 0 creates a new alert. Any other value edits the alert with that number.
    /// </summary>
    public int Numero { get; set; }

    /// <summary>
    /// Required does not reject the default DateTime on a value type, so a missing date still
    /// passes.
    /// </summary>
    [Required(ErrorMessage = "La fecha y hora son requeridas")]
    public DateTime FechaHora { get; set; }

    [Required(ErrorMessage = "El asunto es requerido")]
    [StringLength(100, ErrorMessage = "El asunto no puede exceder 100 caracteres")]
    public string Asunto { get; set; } = string.Empty;

    [StringLength(500, ErrorMessage = "El detalle no puede exceder 500 caracteres")]
    public string? Motivo { get; set; }

    /// <summary>baja | media | alta</summary>
    public string Prioridad { get; set; } = "media";

    /// <summary>
    /// Ticket al que pertenece la alerta.
    /// </summary>
    public int TicketNumero { get; set; }

    /// <summary>
    /// Agente al que le suena la alerta.
    /// </summary>
    public int AgenteDestino { get; set; }
}
