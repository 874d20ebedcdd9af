namespace QuataTia.DTOs.Playground;

public class PlaygroundAccesoClienteDTO
{
    public string Alias { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int Usuario { get; set; }
    public DateTime Vence { get; set; }
}
