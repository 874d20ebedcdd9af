/*
 * Maps a row of ESTADOSCHEQUES, the cheque state master, whose Descripcion lists codes 1 through
 * 8, from En Cartera to Cobrado.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ESTADOSCHEQUES")]
[Descripcion("Maestro de estados de cheques: 1-En Cartera,2-Depositado,3-Entregado en forma de pago,4-Canjeado,5-Propio Emitido,6-Rechazado,7-Anulado,8-Cobrado")]
[ClavePrimaria("PK_ESTADOSCHEQUES")]
public class EstadoschequesModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  /// <summary>
  /// Required, and it stays null until it is set.
  /// </summary>
  [Required]
  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string Nombre { get; set; } = null!;
}
