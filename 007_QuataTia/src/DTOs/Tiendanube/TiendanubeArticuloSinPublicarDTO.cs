/*
 * An item not yet published to the online store, with its code, description, price, stock, photo
 * count, attributes, variant groups and a list of problems.
 */
namespace QuataTia.DTOs.Tiendanube;

public class TiendanubeArticuloSinPublicarDTO
{
    public List<string> Atributos { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int Fotos { get; set; }
    /// <summary>
    /// Precio, Stock and ProductoTienda are nullable, so a missing value stays null here instead of
    /// zero or empty.
    /// </summary>
    public decimal? Precio { get; set; }
    public List<string> Problemas { get; set; } = new();
    public string? ProductoTienda { get; set; }
    public decimal? Stock { get; set; }
    public List<TiendanubeVarianteGrupoDTO> Variantes { get; set; } = new();
}
