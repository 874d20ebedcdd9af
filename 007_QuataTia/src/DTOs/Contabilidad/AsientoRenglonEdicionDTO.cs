/*
 * Describes an entry line loaded for editing. It keeps both the raw Cuenta and a CuentaFormateada
 * display string, and every string starts empty rather than null, including Observ.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoRenglonEdicionDTO
{
    public short Cencos { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public string Descri { get; set; } = string.Empty;
    public decimal Haber { get; set; }
    public string Observ { get; set; } = string.Empty;
    public short Renglon { get; set; }
}
