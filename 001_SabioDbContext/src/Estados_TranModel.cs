/*
 * Maps a row of ESTADOS_TRAN, the states of branch-to-head-office voucher transfers listed in its
 * Descripcion.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOS_TRAN")]
[Descripcion(@"Estados de las transacciones para enviar comprobantes entre sucursal y casa central: 1-Enviar,2-Enviado,3-Con error,4-Cancelado")]
[ClavePrimaria("PK_ESTADOS_TRAN")]
public class Estados_TranModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  /// <summary>
  /// Nullable, so a state code can exist with no name.
  /// </summary>
  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string? Nombre { get; set; }
}
