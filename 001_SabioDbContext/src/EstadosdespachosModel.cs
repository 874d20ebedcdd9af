/*
 * Maps a row of ESTADOSDESPACHOS: a short NUMERO key under PK_ESTADOSDESPACHOS and a required name
 * of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOSDESPACHOS")]
[ClavePrimaria("PK_ESTADOSDESPACHOS")]
public class EstadosdespachosModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public short Numero { get; set; }

  [Required]
  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string Nombre { get; set; } = null!;
}
