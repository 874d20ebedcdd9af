using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Bonificaciones/descuentos de cuentas, como las lee CuentasService (CompletarNombresAsync):
/// NUMINT es el número que guarda la cuenta en BONIFI y DESCRIP su descripción.
/// </summary>
[Table("BonifiDescu")]
public class BonifiDescuModel
{
    [IsPrimaryKey][Display(Name = "Número")][Column("NUMINT")]
    public int NUMINT { get; set; }

    [Display(Name = "Descripción")][Column("DESCRIP")]
    public string? DESCRIP { get; set; }
}
