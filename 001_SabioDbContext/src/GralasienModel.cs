using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Renglones por cuenta de los asientos, como los lee CobrosPagosService (comprobantes pendientes
/// de aplicar): CUENTA es la cuenta, ASIENT el asiento y DESFIN la fecha de desafectación. Sus
/// consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("GRALASIEN")]
public class GralasienModel
{
    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public short Cuenta { get; set; }

    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Fecha de desafectación")]
    [Column("DESFIN")]
    public DateTime? Desfin { get; set; }

    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string? Codigo { get; set; }

    [Display(Name = "Estado")]
    [Column("ESTADO")]
    public int? Estado { get; set; }

    [Display(Name = "Signo")]
    [Column("SIGNO")]
    public string? Signo { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal? Total { get; set; }
}
