/*
 * Maps LISTAPRECIOS rows, each keyed by a short NUMERO and linked to CATEGORIAS through CATEGO. A
 * row also carries a factor, a number of due days, a validity window and several nullable flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LISTAPRECIOS")][Descripcion("Maestro de Listas de Precio del sistema.")]
[ClavePrimaria("PK_LISTAPRECIOS")]
[ClaveForanea("FK_LISTAPRE_REFERENCE_CATEGORI", "CATEGO", "CATEGORIAS", "NUMERO")]
public class ListapreciosModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public short Numero { get; set; }

    [MaxLength(40)][Display(Name="Descripción")][Column("DESCRI")]
    public string? Descri { get; set; }

    /// <summary>
    /// A non-nullable short without Required, so a new instance holds 0 until a category number is
    /// set.
    /// </summary>
    [IsForeignKey(Tabla="CATEGORIAS", Campo="NUMERO")][Display(Name="Categoría")][Column("CATEGO")]
    public short Catego { get; set; }

    /// <summary>
    /// Uses the TASAS Firebird type, unlike the MONTOS type on the amount columns of other tables.
    /// </summary>
    [Firebird("TASAS")][Display(Name="Factor")][Column("FACTOR")]
    public decimal? Factor { get; set; }

    [Display(Name="Dias Venc.")][Descripcion("LBL:Dias Venc.")][Column("DIAVEN")]
    public int? Diaven { get; set; }

    /// <summary>
    /// Stored as a nullable bool. Its Descripcion text carries a TIP line naming the boolean type
    /// and a LBL line repeating the display label, as the EXCLUS and SOLOPRE columns also do.
    /// </summary>
    [Display(Name="Factor en Subrubro")][Descripcion("TIP:BOOLEAN\nLBL:Factor en Subrubro")][Column("FACSUB")]
    public bool? Facsub { get; set; }

    /// <summary>
    /// Valdes and Valhas are both nullable, so either end of the validity window may be absent.
    /// </summary>
    [Display(Name="Valido desde")][Descripcion("LBL:Valido desde")][Column("VALDES")]
    public DateTime? Valdes { get; set; }

    [Display(Name="Valido hasta")][Descripcion("LBL:Valido hasta")][Column("VALHAS")]
    public DateTime? Valhas { get; set; }

    [Display(Name="Exclusiva")][Descripcion("TIP:Boolean\nLBL:Exclusiva")][Column("EXCLUS")]
    public bool? Exclus { get; set; }

    [Display(Name="Solo Presu.")][Descripcion("TIP:Boolean\nLBL:Solo Presu.")][Column("SOLOPRE")]
    public bool? Solopre { get; set; }
}
