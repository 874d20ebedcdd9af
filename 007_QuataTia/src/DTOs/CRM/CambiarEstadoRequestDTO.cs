namespace QuataTia.DTOs.CRM;

using QuataTia.DTOs.DTOModels;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Cambiar el estado de un ticket, con el motivo.
/// </summary>
public class CambiarEstadoRequestDTO
{
    public int NuevoEstado { get; set; }
    /// <summary>
    /// Optional; null changes the state with no motive text.
    /// </summary>
    public string? Motivo { get; set; }
}
