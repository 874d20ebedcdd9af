namespace QuataTia.DTOs.Articulos;

public class FiltrosArticulosConfigDTO
{
    public string Marcas { get; set; } = string.Empty;
    public string Modelos { get; set; } = string.Empty;
    public string Rubros { get; set; } = string.Empty;
    public string SubRubros { get; set; } = string.Empty;
    public string TiposProducto { get; set; } = string.Empty;
}
