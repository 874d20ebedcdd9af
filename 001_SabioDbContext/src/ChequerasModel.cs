using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// One checkbook per Numero. Each checkbook belongs to a CUEBANCOS account and a TIPOCHEQUERAS
/// type.
/// </summary>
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
    /// Desde and Hasta are both required ints that bound the checkbook's number range.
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
    /// Stores a nullable date rather than a boolean flag.
    /// </summary>
    [Display(Name = "Anulado")]
    [Column("ANULAD")]
    public DateTime? Anulad { get; set; }
}
