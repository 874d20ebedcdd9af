/*
 * Returns the recalculated item. Item is null until set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class RecalcularPrecioResponseDTO : ResponseModelDTO
{
    public ArticuloPrecioItemDTO Item { get; set; }
}
