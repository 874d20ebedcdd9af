namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteTalonarioVinculoDTO
{
    public short Boca { get; set; }
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public string Letra { get; set; } = string.Empty;
    public string Libre { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
    public int Ultimit { get; set; }
}
