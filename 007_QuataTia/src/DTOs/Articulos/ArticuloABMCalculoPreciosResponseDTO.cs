/*
 * Result of a price calculation; it repeats the request's amounts and strings and adds CostoReal
 * and three Valor amounts, but returns none of the Fijar flags.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMCalculoPreciosResponseDTO
{
    public decimal Bonifi { get; set; }
    public decimal Cosrep { get; set; }
    public decimal CostoReal { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public decimal Poruti { get; set; }
    public decimal Prelis { get; set; }
    public string Strbon { get; set; } = string.Empty;
    public string Struti { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal ValorBonificacion { get; set; }
    public decimal ValorImpuestoInterno { get; set; }
    public decimal ValorIva { get; set; }
}
