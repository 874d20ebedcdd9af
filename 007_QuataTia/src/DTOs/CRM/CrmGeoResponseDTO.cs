using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.CRM;

public class CrmGeoResponseDTO : ResponseModelDTO
{
    public string Puntos { get; set; } = string.Empty;
    public bool SinGeo { get; set; }
    public int Total { get; set; }
}
