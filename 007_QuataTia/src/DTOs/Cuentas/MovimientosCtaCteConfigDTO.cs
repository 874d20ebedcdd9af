namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteConfigDTO
{
    public string CentrosCosto { get; set; } = string.Empty;
    public string ComCobroP { get; set; } = string.Empty;
    public string ComCobroR { get; set; } = string.Empty;
    public string ComPagoP { get; set; } = string.Empty;
    public string ComPagoR { get; set; } = string.Empty;
    public bool ConNetos { get; set; }
    public string ContaPresuParam { get; set; } = string.Empty;
    public string CtaCte { get; set; } = string.Empty;
    public int DiasVence { get; set; }
    public bool EsDeud { get; set; }
    public bool InviertoSignoAcreedor { get; set; }
    public bool MonedaCuenta { get; set; }
    public string Monedas { get; set; } = string.Empty;
    public string NombreCuenta { get; set; } = string.Empty;
    public bool PuedeCambiarSucursal { get; set; }
    public bool PuedeContaPresu { get; set; }
    public bool PuedeVerDetalleComprobante { get; set; }
    public string SubTit { get; set; } = string.Empty;
    public string Sucursales { get; set; } = string.Empty;
    public string TipoCuenta { get; set; } = string.Empty;
}
