/*
 * Response model that carries a list of TableroSesionDTO items, empty by default.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impresion;

public class TablerosSesionResponseDTO : ResponseModelDTO
{
    public List<TableroSesionDTO> Items { get; set; } = new();
}
