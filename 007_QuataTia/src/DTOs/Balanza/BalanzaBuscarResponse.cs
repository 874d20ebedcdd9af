using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Balanza;

public class BalanzaBuscarResponse : ResponseModelDTO
{
    public string Items { get; set; } = string.Empty;
}
