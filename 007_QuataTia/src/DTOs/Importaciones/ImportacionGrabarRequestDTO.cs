/*
 * Holds the Cabecera, Campos and Detalles to save plus the CamposEliminados and DetallesEliminados
 * integer lists. Cabecera starts null.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionGrabarRequestDTO
{
    public ImportacionCabeceraDTO Cabecera { get; set; }
    public List<ImportacionCampoDTO> Campos { get; set; } = new();
    public List<int> CamposEliminados { get; set; } = new();
    public List<ImportacionDetalleDTO> Detalles { get; set; } = new();
    public List<int> DetallesEliminados { get; set; } = new();
}
