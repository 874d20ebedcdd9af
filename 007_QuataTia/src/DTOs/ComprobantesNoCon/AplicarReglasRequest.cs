/*
 * Sends ReglaLineaDTO lines with a voucher code and NroCuenta. Deposito is nullable, so null stays
 * distinct from zero.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class AplicarReglasRequest
{
    public string CodigoComprobante { get; set; } = string.Empty;
    public short? Deposito { get; set; }
    public List<ReglaLineaDTO> Lineas { get; set; } = new();
    public int NroCuenta { get; set; }
}
