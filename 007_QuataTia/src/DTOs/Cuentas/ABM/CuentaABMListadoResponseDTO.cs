/*
 * Extends ResponseModelDTO with one page of accounts and the current and total page numbers;
 * TotalRegistros is a double while the page fields are ints.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMListadoResponseDTO : ResponseModelDTO
{
    public List<CuentaABMDetalleDTO> Items { get; set; } = new();
    public int PaginaActual { get; set; }
    public int TotalPaginas { get; set; }
    public double TotalRegistros { get; set; }
}
