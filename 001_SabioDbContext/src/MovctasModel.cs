using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Movimientos por contrapartida, como los lee CrmCobrosService (saldo vencido de una cuenta):
/// CONTRAC es la cuenta (CUENTAS.NUMINT), VENCTO el vencimiento y COMPRANT el código del
/// comprobante. Sus consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("MOVCTAS")]
public class MovctasModel
{
    [Display(Name = "Contrapartida")]
    [Column("CONTRAC")]
    public int? Contrac { get; set; }

    [Display(Name = "Vencimiento")]
    [Column("VENCTO")]
    public DateTime? Vencto { get; set; }

    [Display(Name = "Comprobante")]
    [Column("COMPRANT")]
    public string? Comprant { get; set; }

    [Display(Name = "Debe")]
    [Column("DEBE")]
    public decimal? Debe { get; set; }

    [Display(Name = "Haber")]
    [Column("HABER")]
    public decimal? Haber { get; set; }
}
