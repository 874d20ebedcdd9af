using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class AsientosModeloListadoResponseDTO : ResponseModelDTO
{
    public string Items { get; set; } = string.Empty;
    public int Pagina { get; set; }
    public int TotalPaginas { get; set; }
    public double TotalRegistros { get; set; }
}
