/*
 * Sources available for a transfer, extending ResponseModelDTO with cash, check, coupon and
 * destination lines, all as CajasTraspasoLineaDTO and empty by default.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasOrigenesTraspasoDTO : ResponseModelDTO
{
    public List<CajasTraspasoLineaDTO> Cheques { get; set; } = new();
    public List<CajasTraspasoLineaDTO> Cupones { get; set; } = new();
    public List<CajasTraspasoLineaDTO> Destinos { get; set; } = new();
    public List<CajasTraspasoLineaDTO> Efectivo { get; set; } = new();
}
