/*
 * Result of opening a register, extending ResponseModelDTO with the new turn number, a registers
 * string and two message fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasAbrirResponseDTO : ResponseModelDTO
{
    public string Cajas { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int NroTurno { get; set; }
}
