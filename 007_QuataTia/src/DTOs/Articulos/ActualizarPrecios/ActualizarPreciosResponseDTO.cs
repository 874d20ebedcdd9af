/*
 * Price listing response with Items, TotalCount, Totales and flags for the reading and writing
 * lists.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosResponseDTO : ResponseModelDTO
{
    /// <summary>
    /// Config has no initializer, so it is null until set, unlike Items and Totales.
    /// </summary>
    public ActualizarPreciosConfigDTO Config { get; set; }
    public List<ArticuloPrecioItemDTO> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public ActualizarPreciosTotalesDTO Totales { get; set; } = new();
    public bool UsaListaGrabacion { get; set; }
    public bool UsaListaLectura { get; set; }
}
