/*
 * Extends ResponseModelDTO with one page of VencimientoClienteDTO rows, echoing PageSize and
 * Pagina, and the total page and row counts; Renglones starts as an empty list.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class VencimientosResponseDTO : ResponseModelDTO
{
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<VencimientoClienteDTO> Renglones { get; set; } = new();
    public int TotalPaginas { get; set; }
    public int TotalRenglones { get; set; }
}
