/*
 * Holds one movement row of MovimientosCtaCteResponseDTO.Items. Every amount is a decimal, and the
 * class computes none of them itself.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteItemDTO
{
    public int Asient { get; set; }
    public decimal Cheque { get; set; }
    public string? Compro { get; set; }
    public string? Concepto { get; set; }
    public decimal Debe { get; set; }
    public int Dias { get; set; }
    public decimal Efecti { get; set; }
    /// <summary>
    /// FecAsi is nullable while Fecha is not, so a row may lack FecAsi, but Fecha always holds a
    /// value, which is DateTime.MinValue when unset.
    /// </summary>
    public DateTime? FecAsi { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Haber { get; set; }
    public decimal Monto { get; set; }
    public decimal Neto { get; set; }
    public string? Observ { get; set; }
    public decimal Otros { get; set; }
    public decimal Retenc { get; set; }
    public decimal Saldo { get; set; }
    public decimal Tartrf { get; set; }
    public decimal Tasa { get; set; }
    public short Tipcom { get; set; }
    public decimal Trf991 { get; set; }
}
