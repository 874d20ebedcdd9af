/*
 * Summary of a batch run. The Creados, YaExistian and Omitidos lists share one item type, beside
 * the counts TotalComprobantes, ProveedoresAnalizados, SinProveedor and Fallidos, and the Carpeta
 * and Empresa names.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaAltaProveedoresDTO
{
    public string Carpeta { get; set; } = string.Empty;
    /// <summary>
    /// ComprobantesProcesados is a string, unlike the int counts next to it.
    /// </summary>
    public string ComprobantesProcesados { get; set; } = string.Empty;
    public List<CargaFacturaAltaProveedorItemDTO> Creados { get; set; } = new();
    public string Empresa { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public int Fallidos { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    /// <summary>
    /// Ok and Success are two separate flags, with Error and Mensaje beside them; nothing here
    /// links them.
    /// </summary>
    public bool Ok { get; set; }
    public List<CargaFacturaAltaProveedorItemDTO> Omitidos { get; set; } = new();
    public int ProveedoresAnalizados { get; set; }
    public int SinProveedor { get; set; }
    public bool Success { get; set; }
    public int TotalComprobantes { get; set; }
    public List<CargaFacturaAltaProveedorItemDTO> YaExistian { get; set; } = new();
}
