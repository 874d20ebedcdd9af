using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class MovimientosChequePropioResponseDTO : ResponseModelDTO
{
    public string Items { get; set; } = string.Empty;
}
