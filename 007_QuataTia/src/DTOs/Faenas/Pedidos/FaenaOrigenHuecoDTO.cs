namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenHuecoDTO
{
    public int Cuenta { get; set; }
    public int DiaEntrega { get; set; }
    public int DiaFaena { get; set; }
    public int DiaFaenaSugerido { get; set; }
    public string Forma { get; set; } = string.Empty;
    public string NombreBoca { get; set; } = string.Empty;
    public string NombreForma { get; set; } = string.Empty;
}
