/*
 * Reads V_MOVCONTABLES_SALDOS rows through EF Core without a key, so they are query-only. Asient
 * and Forpag are non-nullable, so a NULL in either stops the row from being read, while the three
 * amounts may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

[Keyless]
[Table("V_MOVCONTABLES_SALDOS")]
public class V_Movcontables_SaldosModel
{
    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Forpag")]
    [Column("FORPAG")]
    public short Forpag { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal? Total { get; set; }

    [Display(Name = "Aplica")]
    [Column("APLICA")]
    public decimal? Aplica { get; set; }

    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public decimal? Saldo { get; set; }
}
