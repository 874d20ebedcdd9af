/*
 * Maps the V_MOVINGRESAR_A_ENTREGAR view, the incoming counterpart of V_MOVEGRESAR_A_ENTREGAR, and
 * is keyless, so the rows are only read. Code that handles both views has to use Tiprest here
 * where the other model has Tiprec.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

/// <summary>
/// Pending lines of vouchers still to be delivered (ingresar), read by NoConStockDetalleService.
/// Saldo comes as a whole number.
/// </summary>
[Keyless]
[Table("V_MOVINGRESAR_A_ENTREGAR")]
public class V_MovIngresar_a_entregarAModel {
    [MaxLength(20)]
    [Display(Name = "Artículo")]
    [Column("ARTIC")]
    public string? Artic { get; set; }

    [Display(Name = "Depósito")]
    [Column("DEPNRO")]
    public short? Depnro { get; set; }

    /// <summary>
    /// MaxLength(1) limits this to a single-character code or null.
    /// </summary>
    [MaxLength(1)]
    [Display(Name = "Tiprest")]
    [Column("TIPREST")]
    public string? Tiprest { get; set; }

    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string? Compro { get; set; }

    [Display(Name = "Número")]
    [Column("NROCOM")]
    public string? Nrocom { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    /// <summary>
    /// Saldo is a non-nullable int, the same as in the egresar model, so a NULL here cannot be
    /// read.
    /// </summary>
    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public int Saldo { get; set; }
}
