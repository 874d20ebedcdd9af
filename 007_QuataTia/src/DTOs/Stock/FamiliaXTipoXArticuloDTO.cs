/*
 * Holds one flat row with mostly text fields, three decimal amounts and an integer. String
 * properties start empty and numeric ones at zero, so a newly created row never has a null member.
 */
namespace QuataTia.DTOs.Stock;

public class FamiliaXTipoXArticuloDTO
{
    public string TIPO { get; set; } = string.Empty;
    public string ORDEN { get; set; } = string.Empty;
    public string TIPPRO { get; set; } = string.Empty;
    public string MARCA { get; set; } = string.Empty;
    public string DESCRIMANUAL { get; set; } = string.Empty;
    public string STKDIS { get; set; } = string.Empty;
    /// <summary>
    /// PRELIS, PRECIO and DESCUE are decimals, unlike the text fields around them, so they read as
    /// zero when unset rather than empty.
    /// </summary>
    public decimal PRELIS { get; set; }
    public decimal PRECIO { get; set; }
    public decimal DESCUE { get; set; }
    public string ORIGEN { get; set; } = string.Empty;
    public string DESTINO { get; set; } = string.Empty;
    public string DESCRI { get; set; } = string.Empty;
    public int IMGART { get; set; }
    public string RELACION_GENERADA { get; set; } = string.Empty;
    public string NOMSUB { get; set; } = string.Empty;
}
