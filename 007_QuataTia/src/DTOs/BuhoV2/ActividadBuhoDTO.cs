using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class ActividadBuhoDTO : ResponseModelDTO
{
    public List<ActividadItemBuhoDTO> Eventos { get; set; } = new();
    /// <summary>El cursor de la página siguiente; null cuando no hay más.</summary>
    public string? Siguiente { get; set; }
}
