using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Comprobantes de facturación, como los lee EstadisticasService (ventas emitidas: EMITIDO 'T',
/// TIPOCOM 86 a 95). Sus consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("FACTURACION")]
public class FacturacionModel
{
    [Display(Name = "Emitido")]
    [Column("EMITIDO")]
    public char? Emitido { get; set; }

    [Display(Name = "Tipo de comprobante")]
    [Column("TIPOCOM")]
    public short? Tipocom { get; set; }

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
