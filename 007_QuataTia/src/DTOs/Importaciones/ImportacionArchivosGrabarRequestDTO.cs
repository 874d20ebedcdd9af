/*
 * Bundles the edited file definitions with Eliminados, a list of integers.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionArchivosGrabarRequestDTO
{
    public List<ImportacionArchivoDTO> Archivos { get; set; } = new();
    public List<int> Eliminados { get; set; } = new();
}
