/*
 * Maps rows of V_MOVCONTABLES_1 into a keyless EF Core type that queries can read but SaveChanges
 * never writes. Several properties are non-nullable value types: Asient, Fecha, Ctacte, Tipo,
 * Cheque, Tipcom, Numtit, Moneda and Numsuc. A NULL in any of those columns makes reading the row
 * fail instead of yielding null. All other properties are nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_MOVCONTABLES_1")]
public class V_Movcontables_1Model
{
    /// <summary>
    /// Display names such as "Asiento" and "Cta.Cte." differ from the property names. They only
    /// change labels shown through data-annotation metadata, while the Column attribute alone
    /// decides which column is read.
    /// </summary>
    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Fecasi")]
    [Column("FECASI")]
    public DateTime? Fecasi { get; set; }

    /// <summary>
    /// Fecha is a plain DateTime while Fecasi and Fecven are nullable, so filters on Fecha need no
    /// null check, but the source must never return NULL there.
    /// </summary>
    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    [Display(Name = "Cta.Cte.")]
    [Column("CTACTE")]
    public int Ctacte { get; set; }

    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    [Display(Name = "Tipo")]
    [Column("TIPO")]
    public short Tipo { get; set; }

    [MaxLength(3)]
    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string? Compro { get; set; }

    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string? Nrocom { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal? Total { get; set; }

    [MaxLength(1)]
    [Display(Name = "Signo")]
    [Column("SIGNO")]
    public string? Signo { get; set; }

    [Display(Name = "Monto")]
    [Column("MONTO")]
    public decimal? Monto { get; set; }

    /// <summary>
    /// OBSERV allows up to 10240 characters. MaxLength is checked only during validation and does
    /// not shorten values that are read back.
    /// </summary>
    [MaxLength(10240)]
    [Display(Name = "Observación")]
    [Column("OBSERV")]
    public string? Observ { get; set; }

    [Display(Name = "Aplica")]
    [Column("APLICA")]
    public short? Aplica { get; set; }

    [Display(Name = "Alicu1")]
    [Column("ALICU1")]
    public decimal? Alicu1 { get; set; }

    [Display(Name = "Neto1")]
    [Column("NETO1")]
    public decimal? Neto1 { get; set; }

    [Display(Name = "Neto2")]
    [Column("NETO2")]
    public decimal? Neto2 { get; set; }

    [Display(Name = "Nograb")]
    [Column("NOGRAB")]
    public decimal? Nograb { get; set; }

    [Display(Name = "Impint")]
    [Column("IMPINT")]
    public decimal? Impint { get; set; }

    [Display(Name = "Tracbu")]
    [Column("TRACBU")]
    public decimal? Tracbu { get; set; }

    [Display(Name = "Tranfe")]
    [Column("TRANFE")]
    public decimal? Tranfe { get; set; }

    [Display(Name = "Efecti")]
    [Column("EFECTI")]
    public decimal? Efecti { get; set; }

    /// <summary>
    /// Cheque is the only non-nullable decimal among the payment amounts around it, so a 0 here
    /// always comes from a stored 0. A NULL in this column makes the read fail.
    /// </summary>
    [Display(Name = "Cheque")]
    [Column("CHEQUE")]
    public decimal Cheque { get; set; }

    [Display(Name = "Tarcre")]
    [Column("TARCRE")]
    public decimal? Tarcre { get; set; }

    [Display(Name = "Tardeb")]
    [Column("TARDEB")]
    public decimal? Tardeb { get; set; }

    [Display(Name = "Retgan")]
    [Column("RETGAN")]
    public decimal? Retgan { get; set; }

    [Display(Name = "Retibr")]
    [Column("RETIBR")]
    public decimal? Retibr { get; set; }

    [Display(Name = "Retiva")]
    [Column("RETIVA")]
    public decimal? Retiva { get; set; }

    [Display(Name = "Tipcom")]
    [Column("TIPCOM")]
    public short Tipcom { get; set; }

    [Display(Name = "Contra")]
    [Column("CONTRA")]
    public int? Contra { get; set; }

    [Display(Name = "Oculta")]
    [Column("OCULTA")]
    public short? Oculta { get; set; }

    [Display(Name = "Totret")]
    [Column("TOTRET")]
    public decimal? Totret { get; set; }

    [Display(Name = "Presup")]
    [Column("PRESUP")]
    public int? Presup { get; set; }

    [Display(Name = "Numtit")]
    [Column("NUMTIT")]
    public int Numtit { get; set; }

    [MaxLength(100)]
    [Display(Name = "Titula")]
    [Column("TITULA")]
    public string? Titula { get; set; }

    [Display(Name = "Moneda")]
    [Column("MONEDA")]
    public short Moneda { get; set; }

    [Display(Name = "Tasa")]
    [Column("TASA")]
    public decimal? Tasa { get; set; }

    [Display(Name = "Ctamon")]
    [Column("CTAMON")]
    public short? Ctamon { get; set; }

    [Display(Name = "Numsuc")]
    [Column("NUMSUC")]
    public short Numsuc { get; set; }

    /// <summary>
    /// Factor and Tasa are decimal here, so they can be multiplied with Monto or Total without
    /// casts and keep exact values.
    /// </summary>
    [Display(Name = "Factor")]
    [Column("FACTOR")]
    public decimal? Factor { get; set; }

    [Display(Name = "Fecven")]
    [Column("FECVEN")]
    public DateTime? Fecven { get; set; }
}
