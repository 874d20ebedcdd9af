/*
 * Maps a row of ESTADOSNOCON, the master of non-accounting document states, whose Descripcion
 * gives sample codes from 1-pedido to 6-cancelado.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOSNOCON")]
[Descripcion("Maestro de estados de No contables. Ejemplo: 1-pedido,2-confirmado,3-en preparacion,4-controlado,5-facturado,6-cancelado,etc")]
[ClavePrimaria("PK_ESTADOSNOCON")]
public class EstadosnoconModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  /// <summary>
  /// Nullable, so a state can be stored without a name.
  /// </summary>
  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string? Nombre { get; set; }
}
