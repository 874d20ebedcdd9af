/*
 * Price view of one article, nested as ArticuloABMDetalleDTO.Precios. It mixes decimal amounts,
 * string-valued upper-case columns and supplier discount rows.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMPreciosDTO
{
    public decimal BONIFICABLE { get; set; }
    public decimal CANTIDAD { get; set; }
    public decimal CODIVA { get; set; }
    public string COD_PRECIARIO { get; set; } = string.Empty;
    public string CON_PAQ { get; set; } = string.Empty;
    public string CON_UNID { get; set; } = string.Empty;
    public string COSID_MON { get; set; } = string.Empty;
    public decimal COSTO { get; set; }
    public decimal DDET_BONIFICABLE { get; set; }
    public decimal DEBEENPORCENTAJ { get; set; }
    public List<ArticuloABMProveedorPrecioDTO> DescuentosProveedor { get; set; } = new();
    public decimal HABERENPORCENTA { get; set; }
    public string ID_SECTOR { get; set; } = string.Empty;
    public string IGNORADESCPORVOLUM { get; set; } = string.Empty;
    public string IGNORAR_REDONDEO { get; set; } = string.Empty;
    /// <summary>
    /// IMPINT is a string here, while the card and calculation types hold Impint as a decimal, so
    /// moving a value between them needs a conversion.
    /// </summary>
    public string IMPINT { get; set; } = string.Empty;
    public decimal IMPIVA { get; set; }
    /// <summary>
    /// NotMapped keeps Listas out of database column mapping for frameworks that honour the
    /// attribute, such as Entity Framework.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public NomtasPreciosArticuloModel Listas { get; set; } = new();
    public List<string> PRECIARIO { get; set; } = new();
    public decimal PRECIO { get; set; }
    public decimal PRECIO_ORIGINAL { get; set; }
    public string TIPO_DE_CAMBIO { get; set; } = string.Empty;
    public string UNIDADMEDIDA { get; set; } = string.Empty;
}
