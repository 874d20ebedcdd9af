/*
 * Maps the STOCK table, one quantity row per article and depot, keyed by the pair CODART plus
 * NUMDEP, with NUMDEP tied to DEPOSITOS.NUMERO.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// Existencia de cada articulo por deposito. Lo lee ArticulosService (stock por depositos del ABM).
/// </summary>
[Table("STOCK")]
[ClavePrimaria("PK_STOCK", Columnas = "CODART,NUMDEP")]
[ClaveForanea("FK_STOCK_NUMDEP", "NUMDEP", "DEPOSITOS", "NUMERO")]
public class StockModel
{
    /// <summary>
    /// First half of the composite key, at most 20 characters.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [MaxLength(20)]
    [Display(Name = "Artículo")]
    [Column("CODART")]
    public string CODART { get; set; }

    /// <summary>
    /// Second half of the key, which must match an existing DEPOSITOS.NUMERO.
    /// </summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Depósito")]
    [Column("NUMDEP")]
    [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
    public short NUMDEP { get; set; }

    [Display(Name = "Cantidad")]
    [Column("CANT")]
    [Firebird("MONTOS")]
    public decimal CANT { get; set; }
}
