/*
 * Maps the ALICUOTAS_IBR table to a class keyed by an int NUMERO, with an optional name of up to
 * 60 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("ALICUOTAS_IBR")]
[ClavePrimaria("PK_ALICUOTAS_IBR")]
public class Alicuotas_IbrModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [MaxLength(60)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    /// <summary>
    /// Nullable, so a row may carry no rate; the Firebird attribute names PORCENTAJES for it.
    /// </summary>
    [Display(Name = "Alícuota")]
    [Column("ALICUO")]
    [Firebird("PORCENTAJES")]
    public decimal? Alicuo { get; set; }

}
