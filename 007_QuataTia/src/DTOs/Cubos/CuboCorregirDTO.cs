using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

// El SQL corregido y sus avisos de nuevo.
public class CuboCorregirDTO : ResponseModelDTO
{
    public string Sql { get; set; } = string.Empty;
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
}
