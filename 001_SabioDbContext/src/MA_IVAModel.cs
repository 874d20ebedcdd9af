using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Tipos de IVA del formulario de cuentas, como los lee CuentasService (ObtenerLookupsABMAsync): código y descripción.
/// </summary>
[Table("MA_IVA")]
public class MA_IVAModel
{
    [IsPrimaryKey][Display(Name = "Código")][Column("IVACODIGO")]
    public string IVACODIGO { get; set; }

    [Display(Name = "Descripción")][Column("IVADESCRI")]
    public string? IVADESCRI { get; set; }
}
