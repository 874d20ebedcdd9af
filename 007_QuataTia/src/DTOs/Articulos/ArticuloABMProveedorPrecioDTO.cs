namespace QuataTia.DTOs.Articulos;

/// <summary>Supplier discount row read from CONDICIONES (CODCTA, HABERENPORCENTA).</summary>
public class ArticuloABMProveedorPrecioDTO
{
    public string? CODCTA { get; set; }
    public decimal HABERENPORCENTA { get; set; }
}
