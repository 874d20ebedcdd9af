/*
 * Maps a row of ESTADOS_CONTRATOS: a short NUMERO key plus an optional name of up to 40
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOS_CONTRATOS")]
[ClavePrimaria("PK_ESTADOS_CONTRATOS")]
public class Estados_ContratosModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string? Nombre { get; set; }

  /// <summary>
  /// Genera is a nullable short, so a state can carry no value here at all.
  /// </summary>
  [Display(Name = "Genera")]
  [Column("GENERA")]
  public short? Genera { get; set; }
}
