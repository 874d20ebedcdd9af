/*
 * Combines a week, the chosen Sucursal, the enabled branches, faena rows, stock items and delivery
 * summaries, plus the Editable and PuedeElegirSucursal flags. Semana and Sucursal have no
 * initializer, so unlike the lists they are null until filled.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Planificacion;

public class MiPedidoResponseDTO : ResponseModelDTO
{
    public bool Editable { get; set; }
    public List<MiPedidoEntregaResumenDTO> Entregas { get; set; } = new();
    public List<MiPedidoFaenaDTO> Faenas { get; set; } = new();
    public bool PuedeElegirSucursal { get; set; }
    public FaenaSemanaDTO Semana { get; set; }
    public List<MiPedidoStockItemDTO> Stock { get; set; } = new();
    public FaenaSucursalDTO Sucursal { get; set; }
    public List<FaenaSucursalDTO> SucursalesHabilitadas { get; set; } = new();
}
