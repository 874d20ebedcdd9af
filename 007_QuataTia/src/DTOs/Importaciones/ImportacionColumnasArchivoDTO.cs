/*
 * Carries file columns as Codigo and Nombre lookup items.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionColumnasArchivoDTO : ResponseModelDTO
{
    public List<ImportacionLookupItemDTO> Columnas { get; set; } = new();
}
