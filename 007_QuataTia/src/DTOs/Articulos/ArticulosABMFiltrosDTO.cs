/*
 * Paging input with a page number and a page size, both 0 when not set.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticulosABMFiltrosDTO
{
    public int PageSize { get; set; }
    public int Pagina { get; set; }
}
