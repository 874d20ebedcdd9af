using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class ActividadBuhoDTO : ResponseModelDTO
{
    public string Eventos { get; set; } = string.Empty;
    public string Siguiente { get; set; } = string.Empty;
}
