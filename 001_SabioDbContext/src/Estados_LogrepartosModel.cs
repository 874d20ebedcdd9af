/*
 * Maps a row of ESTADOS_LOGREPARTOS, keyed by a short NUMERO.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOS_LOGREPARTOS")]
[ClavePrimaria("PK_ESTADOS_LOGREPARTOS")]
public class Estados_LogrepartosModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  /// <summary>
  /// Required, up to 50 characters; the null! start leaves it null until it is assigned.
  /// </summary>
  [Required]
  [MaxLength(50)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string Nombre { get; set; } = null!;
}
