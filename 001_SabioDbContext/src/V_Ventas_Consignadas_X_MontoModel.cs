/*
 * Maps rows of the V_VENTAS_CONSIGNADAS_X_MONTO view onto a keyless Entity Framework Core type,
 * readable by query but never tracked for changes. Every value property is nullable, so a row with
 * NULL in any column still loads, with that property left null. The comment banners only group the
 * columns under the headings they name and change nothing in the mapping.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext;

/// <summary>
/// Representa la vista V_VENTAS_CONSIGNADAS_X_MONTO con el monto consignado de las ventas.
/// </summary>
[Keyless]
[Table("V_VENTAS_CONSIGNADAS_X_MONTO")]
public class V_Ventas_Consignadas_X_MontoModel
{
    // ------------------------
    // Columnas básicas de la venta
    // ------------------------
    [Display(Name = "Asient")]
    [Column("ASIENT")]
    public int? Asient { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [MaxLength(3)]
    [Display(Name = "Compro")]
    [Column("COMPRO")]
    public string Compro { get; set; }

    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string Nrocom { get; set; }

    [MaxLength(100)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; }

    [Display(Name = "Numsuc")]
    [Column("NUMSUC")]
    public short? Numsuc { get; set; }

    // ------------------------
    // Artículo vendido
    // ------------------------
    [Display(Name = "Reglon")]
    [Column("REGLON")]
    public short? Reglon { get; set; }

    /// <summary>
    /// Cantid is a double, so quantities read from the view can carry fractional parts.
    /// </summary>
    [Display(Name = "Cantid")]
    [Column("CANTID")]
    public double? Cantid { get; set; }

    [MaxLength(20)]
    [Display(Name = "Articulo")]
    [Column("ARTICULO")]
    public string Articulo { get; set; }

    [MaxLength(250)]
    [Display(Name = "Descri")]
    [Column("DESCRI")]
    public string Descri { get; set; }

    [MaxLength(20)]
    [Display(Name = "Codart")]
    [Column("CODART")]
    public string Codart { get; set; }

    /// <summary>
    /// Neto and Saldo are double while Totliq is decimal, so C# arithmetic that mixes them needs an
    /// explicit cast, and converting between them can round.
    /// </summary>
    [Display(Name = "Neto")]
    [Column("NETO")]
    public double? Neto { get; set; }

    [Display(Name = "Totliq")]
    [Column("TOTLIQ")]
    public decimal? Totliq { get; set; }

    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public double? Saldo { get; set; }

    // ------------------------
    // Rubro asociado
    // ------------------------
    [Display(Name = "Numrub")]
    [Column("NUMRUB")]
    public int? Numrub { get; set; }

    [MaxLength(250)]
    [Display(Name = "Nomrub")]
    [Column("NOMRUB")]
    public string Nomrub { get; set; }

    // ------------------------
    // Impuestos
    // ------------------------
    [Display(Name = "Iva")]
    [Column("IVA")]
    public decimal? Iva { get; set; }

    // ------------------------
    // Proveedor
    // ------------------------
    [Display(Name = "Tippro")]
    [Column("TIPPRO")]
    public short? Tippro { get; set; }

    /// <summary>
    /// Codafi is limited to 11 characters by [MaxLength]; the limit applies where the model is
    /// validated, not to the values the view returns.
    /// </summary>
    [MaxLength(11)]
    [Display(Name = "Codafi")]
    [Column("CODAFI")]
    public string Codafi { get; set; }
}
