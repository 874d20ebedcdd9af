using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Tipos de domicilio de cobranza, como los lee CuentasService (ObtenerLookupsABMAsync); TIPDIRMAN marca los que se listan primero.
/// </summary>
[Table("MA_GE_TIP_DIR")]
public class MA_GE_TIP_DIRModel
{
    [IsPrimaryKey][Display(Name = "Código")][Column("TIPDIRCOD")]
    public string TIPDIRCOD { get; set; }

    [Display(Name = "Detalle")][Column("TIPDETALL")]
    public string? TIPDETALL { get; set; }

    [Display(Name = "Manual")][Column("TIPDIRMAN")]
    public bool TIPDIRMAN { get; set; }
}
