/*
 * Maps rows of the view V_STKING to a keyless, query-only EF Core entity with the same seven
 * columns and types as V_StkegrModel. EF Core treats the two as unrelated types, so shared
 * handling needs a common projection.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_STKING")]
public class V_StkingModel {
    [MaxLength(20)]
    [Display(Name = "Código")]
    [Column("CODART")]
    public string Codart { get; set; } = null!;

    [Display(Name = "Depósito")]
    [Column("DEPOSI")]
    public short Deposi { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Asient and Reglon are non-nullable ints. Without a key, nothing makes their pair unique per
    /// row.
    /// </summary>
    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Renglón")]
    [Column("REGLON")]
    public int Reglon { get; set; }

    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public decimal? Saldo { get; set; }

    [MaxLength(2)]
    [Display(Name = "Tipo_Mov")]
    [Column("TIPO_MOV")]
    public string Tipo_Mov { get; set; } = null!;
}
