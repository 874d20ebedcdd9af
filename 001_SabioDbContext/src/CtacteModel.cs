using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Renglones de cuenta corriente por tercero, como los lee ConsultaCtaCteService (saldo total de
/// las cuentas): SUBTOT marca el renglón de subtotal, CANJEADO el canjeado (0 = no), TERCERO es
/// la cuenta (CUENTAS.NUMINT) y TOTAL su importe. Sus consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("CTACTE")]
public class CtacteModel
{
    [Display(Name = "Subtotal")]
    [Column("SUBTOT")]
    public bool Subtot { get; set; }

    [Display(Name = "Canjeado")]
    [Column("CANJEADO")]
    public short Canjeado { get; set; }

    [Display(Name = "Tercero")]
    [Column("TERCERO")]
    public int Tercero { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal Total { get; set; }
}
