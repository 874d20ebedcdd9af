/*
 * Transfer result that adds the created entry numbers to ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasTraspasoResponseDTO : ResponseModelDTO
{
    public List<int> Asientos { get; set; } = new();
}
