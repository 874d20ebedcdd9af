/*
 * Carries the whole result of one pass in a single object. Every list starts empty and Success
 * starts true, so a result counts as a success unless code sets it to false. Draft, DraftRemito
 * and Lectura have no initializer and stay null until assigned.
 */
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaPreviewDTO
{
    public List<string> Advertencias { get; set; } = new();
    public int AsientoGrabado { get; set; }
    public List<CargaFacturaConciliacionDTO> Conciliacion { get; set; } = new();
    public int DiferenciaConElPapel { get; set; }
    public VenComDraftSnapshot Draft { get; set; }
    public NoConDraftSnapshot DraftRemito { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool Grabada { get; set; }
    public List<CargaFacturaImputacionDTO> Imputaciones { get; set; } = new();
    public CargaFacturaLecturaDTO Lectura { get; set; }
    public string NrocomGrabado { get; set; } = string.Empty;
    public List<CargaFacturaOmitidaDTO> Omitidas { get; set; } = new();
    /// <summary>
    /// Otras nests more instances of this same type, and the type itself puts no limit on the
    /// depth, so code that walks it recursively must stop on its own.
    /// </summary>
    public List<CargaFacturaPreviewDTO> Otras { get; set; } = new();
    public List<string> PendientesSinFacturar { get; set; } = new();
    public bool Success { get; set; } = true;
    public decimal TotalGrabado { get; set; }
    public int VersionHoja { get; set; }
}
