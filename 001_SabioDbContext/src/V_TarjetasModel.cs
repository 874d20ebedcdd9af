/*
 * Maps each row of the V_TARJETAS view onto a read-only Entity Framework Core type. [Keyless]
 * gives it no key, so it can be queried but is never tracked for updates. [Column] ties every
 * property to its upper-case view column, and [MaxLength] and [Display] supply length limits and
 * UI labels. Disabling nullable annotations leaves the string properties unmarked, so any of them
 * may hold null.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la vista V_TARJETAS que consolida las tarjetas/cuponeras de las cajas.
/// </summary>
[Keyless]
[Table("V_TARJETAS")]
public class V_TarjetasModel
{
    /// <summary>
    /// Non-nullable value properties such as this one, Tarjet, Cuenta, Asient, Reglon, Numest,
    /// Fecha, Ctacte, Numsuc and Nrocaj need a value in every row; a NULL in those columns makes
    /// materialization fail.
    /// </summary>
    [Display(Name = "Nro.Interno")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Display(Name = "Tarjet")]
    [Column("TARJET")]
    public short Tarjet { get; set; }

    /// <summary>
    /// Tipcup, Monto, Tiptar, Movcaj and Presup are nullable, so a missing value arrives as null
    /// rather than an error.
    /// </summary>
    [Display(Name = "Tipcup")]
    [Column("TIPCUP")]
    public short? Tipcup { get; set; }

    [MaxLength(50)]
    [Display(Name = "Numtar")]
    [Column("NUMTAR")]
    public string Numtar { get; set; }

    [MaxLength(50)]
    [Display(Name = "Autori")]
    [Column("AUTORI")]
    public string Autori { get; set; }

    [Display(Name = "Monto")]
    [Column("MONTO")]
    public decimal? Monto { get; set; }

    [MaxLength(20)]
    [Display(Name = "Tippag")]
    [Column("TIPPAG")]
    public string Tippag { get; set; }

    [MaxLength(40)]
    [Display(Name = "Titula")]
    [Column("TITULA")]
    public string Titula { get; set; }

    /// <summary>
    /// Display names may differ from column names, as here with an accented label; only [Column]
    /// decides which view column is read.
    /// </summary>
    [MaxLength(40)]
    [Display(Name = "Teléfono")]
    [Column("TELEFO")]
    public string Telefo { get; set; }

    [Display(Name = "Tiptar")]
    [Column("TIPTAR")]
    public short? Tiptar { get; set; }

    [MaxLength(40)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string Descri { get; set; }

    [MaxLength(12)]
    [Display(Name = "Ctacon")]
    [Column("CTACON")]
    public string Ctacon { get; set; }

    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public int Cuenta { get; set; }

    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Renglón")]
    [Column("REGLON")]
    public short Reglon { get; set; }

    [Display(Name = "Numest")]
    [Column("NUMEST")]
    public short Numest { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nomest")]
    [Column("NOMEST")]
    public string Nomest { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    [MaxLength(3)]
    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string Compro { get; set; }

    [MaxLength(302)]
    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string Nrocom { get; set; }

    [Display(Name = "Movcaj")]
    [Column("MOVCAJ")]
    public int? Movcaj { get; set; }

    [Display(Name = "Presup")]
    [Column("PRESUP")]
    public int? Presup { get; set; }

    [Display(Name = "Cta.Cte.")]
    [Column("CTACTE")]
    public int Ctacte { get; set; }

    [Display(Name = "Numsuc")]
    [Column("NUMSUC")]
    public short Numsuc { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nomcaj")]
    [Column("NOMCAJ")]
    public string Nomcaj { get; set; }

    [Display(Name = "Nrocaj")]
    [Column("NROCAJ")]
    public short Nrocaj { get; set; }
}
