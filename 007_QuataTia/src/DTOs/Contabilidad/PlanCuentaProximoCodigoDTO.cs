/*
 * Reports the next account code in raw and formatted form.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaProximoCodigoDTO : ResponseModelDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
}
