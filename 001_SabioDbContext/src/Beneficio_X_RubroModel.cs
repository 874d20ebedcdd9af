/*
 * Maps the BENEFICIO_X_RUBRO table. Each row holds a Benefi value for one account and article
 * category pair. Columns are mapped with DataAnnotations, and the key and foreign-key metadata
 * comes from Comunes.Models attributes.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Both class-level foreign keys set CASCADE for delete and update. They repeat the targets named
/// by the IsForeignKey markers on Cuenta and Rubro, so keep the two in step when a column changes.
/// </summary>
[Table("BENEFICIO_X_RUBRO")]
[Descripcion("Es el beneficio o rentabilidad por rubro que quieran tener nuestros clientes en la Tienda web B2B en sus presupuestos.")]
[ClavePrimaria("PK_BENEFICIO_X_RUBRO")]
[ClaveForanea("FK_BENEFICIO_X_RUBRO_CUENTA", "CUENTA", "CUENTAS", "NUMINT", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
[ClaveForanea("FK_BENEFICIO_X_RUBRO_RUBRO", "RUBRO", "RUBROS_ART", "NUMERO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
public class Beneficio_X_RubroModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Cuenta")]
    [Column("CUENTA")] [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
    public int Cuenta { get; set; }

    [IsPrimaryKey, Required]
    [Display(Name = "Rubro")]
    [Column("RUBRO")] [IsForeignKey(Tabla = "RUBROS_ART", Campo = "NUMERO")]
    public short Rubro { get; set; }

    [Display(Name = "Benefi")]
    [Column("BENEFI")] [Firebird("MONTOS")]
    public decimal? Benefi { get; set; }
}
