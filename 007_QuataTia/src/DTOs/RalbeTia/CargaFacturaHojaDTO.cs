/*
 * Whole editable sheet for one voucher. It holds the Cabecera fields, Renglones, Importes, Cuenta,
 * an optional AltaCuenta, Letra, Comprobante with its description, and the Grabada, SoloLectura
 * and Motivo state, under a Clave and Version.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaDTO
{
    public string AgregarRenglon { get; set; } = string.Empty;
    public CargaFacturaHojaAltaCuentaDTO? AltaCuenta { get; set; }
    public List<CargaFacturaHojaCampoDTO> Cabecera { get; set; } = new();
    public string Clave { get; set; } = string.Empty;
    public string Comprobante { get; set; } = string.Empty;
    public string ComprobanteDescripcion { get; set; } = string.Empty;
    /// <summary>
    /// Cuenta and Importes have no initializers and are null until assigned.
    /// </summary>
    public CargaFacturaHojaCuentaDTO Cuenta { get; set; }
    public bool Grabada { get; set; }
    public CargaFacturaHojaImportesDTO Importes { get; set; }
    public string Letra { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public List<CargaFacturaHojaRenglonDTO> Renglones { get; set; } = new();
    /// <summary>
    /// SoloLectura and AgregarRenglon are strings that default to empty, not booleans.
    /// </summary>
    public string SoloLectura { get; set; } = string.Empty;
    public int Version { get; set; }
}
