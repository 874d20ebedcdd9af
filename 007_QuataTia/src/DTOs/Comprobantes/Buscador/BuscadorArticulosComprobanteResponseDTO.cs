/*
 * Returns one page of article results with TotalCount, Page, PageSize and the shared response
 * fields.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Productos;

namespace QuataTia.DTOs.Comprobantes.Buscador;

public sealed class BuscadorArticulosComprobanteResponseDTO : ResponseModelDTO
{
    public List<ProductoDTO> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
