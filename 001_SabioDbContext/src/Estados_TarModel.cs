/*
 * Maps a row of ESTADOS_TAR, the master of card coupon states, whose Descripcion lists the codes 1
 * through 5.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ESTADOS_TAR")]
[Descripcion("Estados de cupones: 1-TARJETA EN CARTERA,2-PRESENTADAS,3-LIQUIDADAS,4-ENTREGADO A PROV.,5-ANULADAS")]
[ClavePrimaria("PK_ESTADOS_TAR")]
public class Estados_TarModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  /// <summary>
  /// Required here, unlike the optional name in Estados_TranModel.
  /// </summary>
  [Required]
  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string Nombre { get; set; } = null!;
}
