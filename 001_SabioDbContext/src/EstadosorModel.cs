/*
 * Maps a row of ESTADOSOR, keyed by a short NUMERO under PK_ESTADOSOR, with an optional name of up
 * to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOSOR")]
[ClavePrimaria("PK_ESTADOSOR")]
public class EstadosorModel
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
}
