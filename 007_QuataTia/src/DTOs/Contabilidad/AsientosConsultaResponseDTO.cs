/*
 * Returns a page of entry query results. Asientos holds untyped objects and Renglones holds typed
 * lines, alongside CantidadTotalItems, TotalPaginas, the Pagina and PageSize values, and a decimal
 * TotalAsientos.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientosConsultaResponseDTO : ResponseModelDTO
{
    public List<object> Asientos { get; set; } = new();
    public int CantidadTotalItems { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<AsientoRenglonConsultaDTO> Renglones { get; set; } = new();
    public decimal TotalAsientos { get; set; }
    public int TotalPaginas { get; set; }
}
