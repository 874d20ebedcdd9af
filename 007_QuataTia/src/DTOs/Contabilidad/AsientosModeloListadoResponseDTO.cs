/*
 * Holds one page of model entries. TotalRegistros is a double, while Pagina and TotalPaginas are
 * ints.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientosModeloListadoResponseDTO : ResponseModelDTO
{
    public List<AsientoModeloItemDTO> Items { get; set; } = new();
    public int Pagina { get; set; }
    public int TotalPaginas { get; set; }
    public double TotalRegistros { get; set; }
}
