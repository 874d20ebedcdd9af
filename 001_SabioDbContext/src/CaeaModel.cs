/*
 * Maps CAEA, one row per Periodo and Orden pair. Each row holds a code of up to 40 characters, its
 * from, to, limit and processing dates, an observation of up to 4096 characters and a Sinmov flag.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

[Table("CAEA")]
[Descripcion("Son los CAEA solicitados a ARCA para poder emitir comprobantes electronicos offline.")]
[ClavePrimaria("PK_CAEA")]
public class CaeaModel
{
    [IsPrimaryKey, Required]
    [Display(Name = "Periodo")]
    [Column("PERIODO")]
    public int Periodo { get; set; }

    [IsPrimaryKey, Required]
    [Display(Name = "Orden")]
    [Column("ORDEN")]
    public short Orden { get; set; }

    [MaxLength(40)]
    [Display(Name = "Caea")]
    [Column("CAEA")]
    public string? Caea { get; set; }

    [Display(Name = "Fecdesde")]
    [Column("FECDESDE")]
    public DateTime? Fecdesde { get; set; }

    [Display(Name = "Fechasta")]
    [Column("FECHASTA")]
    public DateTime? Fechasta { get; set; }

    [Display(Name = "Fectope")]
    [Column("FECTOPE")]
    public DateTime? Fectope { get; set; }

    /// <summary>
    /// Fecproceso is the only date here marked with the Firebird TIMESTAMP type. In Firebird that
    /// type holds both date and time.
    /// </summary>
    [Display(Name = "Fecproceso")]
    [Column("FECPROCESO")] [Firebird("TIMESTAMP")]
    public DateTime? Fecproceso { get; set; }

    [MaxLength(4096)]
    [Display(Name = "Observa")]
    [Column("OBSERVA")]
    public string? Observa { get; set; }

    /// <summary>
    /// Sinmov is a nullable bool, so null is distinct from false.
    /// </summary>
    [Display(Name = "Sinmov")]
    [Column("SINMOV")] [Descripcion("TIP:Boolean")]
    public bool? Sinmov { get; set; }
}
