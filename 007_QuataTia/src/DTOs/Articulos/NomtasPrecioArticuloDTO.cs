namespace QuataTia.DTOs.Articulos;

/// <summary>El precio vigente de un artículo en una lista (número, nombre y vigencia).</summary>
public class NomtasPrecioArticuloDTO
{
    public short Lista { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Precio { get; set; }
    public DateTime Fecvig { get; set; }
}
