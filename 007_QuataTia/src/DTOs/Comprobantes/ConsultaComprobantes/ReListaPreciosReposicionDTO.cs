namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

/// <summary>
/// Precio de reposición de un artículo, por su código de barras principal.
/// </summary>
public class ReListaPreciosReposicionDTO
{
    public string Codbar { get; set; } = string.Empty;
    public decimal PrecioReposicion { get; set; }
}
