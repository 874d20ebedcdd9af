/*
 * Input to a price calculation: amounts, the Strbon and Struti strings, and three Fijar flags,
 * most of them repeated in the response type.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMCalculoPreciosRequestDTO
{
    public decimal Bonifi { get; set; }
    public decimal Cosrep { get; set; }
    /// <summary>
    /// Nothing in this type keeps the three Fijar flags exclusive, so more than one may arrive
    /// true.
    /// </summary>
    public bool FijarCosto { get; set; }
    public bool FijarLista { get; set; }
    public bool FijarTotal { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public decimal Poruti { get; set; }
    public decimal Prelis { get; set; }
    public string Strbon { get; set; } = string.Empty;
    public string Struti { get; set; } = string.Empty;
    public decimal Total { get; set; }
}
