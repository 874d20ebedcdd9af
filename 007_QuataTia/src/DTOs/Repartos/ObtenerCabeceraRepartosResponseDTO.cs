/*
 * One page of delivery headers, extending ResponseModelDTO with page size, page number, total
 * count and total pages.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ObtenerCabeceraRepartosResponseDTO : ResponseModelDTO
{
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<CabeceraRepartoDTO> Repartos { get; set; } = new();
    public decimal TotalCount { get; set; }
    public int TotalPages { get; set; }
}
