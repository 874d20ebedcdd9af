/*
 * Maps a row of EQUIPOS_POSNET, keyed by a short NUMERO under PK_EQUIPOS_POSNET, with an optional
 * name of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("EQUIPOS_POSNET")]
[ClavePrimaria("PK_EQUIPOS_POSNET")]
public class Equipos_PosnetModel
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
