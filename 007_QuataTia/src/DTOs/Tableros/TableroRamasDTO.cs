/*
 * Returns the menu branch list beside the base response fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

public class TableroRamasDTO : ResponseModelDTO
{
    public List<TableroRamaDTO> Ramas { get; set; } = new();
}
