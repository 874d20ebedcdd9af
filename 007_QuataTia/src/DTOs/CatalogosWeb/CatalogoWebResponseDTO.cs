/*
 * Wraps a single CatalogoWebDTO in ResponseModelDTO; Item has no initializer and is null until
 * set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CatalogosWeb;

public class CatalogoWebResponseDTO : ResponseModelDTO
{
    public CatalogoWebDTO Item { get; set; }
}
