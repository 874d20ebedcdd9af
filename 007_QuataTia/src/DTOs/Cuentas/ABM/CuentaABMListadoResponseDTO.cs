using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMListadoResponseDTO : ResponseModelDTO
{
    public string Items { get; set; } = string.Empty;
    public int PaginaActual { get; set; }
    public int TotalPaginas { get; set; }
    public double TotalRegistros { get; set; }
}
