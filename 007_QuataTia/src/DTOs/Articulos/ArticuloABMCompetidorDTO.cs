namespace QuataTia.DTOs.Articulos;

/// <summary>Un competidor del artículo con su precio relevado.</summary>
public class ArticuloABMCompetidorDTO
{
    public string Competidor { get; set; } = string.Empty;
    public decimal Precio { get; set; }
    public DateTime? Fecha { get; set; }
}
