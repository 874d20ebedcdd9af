using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Movimientos de venta por operación, como los lee EstadisticasService: OPERAC es la operación
/// (MOVNOCONTABLES.NUMINT) y CTACTE la cuenta (CUENTAS.NUMINT). Sus consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("MOVIMIENTOS")]
public class MovimientosModel
{
    [Display(Name = "Operación")]
    [Column("OPERAC")]
    public int Operac { get; set; }

    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    [Display(Name = "Cancelado")]
    [Column("CANCELADO")]
    public char? Cancelado { get; set; }

    [Display(Name = "Compra")]
    [Column("COMPRA")]
    public char? Compra { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Cuenta corriente")]
    [Column("CTACTE")]
    public int? Ctacte { get; set; }

    [Display(Name = "Vendedor")]
    [Column("VENDEDOR")]
    public int? Vendedor { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal? Total { get; set; }
}
