/*
 * Settings for the account-movements screen: the account number, name and type, debtor and
 * sign-inversion flags, default due days, the account's currency, lookup lists for cost centres,
 * currencies and branches, permission flags, and four voucher codes for collections and payments.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteConfigDTO
{
    public List<MovimientosCtaCteLookupDTO> CentrosCosto { get; set; } = new();
    /// <summary>
    /// ComCobroP, ComCobroR, ComPagoP and ComPagoR hold four separate voucher codes as strings,
    /// each starting empty.
    /// </summary>
    public string ComCobroP { get; set; } = string.Empty;
    public string ComCobroR { get; set; } = string.Empty;
    public string ComPagoP { get; set; } = string.Empty;
    public string ComPagoR { get; set; } = string.Empty;
    public bool ConNetos { get; set; }
    public bool ContaPresuParam { get; set; }
    public int CtaCte { get; set; }
    public int DiasVence { get; set; }
    public bool EsDeud { get; set; }
    public bool InviertoSignoAcreedor { get; set; }
    /// <summary>
    /// MonedaCuenta is nullable, so the account may carry no currency.
    /// </summary>
    public short? MonedaCuenta { get; set; }
    public List<MovimientosCtaCteLookupDTO> Monedas { get; set; } = new();
    public string NombreCuenta { get; set; } = string.Empty;
    public bool PuedeCambiarSucursal { get; set; }
    public bool PuedeContaPresu { get; set; }
    public bool PuedeVerDetalleComprobante { get; set; }
    public string SubTit { get; set; } = string.Empty;
    public List<MovimientosCtaCteLookupDTO> Sucursales { get; set; } = new();
    /// <summary>
    /// TipoCuenta is a short, like TIPO in the account detail types.
    /// </summary>
    public short TipoCuenta { get; set; }
}
