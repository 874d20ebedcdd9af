/*
 * One article row in the price list query, carrying stock figures, a discount, prices with and
 * without IVA, and the image count and size.
 */
namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosItemDTO
{
    public string CodArt { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string NomSub { get; set; } = string.Empty;
    public string NomMar { get; set; } = string.Empty;
    public decimal StkFis { get; set; }
    public decimal StkDis { get; set; }
    public decimal Descue { get; set; }
    public string StrDes { get; set; } = string.Empty;
    public decimal PrecioSinIva { get; set; }
    public decimal PrecioConIva { get; set; }
    /// <summary>
    /// Observ is nullable, so a row can send null where the other strings would be empty.
    /// </summary>
    public string? Observ { get; set; }
    public int NumImg { get; set; }
    public long NumImgSize { get; set; }
    public short Moneda { get; set; }
}
