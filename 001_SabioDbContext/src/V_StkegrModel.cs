/*
 * Maps rows of the view V_STKEGR to a keyless, query-only EF Core entity. Its seven columns and
 * types match V_StkingModel exactly.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_STKEGR")]
public class V_StkegrModel {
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

    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Renglón")]
    [Column("REGLON")]
    public int Reglon { get; set; }

    /// <summary>
    /// Saldo is nullable, so a NULL balance arrives as null, not 0.
    /// </summary>
    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public decimal? Saldo { get; set; }

    [MaxLength(2)]
    [Display(Name = "Tipo_Mov")]
    [Column("TIPO_MOV")]
    public string Tipo_Mov { get; set; } = null!;
}
