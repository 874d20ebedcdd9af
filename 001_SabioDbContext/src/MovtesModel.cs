#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla MOVTES: los movimientos del libro de banco imputados a una cuenta del plan
/// (asiento, cuenta corriente, cuenta contable, sucursal, fecha, comprobante y monto). La consulta de
/// percepciones solo la lee, por eso no lleva clave.
/// </summary>
[Keyless]
[Table("MOVTES")]
public class MovtesModel
{
    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Cta.Cte.")]
    [Column("NUMINT")]
    public int Numint { get; set; }

    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public string Cuenta { get; set; }

    [Display(Name = "Sucursal")]
    [Column("SUCURS")]
    public short Sucurs { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }

    [MaxLength(3)]
    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string Compro { get; set; }

    [Display(Name = "Nrocom")]
    [Column("NROCOM")]
    public string Nrocom { get; set; }

    [Display(Name = "Monto")]
    [Column("MONTO")]
    public decimal? Monto { get; set; }
}
