/*
 * Extends ResponseModelDTO with a list of CuentaDTO summaries that starts empty.
 */
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class ObtenerCuentasResponseDTO : ResponseModelDTO
{
    public List<CuentaDTO> Cuentas { get; set; } = new();
}
