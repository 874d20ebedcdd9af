/*
 * Holds a run's result: the Creados, Actualizados, Errores and FilasProcesadas counts, preview
 * columns and rows, and a Mensaje. Version is nullable, so it is null when no version is set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionEjecutarResponseDTO : ResponseModelDTO
{
    public int Actualizados { get; set; }
    public List<string> Columnas { get; set; } = new();
    public int Creados { get; set; }
    public int Errores { get; set; }
    public List<ImportacionPreviewFilaDTO> Filas { get; set; } = new();
    public int FilasProcesadas { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int? Version { get; set; }
}
