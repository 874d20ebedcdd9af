/*
 * Maps each row of the V_MOV_ART view to an EF Core entity with no primary key, so rows can be
 * read through LINQ or raw SQL but are never tracked, updated or saved by the context. Column ties
 * each property to its view column and Display supplies its label.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Modelo keyless para la vista de Movimientos de Artículos.
/// Compatible con queries LINQ y raw SQL.
/// </summary>
[Keyless]
[Table("V_MOV_ART")]
public class V_Mov_ArtModel
{
    // ⚠️ Datos base del movimiento


    [Column("ID")]
    [Display(Name = "Id")]
    public int Id { get; set;}

    /// <summary>
    /// Id, Deposi, Ubicar and Fecha are non-nullable value types, so a NULL in any of these view
    /// columns makes reading the row fail.
    /// </summary>
    [Column("DEPOSI")]    
    [Display(Name = "Depósito")]
    public short Deposi { get; set;}
    
    [Column("UBICAR")]
    [Display(Name = "Ubicar")]
    public int Ubicar { get; set;}
    
    [Column("FECHA")]
    [Display(Name = "Fecha")]
    public DateTime Fecha { get; set;}

    /// <summary>
    /// MaxLength is metadata for validation and model building; values read from the view are not
    /// cut to 20 characters.
    /// </summary>
    [Column("CODART")]    
    [MaxLength(20)]
    [Display(Name = "Código")]
    public string? Codart { get; set;}

    // ✅ Datos orientativos
    [Column("CANTID")]    
    [Display(Name = "Cantidad")]
    public decimal? Cantid { get; set;}

    [Column("TIPO_MOV")]    
    [MaxLength(2)]
    [Display(Name = "Tipo_Mov")]
    public string? Tipo_Mov { get; set;}    

    // Datos del comprobante (historial de NoConStockDetalleService)
    [Column("CUENTA")]
    [Display(Name = "Cuenta")]
    public int? Cuenta { get; set;}

    /// <summary>
    /// Tipo is a nullable short here, while the TIPO column in V_REMITOS_CONSIGNADOS_X_MONTO_1 is
    /// read as a string, so the two cannot be compared without a conversion.
    /// </summary>
    [Column("TIPO")]
    [Display(Name = "Tipo")]
    public short? Tipo { get; set;}

    [Column("COMPRO")]
    [Display(Name = "Comprobante")]
    public string? Compro { get; set;}

    [Column("NROCOM")]
    [Display(Name = "Número")]
    public string? Nrocom { get; set;}

    [Column("TITULA")]
    [Display(Name = "Titular")]
    public string? Titula { get; set;}

    [Column("PREUNI")]
    [Display(Name = "Precio unitario")]
    public decimal? Preuni { get; set;}

    [Column("TASA")]
    [Display(Name = "Tasa")]
    public decimal? Tasa { get; set;}

    [Column("MONEDA")]
    [Display(Name = "Moneda")]
    public short? Moneda { get; set;}

    [Column("DESCUE")]
    [Display(Name = "Descuento")]
    public decimal? Descue { get; set;}
}
