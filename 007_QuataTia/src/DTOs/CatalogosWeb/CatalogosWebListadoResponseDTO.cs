/*
 * Wraps a list of CatalogoWebDTO in ResponseModelDTO; the list is empty by default, not null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CatalogosWeb;

public class CatalogosWebListadoResponseDTO : ResponseModelDTO
{
    public List<CatalogoWebDTO> Items { get; set; } = new();
}
