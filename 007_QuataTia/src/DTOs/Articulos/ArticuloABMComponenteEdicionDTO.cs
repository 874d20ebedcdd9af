/*
 * One composition row as edited, shared by ArticuloABMComposicionDTO.Componentes and
 * ArticuloABMFichaDTO.Composicion.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMComponenteEdicionDTO
{
    /// <summary>
    /// The nullable Cantid and the non-null Cantidad are separate properties on the same row, and
    /// nothing here keeps them in step.
    /// </summary>
    public decimal? Cantid { get; set; }
    public decimal Cantidad { get; set; }
    public string CodArt { get; set; } = string.Empty;
    public string CodartHijo { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public decimal Cosrep { get; set; }
    public string Desc { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string DescripcionHijo { get; set; } = string.Empty;
    /// <summary>
    /// EsCabecera defaults to false, so a new row is not marked as a header unless set.
    /// </summary>
    public bool EsCabecera { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public int Numero { get; set; }
    public string Opcional { get; set; } = string.Empty;
    public decimal Prelis { get; set; }
    public decimal Total { get; set; }
}
