/*
 * Full payload for saving an accounting comprobante: account, code, date, currency, totals,
 * discount and surcharge, cash shift and seller, plus lists of applications, cash, own and
 * third-party cheques, card coupons, transfers, ledger lines and discounts, all empty by default.
 * IdempotencyKey defaults to empty, so a caller that never sets it sends an empty key.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ComprobanteContableRequestDTO
{
    public List<AplicacionLineaDTO> Aplicaciones { get; set; } = new();
    public List<ChequePropioLineaDTO> ChequesPropios { get; set; } = new();
    public List<Cheque3roLineaDTO> ChequesTerceros { get; set; } = new();
    public string CodigoComprobante { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public List<CuentaContableLineaDTO> CuentasContables { get; set; } = new();
    public List<CuponTarjetaLineaDTO> CuponesTarjeta { get; set; } = new();
    /// <summary>
    /// Descuento is a single decimal held beside the Descuentos list, and this class does not tie
    /// the two together.
    /// </summary>
    public decimal Descuento { get; set; }
    public List<DescuentoLineaDTO> Descuentos { get; set; } = new();
    public List<EfectivoLineaDTO> Efectivo { get; set; } = new();
    public DateTime Fecha { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public int Moneda { get; set; }
    public decimal MontoTotal { get; set; }
    public string? Obsolmedorn { get; set; }
    public decimal Recargo { get; set; }
    /// <summary>
    /// Tasa is an int here, as in EfectivoLineaDTO, but a decimal in CuentaContableLineaDTO, so
    /// moving a rate from the decimal fields into this one needs an explicit cast that drops any
    /// fraction.
    /// </summary>
    public int Tasa { get; set; }
    public List<TransferenciaLineaDTO> Transferencias { get; set; } = new();
    public int TurnoCaja { get; set; }
    public short Vendedor { get; set; }
}
