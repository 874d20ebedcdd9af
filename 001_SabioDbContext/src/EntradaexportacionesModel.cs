/*
 * Maps one row of ENTRADAEXPORTACIONES, a child of EXPORTACIONES, with attributes giving each
 * property's column, length limit, required flag, label and key role.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;


namespace SabioDbContext;

/// <summary>
/// FK_ENT_EXP ties NUMEXP to EXPORTACIONES.NUMERO, and the Numexp property states the same link
/// again at property level.
/// </summary>
[Table("ENTRADAEXPORTACIONES")]
[ClavePrimaria("PK_ENTRADADETEXPORTACIONES")]
[ClaveForanea("FK_ENT_EXP", "NUMEXP", "EXPORTACIONES", "NUMERO")]
public class EntradaexportacionesModel
{
  [IsPrimaryKey]
  [Required]
  [Display(Name = "Número")]
  [Column("NUMERO")]
  public int Numero { get; set; }

  [Required]
  [Display(Name = "Numexp")]
  [Column("NUMEXP")]
  [IsForeignKey(Tabla = "EXPORTACIONES", Campo = "NUMERO")]
  public int Numexp { get; set; }

  /// <summary>
  /// The null! start only silences nullable warnings: a new instance holds null here until it is
  /// set, and Required rejects that.
  /// </summary>
  [Required]
  [MaxLength(50)]
  [Display(Name = "Nombre")]
  [Column("NOMBRE")]
  public string Nombre { get; set; } = null!;

  [Required]
  [MaxLength(50)]
  [Display(Name = "Key")]
  [Column("KEY")]
  public string Key { get; set; } = null!;

  [Required]
  [MaxLength(10)]
  [Display(Name = "Tipo")]
  [Column("TIPO")]
  public string Tipo { get; set; } = null!;

  [MaxLength(50)]
  [Display(Name = "Tablafo")]
  [Column("TABLAFO")]
  public string? Tablafo { get; set; }

  [MaxLength(10)]
  [Display(Name = "Campfo")]
  [Column("CAMPFO")]
  public string? Campfo { get; set; }

  /// <summary>
  /// Nullable, so Opcional can be left unset as well as true or false.
  /// </summary>
  [Display(Name = "Opcional")]
  [Column("OPCION")]
  [Descripcion("TIP:BOOLEAN\nLBL:Opcional")]
  public bool? Opcion { get; set; }

  [MaxLength(1000)]
  [Display(Name = "Valor por Defecto")]
  [Column("VALDEF")]
  [Descripcion(@"LBL:Valor por Defecto")]
  public string? Valdef { get; set; }

  /// <summary>
  /// MaxLength equals int.MaxValue, so it sets no practical limit on this JSON text.
  /// </summary>
  [MaxLength(2147483647)]
  [Display(Name = "Configuración web")]
  [Column("CONFIGWEB")]
  [Descripcion("LBL:Configuración web\nDES:Lo que sólo usa el ERP web. JSON; el escritorio no lo lee.")]
  public string? Configweb { get; set; }
}
