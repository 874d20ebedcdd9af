namespace QuataTia.DTOs.Cubos;

public class CuboImportadoDTO
{
    public CuboConfigDTO Cubo { get; set; }
    public bool Success { get; set; }
    public string YaExisteEn { get; set; } = string.Empty;
}
