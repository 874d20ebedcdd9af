/*
 * Maps each DET_CURVAS row, a child of CURVAS linked through NUMCURVA, to a class whose attributes
 * carry the column names, display labels, key markers and length limits.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("DET_CURVAS")]
[ClavePrimaria("PK_DET_CURVAS")]
[ClaveForanea("FK_DET_CURVAS_1", "NUMCURVA", "CURVAS", "NUMERO")]
public class Det_CurvasModel
{
    [IsPrimaryKey] [Required] [Display(Name="Nro.Interno")] [Column("NUMINT")]
    public int Numint { get; set; }

    [Required] [Display(Name="Numcurva")] [Column("NUMCURVA")] [IsForeignKey(Tabla="CURVAS", Campo="NUMERO")]
    public int Numcurva { get; set; }

    [Display(Name="Cantidad")] [Column("CANTID")]
    public int? Cantid { get; set; }

    /// <summary>
    /// Talle has no Required, so null passes validation, and MaxLength(20) fails validation for any
    /// value longer than 20 characters.
    /// </summary>
    [MaxLength(20)] [Display(Name="Talle")] [Column("TALLE")] [Firebird("TO_VARCHAR20")]
    public string Talle { get; set; }
}
