/*
 * Maps CAJAS, the cash register master keyed by Numero. It has a required name, a required
 * business unit and an optional Mercado Pago identifier of up to 100 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// The Indice attribute names IDX_CAJAS_NOM over NOMBRE, the only index this file declares besides
/// the keys.
/// </summary>
[Table("CAJAS")]
[Descripcion("Son las cabeceras maestras de cajas definidas en el sistema.")]
[ClavePrimaria("PK_CAJAS")]
[ClaveForanea("FK_CAJAS_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]
[Indice("IDX_CAJAS_NOM","NOMBRE")]
public class CajasModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    /// <summary>
    /// The null! initializer only silences nullable warnings. The value must still be set, because
    /// Required fails validation on null.
    /// </summary>
    [Required, MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; } = null!;

    [Required]
    [Display(Name = "U.Negocio")]
    [Column("UNINEG")] [IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
    public short Unineg { get; set; }

    [MaxLength(100)]
    [Display(Name = "ID Mercado Pago")]
    [Column("IDMEPA")] [Descripcion("LBL:ID Mercado Pago")]
    public string? Idmepa { get; set; }
}
