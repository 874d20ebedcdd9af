using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Rubros del plan de cuentas (MA_GE_PLA.PLANRUB), como los leen CuentasService (ObtenerLookupsABMAsync) y su SQL del plan.
/// </summary>
[Table("Sistema_MA_GE_RUB")]
public class Sistema_MA_GE_RUBModel
{
    [IsPrimaryKey][Display(Name = "Código")][Column("RUBCODIGO")]
    public string RUBCODIGO { get; set; }

    [Display(Name = "Descripción")][Column("RUBDESCRI")]
    public string? RUBDESCRI { get; set; }
}
