/*
 * Inputs for a calculation, holding the account, comprobante code, date and the applied total,
 * net, Iva, non-taxed and discount amounts; Aplicaciones is nullable with no initializer, unlike
 * the other lists in this namespace, so it can arrive as null rather than empty.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class RetencionCalculoRequestDTO
{
    public List<AplicacionLineaDTO>? Aplicaciones { get; set; }
    public string CodigoComprobante { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public decimal DescuentoNeto { get; set; }
    public DateTime Fecha { get; set; }
    public decimal IvaAplicado { get; set; }
    public decimal NetoAplicado { get; set; }
    public decimal NoGravadoAplicado { get; set; }
    public decimal TotalAplicado { get; set; }
}
