using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Renglones de cuenta corriente por tercero, como los lee ConsultaCtaCteService (saldo total de
/// las cuentas): SUBTOT marca el renglón de subtotal, CANJEADO el canjeado (0 = no), TERCERO es
/// la cuenta (CUENTAS.NUMINT) y TOTAL su importe. Sus consultas no nombran una clave.
/// La consulta de vencimientos lee además cada documento (IDEFACT) con su tipo (V ventas, C compras,
/// O otros), cliente, emisión y lo cobrado y acreditado.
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

    [Display(Name = "Documento")]
    [Column("IDEFACT")]
    public int? Idefact { get; set; }

    [MaxLength(1)]
    [Display(Name = "Tipo")]
    [Column("TIPO")]
    public string? Tipo { get; set; }

    [Display(Name = "Cliente")]
    [Column("CODCLIE")]
    public int? Codclie { get; set; }

    [Display(Name = "Emisión")]
    [Column("EMISION")]
    public DateTime Emision { get; set; }

    [Display(Name = "Importe")]
    [Column("IMPORTE")]
    public decimal? Importe { get; set; }

    [Display(Name = "Cobro")]
    [Column("COBRO")]
    public decimal? Cobro { get; set; }

    [Display(Name = "Nota de crédito")]
    [Column("NOTACR")]
    public decimal? Notacr { get; set; }
}
