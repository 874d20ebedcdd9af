/*
 * Maps CHEQUERAS, a checkbook master keyed by Numero. Each checkbook is tied to a CUEBANCOS
 * account and a TIPOCHEQUERAS type and covers the check numbers from Desde to Hasta.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CHEQUERAS")]
[Descripcion("Chequeras propias manuales o electronicas.")]
[ClavePrimaria("PK_CHEQUERAS")]
[ClaveForanea("FK_CHEQUERAS_CUENTA", "CUENTA", "CUEBANCOS", "NUMERO")]
[ClaveForanea("FK_CHEQUERAS_TIPO", "TIPO", "TIPOCHEQUERAS", "NUMERO")]
public class ChequerasModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    [Required]
    [Display(Name = "Cuenta")]
    [Column("CUENTA")] [IsForeignKey(Tabla = "CUEBANCOS", Campo = "NUMERO")]
    public short Cuenta { get; set; }

    /// <summary>
    /// Desde and Hasta are required int bounds, and this class enforces no relation between them.
    /// </summary>
    [Required]
    [Display(Name = "Desde")]
    [Column("DESDE")]
    public int Desde { get; set; }

    [Required]
    [Display(Name = "Hasta")]
    [Column("HASTA")]
    public int Hasta { get; set; }

    [Required]
    [Display(Name = "Tipo")]
    [Column("TIPO")] [IsForeignKey(Tabla = "TIPOCHEQUERAS", Campo = "NUMERO")]
    public short Tipo { get; set; }

    /// <summary>
    /// Anulad is a nullable date, and null means the checkbook carries no cancellation date.
    /// </summary>
    [Display(Name = "Anulado")]
    [Column("ANULAD")]
    public DateTime? Anulad { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    [Display(Name = "Presup")]
    [Column("PRESUP")]
    public short? Presup { get; set; }

    [Display(Name = "Banco")]
    [Column("BANCO")]
    public short? Banco { get; set; }

    /// <summary>
    /// Codbco and Codcta are non-nullable shorts without Required, so they always hold a value,
    /// which is 0 when never set. Presup, Banco and Tbinum, by contrast, are nullable.
    /// </summary>
    [Display(Name = "Codbco")]
    [Column("CODBCO")]
    public short Codbco { get; set; }

    [Display(Name = "Codcta")]
    [Column("CODCTA")]
    public short Codcta { get; set; }

    /// <summary>
    /// Codpai, Codmon and Clave have no MaxLength, so DataAnnotations validation applies no length
    /// limit to them.
    /// </summary>
    [Display(Name = "Codpai")]
    [Column("CODPAI")]
    public string? Codpai { get; set; }

    [Display(Name = "Codmon")]
    [Column("CODMON")]
    public string? Codmon { get; set; }

    [Display(Name = "Clave")]
    [Column("CLAVE")]
    public string? Clave { get; set; }

    [Display(Name = "Tbinum")]
    [Column("TBINUM")]
    public int? Tbinum { get; set; }
}
