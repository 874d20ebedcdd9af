/*
 * Bundles the import header, fields and details. Cabecera has no initializer and starts null.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionConfigDTO
{
    public ImportacionCabeceraDTO Cabecera { get; set; }
    public List<ImportacionCampoDTO> Campos { get; set; } = new();
    public List<ImportacionDetalleDTO> Detalles { get; set; } = new();
}
