namespace QuataTia.DTOs.Articulos;

public class ArticulosABMFiltrosDTO
{
    public byte PageSize { get; set; }
    public byte Pagina { get; set; }
}
