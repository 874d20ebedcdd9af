#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla SINPS: los movimientos que el organismo informa por entidad, subentidad y
/// modalidad, con el CUIT del contribuyente (columnas según el control de CUITs de Impuestos que la lee).
/// </summary>
[Keyless]
[Table("SINPS")]
public class SinpsModel
{
    [Display(Name = "Entidad")]
    [Column("SINPENTIDADID")]
    public int? Sinpentidadid { get; set; }

    [Display(Name = "Subentidad")]
    [Column("SINPSUBENTIDADID")]
    public int? Sinpsubentidadid { get; set; }

    [Display(Name = "Modalidad")]
    [Column("SINPMODALIDADID")]
    public int? Sinpmodalidadid { get; set; }

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateOnly? Fecha { get; set; }

    [Display(Name = "Contribuyente")]
    [Column("CONTRIBUYENTE")]
    [StringLength(20)]
    public string Contribuyente { get; set; }

    [Display(Name = "Borrado")]
    [Column("ISDELETED")]
    public bool Isdeleted { get; set; }
}
