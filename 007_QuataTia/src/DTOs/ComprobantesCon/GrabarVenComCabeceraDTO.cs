/*
 * Header data for saving a comprobante: account, dates, payment form, price list, currency and
 * rate, talonario, seller, TurnoCaja, discount and manual percepcion amounts.
 */
using QuataTia.DTOs.CobrosPagos;

namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComCabeceraDTO
{
    public decimal? Canti1 { get; set; }
    public int Cencos { get; set; }
    public int Cuenta { get; set; }
    public short Deposito { get; set; }
    /// <summary>
    /// Nullable, unlike Deposito, so it can be left unset.
    /// </summary>
    public short? DepositoAsiento { get; set; }
    public DateTime Feccan { get; set; }
    public DateTime Feccbu { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime Fecven { get; set; }
    public int Forpag { get; set; }
    public short Lispre { get; set; }
    public int Moneda { get; set; }
    public string NombreConsumidorFinal { get; set; } = string.Empty;
    public string NroComprobanteManual { get; set; } = string.Empty;
    public string Nrodes { get; set; } = string.Empty;
    public string Obsolmedorn { get; set; } = string.Empty;
    /// <summary>
    /// The three manual percepcion amounts default to zero.
    /// </summary>
    public decimal PercepcionGanManual { get; set; }
    public decimal PercepcionIibbManual { get; set; }
    public decimal PercepcionIvaManual { get; set; }
    /// <summary>
    /// Nullable but initialized to an empty list, so it is non-null unless a caller or deserializer
    /// sets it to null.
    /// </summary>
    public List<PercepcionCuentaDTO>? PercepcionesIibbPorCuenta { get; set; } = new();
    public decimal Pordes { get; set; }
    public string Strdes { get; set; } = string.Empty;
    public short Talonario { get; set; }
    public string TalonarioLetra { get; set; } = string.Empty;
    public decimal Tasa { get; set; }
    public string Texto1 { get; set; } = string.Empty;
    public int TurnoCaja { get; set; }
    public short Vendedor { get; set; }
}
