/*
 * Extends ResponseModelDTO with an imported cube and YaExisteEn text, empty unless set.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboImportadoDTO : ResponseModelDTO
{
    public CuboConfigDTO Cubo { get; set; }
    public string YaExisteEn { get; set; } = string.Empty;
}
