namespace QuataTia.DTOs.Articulos;

public class ImagenMejoraDTO
{
    public int AltoAntes { get; set; }
    public int AltoDespues { get; set; }
    public int AnchoAntes { get; set; }
    public int AnchoDespues { get; set; }
    public bool Aplicada { get; set; }
    public string BytesAntes { get; set; } = string.Empty;
    public string BytesDespues { get; set; } = string.Empty;
    public string VistaPrevia { get; set; } = string.Empty;
}
