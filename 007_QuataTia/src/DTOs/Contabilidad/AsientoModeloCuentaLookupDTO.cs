/*
 * Holds Cuenta, CuentaFormateada and Descri, all empty by default.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloCuentaLookupDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
}
