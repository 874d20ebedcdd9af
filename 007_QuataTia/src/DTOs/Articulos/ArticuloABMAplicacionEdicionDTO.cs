/*
 * Editable application row for an article, with codes, descriptive texts, model numbers and flags,
 * and ids.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMAplicacionEdicionDTO
{
    public string Arttip { get; set; } = string.Empty;
    public string Catalogo { get; set; } = string.Empty;
    public string CodAtributo { get; set; } = string.Empty;
    public string CodigoArticulo { get; set; } = string.Empty;
    public string Datextra { get; set; } = string.Empty;
    public string Datvehi { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Eliminado is a flag on the row itself, so a row marked this way still travels in the same
    /// list.
    /// </summary>
    public bool Eliminado { get; set; }
    public int Id { get; set; }
    public int Modelo { get; set; }
    public bool ModeloActual { get; set; }
    public bool ModeloOrigen { get; set; }
    public int Numero { get; set; }
    /// <summary>
    /// Orden is short?, so an unset order reads null, not 0. Id and Numero are separate ints.
    /// </summary>
    public short? Orden { get; set; }
    public bool TieneArticuloAlternativo { get; set; }
    public string Tipnombre { get; set; } = string.Empty;
    public int Tipo { get; set; }
    public string Vehiculo { get; set; } = string.Empty;
}
