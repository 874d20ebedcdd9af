/*
 * A page of listing items with its page number, page size, page count and total record count.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesListadoDTO
{
    public List<ConsultaComprobantesItemDTO> Items { get; set; } = new();
    public int Pagina { get; set; }
    public int TamanoPagina { get; set; }
    public int TotalPaginas { get; set; }
    public int TotalRegistros { get; set; }
}
