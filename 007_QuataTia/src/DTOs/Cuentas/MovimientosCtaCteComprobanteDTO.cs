/*
 * Result of a voucher lookup: a code, an error text and Success, which is false unless set.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteComprobanteDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public bool Success { get; set; }
}
