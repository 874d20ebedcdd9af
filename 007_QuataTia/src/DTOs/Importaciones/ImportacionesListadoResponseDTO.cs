/*
 * Response model that adds a list of ImportacionItemDTO items and a Total count kept apart from
 * that list.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionesListadoResponseDTO : ResponseModelDTO
{
    public List<ImportacionItemDTO> Items { get; set; } = new();
    public int Total { get; set; }
}
