/*
 * Reply listing CrmGeoPuntoDTO points with the SinGeo and Total counts.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class CrmGeoResponseDTO : ResponseModelDTO
{
    public List<CrmGeoPuntoDTO> Puntos { get; set; } = new();
    public int SinGeo { get; set; }
    public int Total { get; set; }
}
