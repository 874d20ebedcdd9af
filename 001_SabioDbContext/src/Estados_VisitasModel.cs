/*
 * Maps a row of ESTADOS_VISITAS, the visit-state master for totem turns, keyed by an int, unlike
 * every other state table here, which uses short.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

[Table("ESTADOS_VISITAS")]
[Descripcion(@"Es el maestro de estados de visitas en el modulo de totems para turnos.")]
[ClavePrimaria("PK_ESTADO_VISITA")]
public class Estados_VisitasModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public int Numero { get; set; }

  [MaxLength(40)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string? Nombre { get; set; }

  /// <summary>
  /// Color, Report and Puerto are all nullable, so a state needs only its number.
  /// </summary>
  [MaxLength(10)]
  [Display(Name = "Color")]
  [Column("COLOR")]
  public string? Color { get; set; }

  [Display(Name = "Report")]
  [Column("REPORT")]
  public int? Report { get; set; }

  [MaxLength(250)]
  [Display(Name = "Puerto")]
  [Column("PUERTO")]
  public string? Puerto { get; set; }
}
