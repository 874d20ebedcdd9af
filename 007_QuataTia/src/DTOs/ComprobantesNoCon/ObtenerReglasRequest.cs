/*
 * Carries a voucher code, Deposito and NroCuenta. EstadosPermitidos is one string rather than a
 * list, and Deposito is not nullable here.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class ObtenerReglasRequest
{
    public string CodigoComprobante { get; set; } = string.Empty;
    public short Deposito { get; set; }
    public string EstadosPermitidos { get; set; } = string.Empty;
    public int NroCuenta { get; set; }
}
