namespace QuataTia.DTOs.Articulos;

public class ArticuloABMListasDTO
{
    public string Listas { get; set; } = string.Empty;
    public string Nomtas { get; set; } = string.Empty;
    public string Precios { get; set; } = string.Empty;
}
