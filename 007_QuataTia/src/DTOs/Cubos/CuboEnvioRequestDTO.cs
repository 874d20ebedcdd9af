namespace QuataTia.DTOs.Cubos;

public class CuboEnvioRequestDTO
{
    public string Config { get; set; } = string.Empty;
    public int Diseno { get; set; }
}
