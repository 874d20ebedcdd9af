using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Renglones por cuenta de los asientos, como los lee CobrosPagosService (comprobantes pendientes
/// de aplicar): CUENTA es la cuenta, ASIENT el asiento y DESFIN la fecha de desafectación. Sus
/// consultas no nombran una clave. Nombres de tabla y columnas como los escribe su SQL.
/// </summary>
[Keyless]
[Table("Gralasien")]
public class GralasienModel
{
    [Display(Name = "Cuenta")]
    [Column("cuenta")]
    public short Cuenta { get; set; }

    [Display(Name = "Asiento")]
    [Column("asient")]
    public int Asient { get; set; }

    [Display(Name = "Fecha")]
    [Column("fecha")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Fecha de desafectación")]
    [Column("desfin")]
    public DateTime? Desfin { get; set; }

    [Display(Name = "Código")]
    [Column("codigo")]
    public string? Codigo { get; set; }

    [Display(Name = "Estado")]
    [Column("estado")]
    public int? Estado { get; set; }

    [Display(Name = "Signo")]
    [Column("signo")]
    public string? Signo { get; set; }

    [Display(Name = "Total")]
    [Column("total")]
    public decimal? Total { get; set; }

    [Display(Name = "Descripción")]
    [Column("despro")]
    public string? Despro { get; set; }
}
