/*
 * One page of own checks extending ResponseModelDTO, with the amount total, a message and paging;
 * here TotalCount is an int, unlike the decimal used in the delivery pages.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosResponseDTO : ResponseModelDTO
{
    public List<ChequePropioItemDTO> Items { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public decimal MontoTotal { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public int TotalCount { get; set; }
    public int TotalPaginas { get; set; }
}
