/*
 * Describes rows of the V_MOVNOCONTABLES view as a keyless EF Core entity. It can be queried with
 * LINQ or raw SQL, and its results are read but never tracked or saved. Each property is bound by
 * Column to a view column and labelled by Display. Several values come as a number with its text
 * from the same row, such as Nroven with Vendedor, Nrousu with Usuario or Nroestado with Estado.
 * Only Numint, Fecha, Ctacte, Tipo, Descue, Numsuc, Regiva and Moneda are non-nullable, and a NULL
 * in any of those columns makes reading the row fail. Because there is no key, two rows with
 * identical values come back as separate objects.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Modelo keyless para la vista de Movimientos NoContables.
/// Compatible con queries LINQ y raw SQL.
/// </summary>
[Keyless]
[Table("V_MOVNOCONTABLES")]
public class V_MovnocontablesModel
{
    // ✅ Datos base del movimiento
    [Column("NUMINT")]
    [Display(Name = "Nro.Interno")]
    public int Numint { get; set;}
    
    [Column("FECHA")]
    [Display(Name = "Fecha")]
    public DateTime Fecha { get; set;}

    /// <summary>
    /// Unlike Fecha, Fecanu may be NULL. A LINQ filter such as Fecanu &gt; someDate leaves those
    /// rows out, so test Fecanu == null explicitly when they matter.
    /// </summary>
    [Column("FECANU")]
    [Display(Name = "Fecanu")]
    public DateTime? Fecanu { get; set;}
    
    [Column("COMPRO")]
    [MaxLength(3)]
    [Display(Name = "Comprobante")]
    public string? Compro { get; set;}
    
    [Column("NROCOM")]
    [MaxLength(15)]
    [Display(Name = "Nrocom")]
    public string? Nrocom { get; set;}

    [Column("CTACTE")]
    [Display(Name = "Cta.Cte.")]
    public int Ctacte { get; set;}
    
    // ✅ Datos orientativos
    [Column("NOMBRE")]
    [MaxLength (100)]
    [Display(Name = "Nombre")]
    public string? Nombre { get; set;}
    
    [Column("TITULA")]
    [MaxLength(100)]
    [Display(Name = "Titula")]
    public string? Titula { get; set;}

    /// <summary>
    /// Signo holds at most one character. As a string? it may be null or empty, so compare it as a
    /// string instead of indexing its first char.
    /// </summary>
    [Column("SIGNO")]
    [MaxLength(1)]
    [Display(Name = "Signo")]
    public string? Signo { get; set;}

    [Column("TIPO")]
    [Display(Name = "Tipo")]
    public short Tipo { get; set;}

    [Column("AFESTK")]
    [Display(Name = "Afestk")]
    public short? Afestk { get; set;}

    [Column("CPRSTK")]
    [Display(Name = "Cprstk")]
    public short? Cprstk { get; set;}

    [Column("ALICU1")]
    [Display(Name = "Alicu1")]
    public decimal? Alicu1 { get; set;}

    [Column("ALICU2")]
    [Display(Name = "Alicu2")]
    public decimal? Alicu2 { get; set;}

    [Column("NETO1")]
    [Display(Name = "Neto1")]
    public decimal? Neto1 { get; set;}

    [Column("NETO2")]
    [Display(Name = "Neto2")]
    public decimal? Neto2 { get; set;}
    
    [Column("NOGRAB")]
    [Display(Name = "Nograb")]
    public decimal? Nograb { get; set;}
    
    [Column("IVA1")]
    [Display(Name = "Iva1")]
    public decimal? Iva1 { get; set;}

    [Column("IVA2")]
    [Display(Name = "Iva2")]
    public decimal? Iva2 { get; set;}

    /// <summary>
    /// Descue is a plain decimal here but decimal? in V_MOV_ART, so code that copies between the
    /// two models has to handle null on that side.
    /// </summary>
    [Column("DESCUE")]
    [Display(Name = "Descue")]
    public decimal Descue { get; set;}

    [Column("STRDES")]
    [MaxLength(20)]
    [Display(Name = "Strdes")]
    public string? Strdes { get; set;}

    [Column("PORDES")]
    [Display(Name = "Pordes")]
    public decimal? Pordes { get; set;}

    [Column("TOTAL")]
    [Display(Name = "Total")]
    public decimal? Total { get; set;}

    [Column("OBSERV")]
    [MaxLength(10240)]
    [Display(Name = "Observación")]
    public string? Observ { get; set;}

    [Column("NROVEN")]
    [Display(Name = "Nroven")]
    public short? Nroven { get; set;}

    [Column("VENDEDOR")]
    [MaxLength(40)]
    [Display(Name = "Vendedor")]
    public string? Vendedor { get; set;}

    /// <summary>
    /// This pair repeats the Nroven/Vendedor shape as a second number and name, and each pair is
    /// read from its own columns.
    /// </summary>
    [Column("NROVEN_PERTENENCIA")]
    [Display(Name = "Nroven_Pertenencia")]
    public short? Nroven_Pertenencia { get; set;}

    [Column("VENDEDOR_PERTENENCIA")]
    [MaxLength(40)]
    [Display(Name = "Vendedor_Pertenencia")]
    public string? Vendedor_Pertenencia { get; set;}
    
    [Column("NROUSU")]
    [Display(Name = "Nrousu")]
    public short? Nrousu { get; set;}
    
    [Column("USUARIO")]
    [MaxLength(40)]
    [Display(Name = "Usuario")]
    public string? Usuario { get; set;}

    /// <summary>
    /// Nrodepori is the number and Deposito_Origen the text for the same column pair, while
    /// Nrodepstk below has no text column.
    /// </summary>
    [Column("NRODEPORI")]
    [Display(Name = "Nrodepori")]
    public short? Nrodepori { get; set;}
    
    [Column("DEPOSITO_ORIGEN")]
    [MaxLength(40)]
    [Display(Name = "Deposito_Origen")]
    public string? Deposito_Origen { get; set;}

    [Column("NUMSUC")]
    [Display(Name = "Numsuc")]
    public short Numsuc { get; set;}
    
    [Column("NRODEPSTK")]
    [Display(Name = "Nrodepstk")]
    public short? Nrodepstk { get; set;}

    [Column("APLICADO")]
    [Display(Name = "Aplicado")]
    public int? Aplicado { get; set;}

    [Column("REGIVA")]
    [Display(Name = "Regiva")]
    public short Regiva { get; set;}
    
    [Column("NROESTADO")]
    [Display(Name = "Nroestado")]
    public short? Nroestado { get; set;}
    
    [Column("ESTADO")]
    [MaxLength(40)]
    [Display(Name = "Estado")]
    public string? Estado { get; set;}
    
    [Column("FECVEN")]
    [Display(Name = "Fecven")]
    public DateTime? Fecven { get; set;}
    
    /// <summary>
    /// Moneda is required here but nullable in V_MOV_ART, so a value from that model needs a
    /// fallback before it is assigned to this one.
    /// </summary>
    [Column("MONEDA")]
    [Display(Name = "Moneda")]
    public short Moneda { get; set;}
    
    [Column("TASA")]
    [Display(Name = "Tasa")]
    public decimal? Tasa { get; set;}
    
    [Column("FECING")]
    [Display(Name = "Fecing")]
    public DateTime? Fecing { get; set;}
    
    /// <summary>
    /// Hora is a TimeSpan kept apart from the dates. A full timestamp comes from adding it to a
    /// date, e.g. a Fecing at midnight plus a Hora of 14:30 gives 14:30 that same day.
    /// </summary>
    [Column("HORA")]
    [Display(Name = "Hora")]
    public TimeSpan? Hora { get; set;}
}
