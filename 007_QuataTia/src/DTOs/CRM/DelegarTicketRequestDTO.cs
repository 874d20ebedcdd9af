using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM;

/// <summary>
/// DTO para delegar un ticket a otro agente (transferir ownership)
/// </summary>
public class DelegarTicketRequestDTO
{
    /// <summary>
    /// Número del agente destino (nuevo dueño del ticket)
    /// </summary>
    [Required(ErrorMessage = "El agente destino es requerido")]
    public int AgenteDestino { get; set; }

    /// <summary>
    /// Nota/comentario sobre la delegación (opcional)
    /// </summary>
    [StringLength(1024, ErrorMessage = "La nota no puede exceder 1024 caracteres")]
    public string? Nota { get; set; }
}
