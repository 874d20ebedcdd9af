using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Tipos de inscripción en Ingresos Brutos, como los lee CuentasService (lookups y padrón IIBB por CUIT).
/// </summary>
[Table("MA_IIBB")]
public class MA_IIBBModel
{
    [IsPrimaryKey][Display(Name = "Código")][Column("IIBBCODIGO")]
    public int IIBBCODIGO { get; set; }

    [Display(Name = "Descripción")][Column("IIBBDESCRI")]
    public string? IIBBDESCRI { get; set; }
}
