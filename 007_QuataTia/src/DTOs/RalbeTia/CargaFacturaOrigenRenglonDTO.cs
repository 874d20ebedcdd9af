/*
 * Holds the values of one source row. Every amount field is a decimal, so base-10 values are
 * stored without binary rounding, and every text field starts as an empty string.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaOrigenRenglonDTO
{
    public decimal Cantid { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string Codbar { get; set; } = string.Empty;
    public string Codpro { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public decimal Descue { get; set; }
    public decimal Iva { get; set; }
    /// <summary>
    /// MonedaOc is an int here while the pending header's Moneda is a short, so copying a value
    /// from this property into that one needs an explicit cast.
    /// </summary>
    public int MonedaOc { get; set; }
    public int Numint { get; set; }
    public decimal PrecioOc { get; set; }
    public decimal Preuni { get; set; }
    public decimal Resta { get; set; }
    public decimal Saldo { get; set; }
}
