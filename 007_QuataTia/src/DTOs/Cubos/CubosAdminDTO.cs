namespace QuataTia.DTOs.Cubos;

public class CubosAdminDTO
{
    public List<object> Cubos { get; set; } = new();
    public bool ExitOk { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<CuboPlantillaDTO> Plantillas { get; set; } = new();
    public bool Success { get; set; }
}
