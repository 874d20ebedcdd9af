/*
 * Maps rows of the V_CORTES_LIQUIDADOS table or view into a keyless EF Core type, which queries
 * can read but SaveChanges never writes. Every property is nullable, so a NULL in any column is
 * read as null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_CORTES_LIQUIDADOS")]
public class V_Cortes_LiquidadosModel
{
    [Display(Name = "Liqpro")]
    [Column("LIQPRO")]
    public int? Liqpro { get; set; }

    [MaxLength(11)]
    [Display(Name = "Codafi")]
    [Column("CODAFI")]
    public string? Codafi { get; set; }

    [MaxLength(250)]
    [Display(Name = "Descri")]
    [Column("DESCRI")]
    public string? Descri { get; set; }

    [Display(Name = "Cantid")]
    [Column("CANTID")]
    public double? Cantid { get; set; }

    [Display(Name = "Totnet")]
    [Column("TOTNET")]
    public double? Totnet { get; set; }

    [Display(Name = "Neto")]
    [Column("NETO")]
    public double? Neto { get; set; }

    /// <summary>
    /// Can_Entera is an int while Cantid is a double, so the two columns are read into different
    /// CLR types.
    /// </summary>
    [Display(Name = "Can_Entera")]
    [Column("CAN_ENTERA")]
    public int? Can_Entera { get; set; }

    [Display(Name = "Neto_Entero")]
    [Column("NETO_ENTERO")]
    public double? Neto_Entero { get; set; }
}
