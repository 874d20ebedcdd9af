using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasOrigenesTraspasoDTO : ResponseModelDTO
{
    public string Cheques { get; set; } = string.Empty;
    public string Cupones { get; set; } = string.Empty;
    public string Destinos { get; set; } = string.Empty;
    public string Efectivo { get; set; } = string.Empty;
}
