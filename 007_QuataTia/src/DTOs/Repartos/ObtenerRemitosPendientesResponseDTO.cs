/*
 * One page of pending delivery-note headers, extending ResponseModelDTO with paging data;
 * TotalCount is a decimal while TotalPages is an int.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ObtenerRemitosPendientesResponseDTO : ResponseModelDTO
{
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<CabeceraRemitoPendienteDTO> Remitos { get; set; } = new();
    public decimal TotalCount { get; set; }
    public int TotalPages { get; set; }
}
