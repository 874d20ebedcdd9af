using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Tipos de retención, como los lee CuentasService (ObtenerLookupsABMAsync): código y nombre.
/// </summary>
[Table("Mov_MA_GE_RET")]
public class Mov_MA_GE_RETModel
{
    [IsPrimaryKey][Display(Name = "Código")][Column("RETCODIGO")]
    public string RETCODIGO { get; set; }

    [Display(Name = "Nombre")][Column("RETNOMBRE")]
    public string? RETNOMBRE { get; set; }
}
