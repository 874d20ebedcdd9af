/*
 * Filters and paging for store announcements, with an optional search text and an optional
 * category.
 */
namespace QuataTia.DTOs.TiendaAnuncios;

public class TiendaAnunciosFiltrosDTO
{
    public string? Busqueda { get; set; }
    public short? Categoria { get; set; }
    public int Pagina { get; set; }
    public int RegistrosPorPagina { get; set; }
}
