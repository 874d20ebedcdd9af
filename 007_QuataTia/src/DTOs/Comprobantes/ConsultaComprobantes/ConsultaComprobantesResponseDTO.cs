/*
 * The query result on top of ResponseModelDTO: one page of items, the paging numbers and the
 * totals. Items and Totales start non-null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesResponseDTO : ResponseModelDTO
{
    public List<ConsultaComprobantesItemDTO> Items { get; set; } = new();
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public int TotalCount { get; set; }
    public int TotalPaginas { get; set; }
    public ConsultaComprobantesTotalesDTO Totales { get; set; } = new();
}
