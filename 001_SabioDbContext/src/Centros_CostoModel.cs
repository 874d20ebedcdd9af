/*
 * Maps CENTROS_COSTO, the cost centre master keyed by Numero. Each cost centre is tied to one
 * business unit and one account, and carries nullable flags for disabled and for sales use.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CENTROS_COSTO")]
[Descripcion("Maestro de centro de costos.")]
[ClavePrimaria("PK_CENTROS_COSTO")]
[ClaveForanea("FK_CENTROS_COSTO_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CENTROS_COSTO_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]
public class Centros_CostoModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    /// <summary>
    /// Descripcion strings hold newline-separated entries with TIP, LBL and DES prefixes. The LBL
    /// text matches each property's Display name.
    /// </summary>
    [Display(Name = "Desactivado")]
    [Column("DESHAB")] [Descripcion("TIP:BOOLEAN\nLBL:Desactivado")]
    public bool? Deshab { get; set; }

    /// <summary>
    /// Unineg declares a Defecto of 1, unquoted, while still being Required and non-nullable.
    /// </summary>
    [Required]
    [Display(Name = "U.Negocio")]
    [Column("UNINEG")] [Defecto("1")] [IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
    public short Unineg { get; set; }

    [Required]
    [Display(Name = "Cuenta")]
    [Column("CUENTA")] [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
    public int Cuenta { get; set; }

    [Display(Name = "Para Ventas")]
    [Column("ESVENTA")] [Descripcion("TIP:boolean\nLBL:Para Ventas\nDES:Sirve para la clasificacion de operaciones por Obras.")]
    public bool? Esventa { get; set; }

    /// <summary>
    /// Observ keeps the label Obsolmedornes both in Display and in its LBL entry.
    /// </summary>
    [MaxLength(100)]
    [Display(Name = "Obsolmedornes")]
    [Column("OBSERV")] [Descripcion("LBL:Obsolmedornes\nDES:Se puede usar para el domicilio")]
    public string? Observ { get; set; }
}
