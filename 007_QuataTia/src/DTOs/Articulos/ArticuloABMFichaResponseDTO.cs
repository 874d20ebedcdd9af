/*
 * Reply wrapping one article card; Ficha has no initializer, so it starts null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ArticuloABMFichaResponseDTO : ResponseModelDTO
{
    public ArticuloABMFichaDTO Ficha { get; set; }
}
