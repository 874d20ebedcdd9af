/*
 * Maps CAEA_X_MOVCONTABLES, which links each accounting entry Asient to the CAEA row it used. Each
 * link has an optional Estado code and a note of up to 4096 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// The CAEA foreign key is composite and lists PERIODO,ORDEN on both sides in the same order. The
/// IsForeignKey markers on Periodo and Orden each name just one column of it.
/// </summary>
[Table("CAEA_X_MOVCONTABLES")]
[Descripcion("Son los CAEA utilizados por cada movimiento contable.")]
[ClavePrimaria("PK_CAEA_X_MOVCONTABLES")]
[ClaveForanea("FK_CAEA_X_MOVCONTABLES_ASIENT", "ASIENT", "MOVCONTABLES", "ASIENT")]
[ClaveForanea("FK_CAEA_X_MOVCONTABLES_CAEA", "PERIODO,ORDEN", "CAEA", "PERIODO,ORDEN")]
public class Caea_X_MovcontablesModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Periodo")]
    [Column("PERIODO")] [IsForeignKey(Tabla = "CAEA", Campo = "PERIODO")]
    public int Periodo { get; set; }

    [IsPrimaryKey, Required]
    [Display(Name = "Orden")]
    [Column("ORDEN")] [IsForeignKey(Tabla = "CAEA", Campo = "ORDEN")]
    public short Orden { get; set; }

    [IsPrimaryKey, Required]
    [Display(Name = "Asiento")]
    [Column("ASIENT")] [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Estado")]
    [Column("ESTADO")]
    public short? Estado { get; set; }

    [MaxLength(4096)]
    [Display(Name = "Observación")]
    [Column("OBSERV")]
    public string? Observ { get; set; }
}
