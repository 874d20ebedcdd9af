/*
 * Exposes the V_REMITOS_CONSIGNADOS_X_MONTO_1 view as a keyless EF Core entity that the context
 * reads but never saves. Every property is nullable, so no NULL column can stop a row from
 * loading, and callers must handle null for each value. Nocon comes first, followed by the raw
 * line fields and then amounts that the view calculates, not this class.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Modelo keyless para la vista de Remitos Consignados
/// por monto sin descarga total.
/// Compatible con queries LINQ y raw SQL.
/// </summary>
[Keyless]
[Table("V_REMITOS_CONSIGNADOS_X_MONTO_1")]
public class V_Remitos_Consignados_X_Monto_1Model
{
    // ⚠️ Descargados
    [Column("NOCON")]    
    [Display(Name = "Nocon")]
    public int? Nocon { get; set;}
    
    // ✅ Crudo Remitos Consignados
    [Column("COMPRO")]
    [MaxLength(3)]
    [Display(Name = "Compro")]
    public string? Compro { get; set;}
    
    [Column("NROCOM")]
    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    public string? Nrocom { get; set;}
    
    [Column("FECHA")]
    [Display(Name = "Fecha")]
    public DateTime? Fecha { get; set;}

    [Column("CTACTE")]
    [Display(Name = "Ctacte")]
    public int? Ctacte { get; set;}

    /// <summary>
    /// Tipo is text of up to four characters here, not the short used for TIPO in the other views.
    /// </summary>
    [Column("TIPO")]
    [MaxLength(4)]
    [Display(Name = "Tipo")]
    public string? Tipo { get; set;}

    [Column("NUMINT")]
    [Display(Name = "Numint")]
    public int? Numint { get; set;}

    [Column("CODART")]
    [MaxLength(20)]
    [Display(Name = "Codart")]
    public string? Codart { get; set;}

    [Column("DESCRI")]
    [MaxLength(250)]
    [Display(Name = "Descri")]
    public string? Descri { get; set;}

    [Column("CANTID")]    
    [Display(Name = "Cantid")]
    public decimal? Cantid { get; set;}

    [Column("PREUNI")]    
    [Display(Name = "Preuni")]
    public decimal? Preuni { get; set;}

    [Column("IVA")]    
    [Display(Name = "Iva")]
    public decimal? Iva { get; set;}

    [Column("NETO")]    
    [Display(Name = "Neto")]
    public decimal? Neto { get; set;}

    [Column("TOTAL")]    
    [Display(Name = "Total")]
    public decimal? Total { get; set;}

    [Column("FECMOD")]    
    [Display(Name = "Fecmod")]
    public DateTime? Fecmod { get; set;}
    
    [Column("IDLINE")]    
    [Display(Name = "Idline")]
    public int? Idline { get; set;}
    
    /// <summary>
    /// Idanul is declared as Decimal?, the same type as decimal?, while the neighbouring id-like
    /// columns are int?.
    /// </summary>
    [Column("IDANUL")]    
    [Display(Name = "Idanul")]
    public Decimal? Idanul { get; set;}
    
    [Column("TIPPRO")]    
    [Display(Name = "Tippro")]
    public short? Tippro { get; set;}
    
    [Column("NUMRUB")]    
    [Display(Name = "Numrub")]
    public int? Numrub { get; set;}

    // ✅ Datos calculados
    [Column("TOTNLP")]    
    [Display(Name = "Totnlp")]
    public decimal? Totnlp { get; set;}
    
    /// <summary>
    /// None of the calculated values are recomputed in C#. Summing Saldo in LINQ skips nulls, e.g.
    /// Saldo values 10, null and 5 sum to 15.
    /// </summary>
    [Column("SALDO")]    
    [Display(Name = "Saldo")]
    public decimal? Saldo { get; set;}
    
    [Column("NETSAL")]    
    [Display(Name = "Netsal")]
    public decimal? Netsal { get; set;}
    
    [Column("MONLIQ")]    
    [Display(Name = "Monliq")]
    public decimal? Monliq { get; set;}
    
    [Column("SALLIQ")]    
    [Display(Name = "Salliq")]
    public decimal? Salliq { get; set;}
}
