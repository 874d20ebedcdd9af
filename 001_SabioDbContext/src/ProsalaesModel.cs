using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Aplicaciones de cobros y pagos, como las lee CobrosPagosService: DESTI es el asiento al que se
/// aplica, ORIGEN el que aplica, APLICADO lo aplicado y Z marca la aplicación mostrada (1) o
/// vigente (0 o nulo). Sus consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("PROSALAES")]
public class ProsalaesModel
{
    [Display(Name = "Cuenta")]
    [Column("CUENTA")]
    public short? Cuenta { get; set; }

    [Display(Name = "Asiento")]
    [Column("ASIENT")]
    public int Asient { get; set; }

    [Display(Name = "Cargo")]
    [Column("CARGO")]
    public int? Cargo { get; set; }

    [Display(Name = "Z")]
    [Column("Z")]
    public int? Z { get; set; }

    [Display(Name = "Destino")]
    [Column("DESTI")]
    public int? Desti { get; set; }

    [Display(Name = "Origen")]
    [Column("ORIGEN")]
    public int? Origen { get; set; }

    [Display(Name = "Aplicado")]
    [Column("APLICADO")]
    public decimal? Aplicado { get; set; }

    [Display(Name = "Total")]
    [Column("TOTAL")]
    public decimal? Total { get; set; }

    [Display(Name = "Lista de comprobantes")]
    [Column("LISTACOM")]
    public string? ListaCom { get; set; }

    [Display(Name = "Comprobante")]
    [Column("COMPRO")]
    public string? Compro { get; set; }

    [Display(Name = "Estado")]
    [Column("ESTADO")]
    public int? Estado { get; set; }

    [Display(Name = "Baja")]
    [Column("BAJA")]
    public short? Baja { get; set; }
}
