/*
 * Maps a row of ESTADOS_RELACIONES: a required short NUMERO key under PK_ESTADOS_RELACIONES and an
 * optional name of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOS_RELACIONES")]
[ClavePrimaria("PK_ESTADOS_RELACIONES")]
public class Estados_RelacionesModel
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
