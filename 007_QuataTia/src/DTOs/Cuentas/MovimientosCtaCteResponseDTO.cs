/*
 * Wraps a movements result: the Items rows plus stored totals and balances, none of which is
 * derived from Items here.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteResponseDTO
{
    public decimal ChequesPropios { get; set; }
    public decimal ChequesTerceros { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool EsFormasPago { get; set; }
    public List<MovimientosCtaCteItemDTO> Items { get; set; } = new();
    public decimal SaldoAnterior { get; set; }
    public decimal SaldoFinal { get; set; }
    public decimal SaldoPeriodo { get; set; }
    /// <summary>
    /// Defaults to true, so a response reads as successful unless a caller sets it to false; Error
    /// starts empty.
    /// </summary>
    public bool Success { get; set; } = true;
    public decimal TotDebe { get; set; }
    public decimal TotHaber { get; set; }
    public decimal Total { get; set; }
    public decimal TotalCheques { get; set; }
}
