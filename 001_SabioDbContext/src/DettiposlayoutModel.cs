/*
 * Maps each DETTIPOSLAYOUT row to a class. A row pairs a control name with a data field and a
 * label under a parent layout in TIPOSLAYOUT, referenced by TIPLAY.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("DETTIPOSLAYOUT")]
[ClavePrimaria("PK_DETTIPOSLAYOUT")]
[ClaveForanea("FK_DETTIPOS_REFERENCE_TIPOSLAY", "TIPLAY", "TIPOSLAYOUT", "NUMERO")]
public class DettiposlayoutModel
{
    [IsPrimaryKey] [Required] [Display(Name="Nro.Interno")] [Column("NUMINT")]
    public int Numint { get; set; }

    /// <summary>
    /// Tiplay is a short, so its values must fit within -32768 to 32767.
    /// </summary>
    [Required] [Display(Name="Tiplay")] [Column("TIPLAY")] [IsForeignKey(Tabla="TIPOSLAYOUT", Campo="NUMERO")]
    public short Tiplay { get; set; }

    [MaxLength(20)] [Display(Name="Contro")] [Column("CONTRO")]
    public string Contro { get; set; }

    [MaxLength(20)] [Display(Name="Field")] [Column("FIELD")]
    public string Field { get; set; }

    [MaxLength(40)] [Display(Name="Etiqueta")] [Column("LABEL")]
    public string Label { get; set; }
}
