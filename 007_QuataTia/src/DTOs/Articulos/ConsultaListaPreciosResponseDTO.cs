using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosResponseDTO : ResponseModelDTO
{
    public List<object> Items { get; set; } = new();
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public decimal TotalCount { get; set; }
}
