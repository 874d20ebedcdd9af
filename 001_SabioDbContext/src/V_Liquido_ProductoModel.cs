/*
 * Maps rows of V_LIQUIDO_PRODUCTO into a read-only EF Core type whose properties match the columns
 * one to one through Column attributes. Renaming a property leaves the mapping intact, but
 * changing a Column name breaks it. Every property is nullable, so a NULL in any column is read as
 * null and does not make the read fail. The amount columns mix decimal and double, and the CLR
 * type chosen for each decides whether a value is held exactly or as binary floating point.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

/// <summary>
/// With no key, EF Core returns these rows untracked, so SaveChanges cannot insert, update or
/// delete them. Two rows with equal values come back as separate instances rather than one.
/// </summary>
[Keyless]
[Table("V_LIQUIDO_PRODUCTO")]
public class V_Liquido_ProductoModel
{
    [Display(Name = "Asient")]
    [Column("ASIENT")]
    public int? Asient { get; set; }

    /// <summary>
    /// Reglon and the other short properties hold values from -32768 to 32767.
    /// </summary>
    [Display(Name = "Reglon")]
    [Column("REGLON")]
    public short? Reglon { get; set; }

    /// <summary>
    /// Fecha, Feccai, Fecdes, Fechas and Lp_Feccae are DateTime?, so a NULL date arrives as null
    /// rather than as DateTime.MinValue.
    /// </summary>
    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [MaxLength(3)]
    [Display(Name = "Compro")]
    [Column("COMPRO")]
    public string? Compro { get; set; }

    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string? Nrocom { get; set; }

    [Display(Name = "Liqpro")]
    [Column("LIQPRO")]
    public int? Liqpro { get; set; }

    /// <summary>
    /// MaxLength values are metadata for validation and schema generation. They do not truncate
    /// strings read back from the database.
    /// </summary>
    [MaxLength(22)]
    [Display(Name = "Nroliq")]
    [Column("NROLIQ")]
    public string? Nroliq { get; set; }

    /// <summary>
    /// Obsliq allows up to 10240 characters, far more than the other string columns, so code that
    /// copies it into fixed-size fields must allow for that length.
    /// </summary>
    [MaxLength(10240)]
    [Display(Name = "Obsliq")]
    [Column("OBSLIQ")]
    public string? Obsliq { get; set; }

    [MaxLength(20)]
    [Display(Name = "Nrocai")]
    [Column("NROCAI")]
    public string? Nrocai { get; set; }

    [Display(Name = "Feccai")]
    [Column("FECCAI")]
    public DateTime? Feccai { get; set; }

    [Display(Name = "Fecdes")]
    [Column("FECDES")]
    public DateTime? Fecdes { get; set; }

    [Display(Name = "Fechas")]
    [Column("FECHAS")]
    public DateTime? Fechas { get; set; }

    [Display(Name = "Lp_Subtotal")]
    [Column("LP_SUBTOTAL")]
    public decimal? Lp_Subtotal { get; set; }

    [Display(Name = "Lp_Alicuota")]
    [Column("LP_ALICUOTA")]
    public decimal? Lp_Alicuota { get; set; }

    [Display(Name = "Lp_Iva")]
    [Column("LP_IVA")]
    public decimal? Lp_Iva { get; set; }

    [Display(Name = "Lp_Percepcion")]
    [Column("LP_PERCEPCION")]
    public decimal? Lp_Percepcion { get; set; }

    [Display(Name = "Lp_Impo_Ibr")]
    [Column("LP_IMPO_IBR")]
    public decimal? Lp_Impo_Ibr { get; set; }

    /// <summary>
    /// The LP_ amounts are decimal, except Lp_Comision, which is a double. Arithmetic that mixes
    /// Lp_Comision with the others needs an explicit cast in C#, because decimal and double do not
    /// convert implicitly.
    /// </summary>
    [Display(Name = "Lp_Comision")]
    [Column("LP_COMISION")]
    public double? Lp_Comision { get; set; }

    [Display(Name = "Lp_Imp_Comision")]
    [Column("LP_IMP_COMISION")]
    public decimal? Lp_Imp_Comision { get; set; }

    [Display(Name = "Lp_Total")]
    [Column("LP_TOTAL")]
    public decimal? Lp_Total { get; set; }

    [Display(Name = "Iva")]
    [Column("IVA")]
    public decimal? Iva { get; set; }

    [MaxLength(20)]
    [Display(Name = "Codart")]
    [Column("CODART")]
    public string? Codart { get; set; }

    [MaxLength(250)]
    [Display(Name = "Descri")]
    [Column("DESCRI")]
    public string? Descri { get; set; }

    [Display(Name = "Cantid")]
    [Column("CANTID")]
    public double? Cantid { get; set; }

    [Display(Name = "Neto")]
    [Column("NETO")]
    public double? Neto { get; set; }

    [Display(Name = "Totnet")]
    [Column("TOTNET")]
    public double? Totnet { get; set; }

    [Display(Name = "S_Comisi")]
    [Column("S_COMISI")]
    public double? S_Comisi { get; set; }

    [Display(Name = "S_Netfac")]
    [Column("S_NETFAC")]
    public double? S_Netfac { get; set; }

    /// <summary>
    /// S_Factor is decimal while L_Factor and R_Factor are double, so these three similarly named
    /// columns cannot be combined without casts.
    /// </summary>
    [Display(Name = "S_Factor")]
    [Column("S_FACTOR")]
    public decimal? S_Factor { get; set; }

    [Display(Name = "S_Moniva")]
    [Column("S_MONIVA")]
    public double? S_Moniva { get; set; }

    [Display(Name = "S_Totiva")]
    [Column("S_TOTIVA")]
    public double? S_Totiva { get; set; }

    [Display(Name = "Rubro")]
    [Column("RUBRO")]
    public short? Rubro { get; set; }

    /// <summary>
    /// Signo is limited to one character by MaxLength(1) but is kept as a string? rather than a
    /// char.
    /// </summary>
    [MaxLength(1)]
    [Display(Name = "Signo")]
    [Column("SIGNO")]
    public string? Signo { get; set; }

    [Display(Name = "Tippro")]
    [Column("TIPPRO")]
    public short? Tippro { get; set; }

    [Display(Name = "Numlis")]
    [Column("NUMLIS")]
    public short? Numlis { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nomlis")]
    [Column("NOMLIS")]
    public string? Nomlis { get; set; }

    [Display(Name = "L_Comisi")]
    [Column("L_COMISI")]
    public double? L_Comisi { get; set; }

    [Display(Name = "L_Netfac")]
    [Column("L_NETFAC")]
    public double? L_Netfac { get; set; }

    [Display(Name = "L_Factor")]
    [Column("L_FACTOR")]
    public double? L_Factor { get; set; }

    [Display(Name = "L_Moniva")]
    [Column("L_MONIVA")]
    public double? L_Moniva { get; set; }

    [Display(Name = "L_Totiva")]
    [Column("L_TOTIVA")]
    public double? L_Totiva { get; set; }

    [Display(Name = "Ctacte")]
    [Column("CTACTE")]
    public int? Ctacte { get; set; }

    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    [Display(Name = "Numer1")]
    [Column("NUMER1")]
    public int? Numer1 { get; set; }

    [Display(Name = "Autori")]
    [Column("AUTORI")]
    public int? Autori { get; set; }

    [MaxLength(2)]
    [Display(Name = "Medida")]
    [Column("MEDIDA")]
    public string? Medida { get; set; }

    [Display(Name = "Numsuc")]
    [Column("NUMSUC")]
    public short? Numsuc { get; set; }

    [Display(Name = "R_Comisi")]
    [Column("R_COMISI")]
    public double? R_Comisi { get; set; }

    [Display(Name = "R_Netfac")]
    [Column("R_NETFAC")]
    public double? R_Netfac { get; set; }

    [Display(Name = "R_Factor")]
    [Column("R_FACTOR")]
    public double? R_Factor { get; set; }

    [Display(Name = "R_Moniva")]
    [Column("R_MONIVA")]
    public double? R_Moniva { get; set; }

    [Display(Name = "R_Totiva")]
    [Column("R_TOTIVA")]
    public double? R_Totiva { get; set; }

    [MaxLength(20)]
    [Display(Name = "Articulo")]
    [Column("ARTICULO")]
    public string? Articulo { get; set; }

    [Display(Name = "Tasa")]
    [Column("TASA")]
    public decimal? Tasa { get; set; }

    [Display(Name = "Preuni")]
    [Column("PREUNI")]
    public double? Preuni { get; set; }

    [Display(Name = "Descue")]
    [Column("DESCUE")]
    public decimal? Descue { get; set; }

    [Display(Name = "Totdes")]
    [Column("TOTDES")]
    public double? Totdes { get; set; }

    [Display(Name = "Perc_Ibr")]
    [Column("PERC_IBR")]
    public decimal? Perc_Ibr { get; set; }

    [Display(Name = "Impo_Ibr")]
    [Column("IMPO_IBR")]
    public decimal? Impo_Ibr { get; set; }

    [Display(Name = "Alic_Ibr")]
    [Column("ALIC_IBR")]
    public decimal? Alic_Ibr { get; set; }

    /// <summary>
    /// Negoci is the only long in the class, so it can hold values above Int32.MaxValue
    /// (2147483647) that would overflow if assigned to an int.
    /// </summary>
    [Display(Name = "Negoci")]
    [Column("NEGOCI")]
    public long? Negoci { get; set; }

    [MaxLength(11)]
    [Display(Name = "Codafi")]
    [Column("CODAFI")]
    public string? Codafi { get; set; }

    [MaxLength(512)]
    [Display(Name = "Lp_Nrocae")]
    [Column("LP_NROCAE")]
    public string? Lp_Nrocae { get; set; }

    [Display(Name = "Lp_Feccae")]
    [Column("LP_FECCAE")]
    public DateTime? Lp_Feccae { get; set; }
}
