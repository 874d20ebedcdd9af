/*
 * One supplier row of an article as edited, listed in ArticuloABMFichaDTO.Proveedores.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMProveedorEdicionDTO
{
    public int Classif { get; set; }
    public int Codigo { get; set; }
    public string CodigoProveedor { get; set; } = string.Empty;
    public string Codint { get; set; } = string.Empty;
    public string Comentario { get; set; } = string.Empty;
    public int Compra { get; set; }
    public bool EsLocal { get; set; }
    public string Moneda { get; set; } = string.Empty;
    public short? Monprov { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    /// <summary>
    /// Porc1 to Porc6 are six separate decimal slots, each defaulting to 0; among the amounts only
    /// Precio is nullable.
    /// </summary>
    public decimal Porc1 { get; set; }
    public decimal Porc2 { get; set; }
    public decimal Porc3 { get; set; }
    public decimal Porc4 { get; set; }
    public decimal Porc5 { get; set; }
    public decimal Porc6 { get; set; }
    public decimal? Precio { get; set; }
    public int Preferido { get; set; }
    public bool Principal { get; set; }
    public short Proces { get; set; }
    // El proveedor que la ficha lee en Codigo es el que la grabación lee en Provee: uno solo.
    public int Provee { get => Codigo; set => Codigo = value; }
    public string? Strdes { get; set; }
    public string UltimaCompra { get; set; } = string.Empty;
}
