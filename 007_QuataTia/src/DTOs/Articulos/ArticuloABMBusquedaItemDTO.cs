/*
 * Flat row for one article in a search result; every string starts empty rather than null.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMBusquedaItemDTO
{
    public decimal Cantbult { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public decimal Cosrep { get; set; }
    public string Desc { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public short Esbulto { get; set; }
    public bool Escomp { get; set; }
    public decimal Iva { get; set; }
    public string Lugar { get; set; } = string.Empty;
    /// <summary>
    /// Marca, Modelo and Subrub are nullable and can arrive absent, while Rubro and Tippro read 0
    /// when unset.
    /// </summary>
    public int? Marca { get; set; }
    public int? Modelo { get; set; }
    public decimal Prelis { get; set; }
    public int Rubro { get; set; }
    public short? Subrub { get; set; }
    public short Tippro { get; set; }
}
