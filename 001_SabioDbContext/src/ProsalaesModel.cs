using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Aplicaciones de cobros y pagos, como las lee CobrosPagosService: DESTI es el asiento al que se
/// aplica, ORIGEN el que aplica, APLICADO lo aplicado y Z marca la aplicación mostrada (1) o
/// vigente (0 o nulo). Sus consultas no nombran una clave. Nombres de tabla y columnas como los
/// escribe su SQL.
/// </summary>
[Keyless]
[Table("Prosalaes")]
public class ProsalaesModel
{
    [Display(Name = "Cuenta")]
    [Column("cuenta")]
    public short? Cuenta { get; set; }

    [Display(Name = "Asiento")]
    [Column("asient")]
    public int Asient { get; set; }

    [Display(Name = "Cargo")]
    [Column("cargo")]
    public int? Cargo { get; set; }

    [Display(Name = "Z")]
    [Column("z")]
    public int? Z { get; set; }

    [Display(Name = "Destino")]
    [Column("desti")]
    public int? Desti { get; set; }

    [Display(Name = "Origen")]
    [Column("origen")]
    public int? Origen { get; set; }

    [Display(Name = "Aplicado")]
    [Column("aplicado")]
    public decimal? Aplicado { get; set; }

    [Display(Name = "Total")]
    [Column("total")]
    public decimal? Total { get; set; }

    [Display(Name = "Lista de comprobantes")]
    [Column("listacom")]
    public string? ListaCom { get; set; }

    [Display(Name = "Comprobante")]
    [Column("compro")]
    public string? Compro { get; set; }

    [Display(Name = "Estado")]
    [Column("estado")]
    public int? Estado { get; set; }

    [Display(Name = "Baja")]
    [Column("baja")]
    public short? Baja { get; set; }

    [Display(Name = "Número de comprobante")]
    [Column("numcom")]
    public string? Numcom { get; set; }

    [Display(Name = "Recibo")]
    [Column("recibo")]
    public string? Recibo { get; set; }

    [Display(Name = "Fecha del comprobante")]
    [Column("feccom")]
    public DateTime? Feccom { get; set; }

    [Display(Name = "Monto de la boleta")]
    [Column("mboleta")]
    public decimal? Mboleta { get; set; }

    [Display(Name = "Tasa de la boleta")]
    [Column("tasab")]
    public decimal? Tasab { get; set; }

    [Display(Name = "Monto de la factura")]
    [Column("montfa")]
    public decimal? Montfa { get; set; }

    [Display(Name = "Tasa de la factura")]
    [Column("tasaf")]
    public decimal? Tasaf { get; set; }
}
