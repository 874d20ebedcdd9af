/*
 * Result of reading one voucher file: extracted fields, type flags, warnings and amounts, plus two
 * helpers. FormatearImporte builds display text from an amount using this instance's EsDolares,
 * EsEuros, EsExtranjera, Moneda, SinCotizacion and Cotizacion, so those must be filled before
 * calling it. NormalizarMoneda is static and depends only on its argument. It strips outer spaces,
 * case and accents so that "ñ" becomes "N", while spaces inside the value are kept.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaLecturaDTO
{
    public string AdvertenciaAritmetica { get; set; } = string.Empty;
    public List<string> Advertencias { get; set; } = new();
    /// <summary>
    /// AritmeticaOk and AdvertenciaAritmetica are independent fields; nothing here sets one from
    /// the other.
    /// </summary>
    public bool AritmeticaOk { get; set; }
    public int AsientoAsociado { get; set; }
    public int AsientoExistente { get; set; }
    public string Cae { get; set; } = string.Empty;
    public List<CargaFacturaCandidataAsociadoDTO> CandidatasAsociado { get; set; } = new();
    public string CbuEmisor { get; set; } = string.Empty;
    public string CodigoComprobante { get; set; } = string.Empty;
    public List<CargaFacturaAsociadoDTO> ComprobantesAsociados { get; set; } = new();
    public string CondicionCancelacion { get; set; } = string.Empty;
    public decimal Cotizacion { get; set; }
    public int CuentaProveedor { get; set; }
    public string CuitEmisor { get; set; } = string.Empty;
    public string CuitEmpresa { get; set; } = string.Empty;
    public string CuitReceptor { get; set; } = string.Empty;
    public string DomicilioEmisor { get; set; } = string.Empty;
    public bool EmitidoALaEmpresa { get; set; }
    public decimal EquivalenteUsd { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool EsComprobante { get; set; }
    /// <summary>
    /// EsDolares, EsEuros, EsExtranjera and EsPesos are separate flags. FormatearImporte checks
    /// EsDolares first, so it wins if more than one is set.
    /// </summary>
    public bool EsDolares { get; set; }
    public bool EsEuros { get; set; }
    public bool EsExtranjera { get; set; }
    public bool EsMonedaSoportada { get; set; }
    public bool EsPesos { get; set; }
    public bool EsRemito { get; set; }
    public decimal Exento { get; set; }
    /// <summary>
    /// FechaEmision is nullable, unlike the other date-like fields, so it stays null unless set.
    /// </summary>
    public DateTime? FechaEmision { get; set; }
    public bool FueraDeAlcance { get; set; }
    public bool GastoPlausible { get; set; }
    public string IngbruEmisor { get; set; } = string.Empty;
    public decimal Iva { get; set; }
    public string Letra { get; set; } = string.Empty;
    public string MailEmisor { get; set; } = string.Empty;
    /// <summary>
    /// FormatearImporte uses Moneda, trimmed, as the symbol only for a foreign amount that is
    /// neither dollars nor euros.
    /// </summary>
    public string Moneda { get; set; } = string.Empty;
    public short MonedaErp { get; set; }
    public string MotivoAlcance { get; set; } = string.Empty;
    public string MotivoComprobante { get; set; } = string.Empty;
    public string MotivoDestinatario { get; set; } = string.Empty;
    public string MovilEmisor { get; set; } = string.Empty;
    public decimal Neto { get; set; }
    public List<CargaFacturaAlicuotaDTO> NetoPorAlicuota { get; set; } = new();
    public decimal NoGravado { get; set; }
    public string NombreArchivo { get; set; } = string.Empty;
    public string NombreProveedor { get; set; } = string.Empty;
    public string NroComprobanteManual { get; set; } = string.Empty;
    public string NrocomNormalizado { get; set; } = string.Empty;
    public long Numero { get; set; }
    public string OrdenCompra { get; set; } = string.Empty;
    public string OrigenCotizacion { get; set; } = string.Empty;
    public string OrigenDatos { get; set; } = string.Empty;
    public List<CargaFacturaOrigenPendienteDTO> OrigenesConSaldo { get; set; } = new();
    public bool OrigenesConsultados { get; set; }
    public decimal PercepcionIibb { get; set; }
    public decimal PercepcionIva { get; set; }
    public bool ProveedorNuevo { get; set; }
    public bool PuedeContinuar { get; set; }
    public int PuntoVenta { get; set; }
    public bool QrPresente { get; set; }
    public string RazonEmisor { get; set; } = string.Empty;
    public string RazonSocialEmisor { get; set; } = string.Empty;
    public List<string> Remitos { get; set; } = new();
    public List<CargaFacturaRenglonDTO> Renglones { get; set; } = new();
    /// <summary>
    /// When true, SinCotizacion suppresses the peso equivalent in FormatearImporte even if
    /// Cotizacion is positive.
    /// </summary>
    public bool SinCotizacion { get; set; }
    /// <summary>
    /// Success starts as true, unlike every other flag here, so a new instance reports success
    /// until it is set to false.
    /// </summary>
    public bool Success { get; set; } = true;
    public string TelefonoEmisor { get; set; } = string.Empty;
    public string TextoExtraido { get; set; } = string.Empty;
    public short TipoAfip { get; set; }
    public decimal TipoCambioPapel { get; set; }
    public string TipoDetectado { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal TotalAsociado { get; set; }
    public decimal TotalExistente { get; set; }
    /// <summary>
    /// ValidacionOc has no initializer and is null until assigned.
    /// </summary>
    public CargaFacturaValidacionOcDTO ValidacionOc { get; set; }
    public string WwwEmisor { get; set; } = string.Empty;
    public bool YaCargado { get; set; }

    /// <summary>
    /// Un importe de este comprobante con el símbolo de su moneda, en formato es-AR. En una factura
    /// en moneda extranjera, con <paramref name="conVenta"/> se agrega su equivalente en pesos a la
    /// cotización (vendedor) leída, si la hay.
    /// </summary>
    public string FormatearImporte(decimal importe, bool conVenta = true)
    {
        // The culture is fixed to es-AR, so the output groups with dots and uses a comma for
        // decimals whatever the server's culture is.
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // Order of checks: EsDolares gives US$, otherwise EsEuros gives €, otherwise a foreign
        // amount with a non-blank Moneda uses Moneda trimmed, and otherwise $. A foreign amount
        // with a blank Moneda therefore falls back to $.
        var simbolo = EsDolares ? "US$" : EsEuros ? "€" : EsExtranjera && !string.IsNullOrWhiteSpace(Moneda) ? Moneda.Trim() : "$";
        // Example: with EsDolares set, an importe of 1234.5 gives "US$ 1.234,50".
        var texto = simbolo + " " + importe.ToString("N2", cultura);
        // The peso part is added only when conVenta is set, EsExtranjera is true, SinCotizacion is
        // false and Cotizacion is above zero. EsDolares without EsExtranjera adds nothing.
        if (conVenta && EsExtranjera && !SinCotizacion && Cotizacion > 0)
            texto += " (≈ $ " + decimal.Round(importe * Cotizacion, 2).ToString("N2", cultura)
                + " a " + Cotizacion.ToString("0.####", cultura) + ")";
        // Example with EsExtranjera and EsDolares set, Cotizacion 950 and importe 1234.5: the
        // product is 1172775, so the text becomes "US$ 1.234,50 (≈ $ 1.172.775,00 a 950)".
        // decimal.Round defaults to banker's rounding, so a product of 10.005 shows as 10,00. The
        // rate prints with up to four decimals, so 950.125 shows as 950,125.
        return texto;
    }

    /// <summary>
    /// Un código o nombre de moneda en mayúsculas, sin tildes ni espacios alrededor ("Dólar " da "DOLAR"), para compararlo con claves.
    /// </summary>
    public static string NormalizarMoneda(string? valor) =>
        new string((valor ?? string.Empty).Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
}
