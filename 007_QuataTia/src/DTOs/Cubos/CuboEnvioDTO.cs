namespace QuataTia.DTOs.Cubos;

public class CuboEnvioDTO
{
    public string Config { get; set; } = string.Empty;
    public int Diseno { get; set; }
    public bool Estado { get; set; }
}
