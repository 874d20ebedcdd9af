/*
 * Save request: the account, a state string, a use-case code, and a plain password with a flag
 * saying whether it changed; Cuenta starts null.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMGrabarRequestDTO
{
    public CuentaABMDetalleDTO Cuenta { get; set; }
    public string Estado { get; set; } = string.Empty;
    public bool PasswdCambio { get; set; }
    public string PasswdPlano { get; set; } = string.Empty;
    public string UseCaseCodigo { get; set; } = string.Empty;
}
