/*
 * Maps the V_MOVEGRESAR_A_ENTREGAR view, one row per pending outgoing line that is still to be
 * delivered. It is keyless, so the rows are read untracked and never saved. Its shape matches the
 * ingresar model, except that the one-character type column is TIPREC instead of TIPREST.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext;

/// <summary>
/// Pending lines of vouchers still to be delivered (egresar), read by NoConStockDetalleService.
/// Saldo comes as a whole number.
/// </summary>
[Keyless]
[Table("V_MOVEGRESAR_A_ENTREGAR")]
public class V_MovEgresar_a_entregarAModel {
    [MaxLength(20)]
    [Display(Name = "Artículo")]
    [Column("ARTIC")]
    public string? Artic { get; set; }

    [Display(Name = "Depósito")]
    [Column("DEPNRO")]
    public short? Depnro { get; set; }

    [MaxLength(1)]
    [Display(Name = "Tiprec")]
    [Column("TIPREC")]
    public string? Tiprec { get; set; }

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
    /// Saldo is an int, so a NULL in the view cannot be read into it.
    /// </summary>
    [Display(Name = "Saldo")]
    [Column("SALDO")]
    public int Saldo { get; set; }
}
