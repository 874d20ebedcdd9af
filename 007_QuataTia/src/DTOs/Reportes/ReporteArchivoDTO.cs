using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Reportes;

/// <summary>
/// Respuesta de exportación: archivo listo para descargar.
/// </summary>
public class ReporteArchivoDTO : ResponseModelDTO
{
    public string ArchivoId { get; set; }

    public string NombreArchivo { get; set; } = "reporte.pdf";

    /// <summary>
    /// Defaults describe a PDF; set both name and content type together when exporting another
    /// format so the download stays consistent.
    /// </summary>
    public string ContentType { get; set; } = "application/pdf";

    public int Filas { get; set; }

    public int Paginas { get; set; }

    public string Mensaje { get; set; }
}
