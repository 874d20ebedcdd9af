/*
 * Extends ResponseModelDTO with a message and a nullable NumIntGenerado.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int? NumIntGenerado { get; set; }
}
