/*
 * Groups lookup lists, all empty at first: Archivos, plus Tablas and VarTipos, which share one
 * item type.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionesLookupsDTO
{
    public List<ImportacionArchivoDTO> Archivos { get; set; } = new();
    public List<ImportacionLookupItemDTO> Tablas { get; set; } = new();
    public List<ImportacionLookupItemDTO> VarTipos { get; set; } = new();
}
