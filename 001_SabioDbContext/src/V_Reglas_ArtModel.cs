using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Modelo keyless para la vista de Reglas de Artículos.
/// Compatible con queries LINQ y raw SQL.
/// </summary>
[Keyless]
[Table("V_REGLAS_ART")]
public class V_Reglas_ArtModel
{
    // ⚠️ Datos base del movimiento
    [Column("CODART")]    
    [MaxLength(20)]
    [Display(Name = "Código")]
    public string? Codart { get; set;}

    /// <summary>
    /// With [Keyless] EF does no identity tracking, so duplicate Codart/Deposi rows come back as
    /// separate objects.
    /// </summary>
    [Column("DEPOSI")]    
    [Display(Name = "Depósito")]
    public short Deposi { get; set;}
    
    // ✅ Datos orientativos
    [Column("FECHA")]
    [Display(Name = "Fecha")]
    public DateTime Fecha { get; set;}

    /// <summary>
    /// Asient and Reglon are required ints; NULL in either throws on read.
    /// </summary>
    [Column("ASIENT")]
    [Display(Name = "Asiento")]
    public int Asient { get; set;}

    [Column("REGLON")]
    [Display(Name = "Renglón")]
    public int Reglon { get; set;}
    
    /// <summary>
    /// Nullable balance: a null Saldo is not the same as zero.
    /// </summary>
    [Column("SALDO")]    
    [Display(Name = "Saldo")]
    public decimal? Saldo { get; set;}
    
    [Column("TIPO_MOV")]    
    [MaxLength(2)]
    [Display(Name = "Tipo_Mov")]
    public string? Tipo_Mov { get; set;}

    /// <summary>
    /// Nullable here, unlike the required fields above.
    /// </summary>
    [Column("CPRSTK")]
    [Display(Name = "Cprstk")]
    public short? Cprstk { get; set;}    
}
