namespace QuataTia.DTOs.CobrosPagos;

public class TalonarioOpcionDTO
{
    public string Boca { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
