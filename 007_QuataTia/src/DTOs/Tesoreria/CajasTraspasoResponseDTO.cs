using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasTraspasoResponseDTO : ResponseModelDTO
{
    public List<object> Asientos { get; set; } = new();
}
