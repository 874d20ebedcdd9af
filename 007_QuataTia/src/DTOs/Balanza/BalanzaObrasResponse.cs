using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class BalanzaObrasResponse : ResponseModelDTO
{
    public bool TieneObras { get; set; }
    public string Vigentes { get; set; } = string.Empty;
}
