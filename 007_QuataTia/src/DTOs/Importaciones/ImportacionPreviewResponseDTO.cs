/*
 * Holds the preview counts FilasLeidas, Actualizables, Inexistentes and ConError, plus Columnas,
 * preview Filas, Advertencias and a Mensaje. Every list starts empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionPreviewResponseDTO : ResponseModelDTO
{
    public int Actualizables { get; set; }
    public List<string> Advertencias { get; set; } = new();
    public List<string> Columnas { get; set; } = new();
    public int ConError { get; set; }
    public List<ImportacionPreviewFilaDTO> Filas { get; set; } = new();
    public int FilasLeidas { get; set; }
    public int Inexistentes { get; set; }
    public string Mensaje { get; set; } = string.Empty;
}
