namespace QuataTia.DTOs.Cubos;

public class CuboEliminadoDTO
{
    public int Accesos { get; set; }
    public string Disenos { get; set; } = string.Empty;
    public int Envios { get; set; }
    public bool Success { get; set; }
}
