/*
 * Maps UNIDADES rows to a unit-of-measure record keyed by a short Numero, with an optional name of
 * up to 40 characters and an optional short Regiva code.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("UNIDADES")]
[Descripcion("Maestro de unidades de medida de los articulos. Ejemplo unidad, kilo, litro, etc.")]
[ClavePrimaria("PK_UNIDADES")]
public class UnidadesModel
{
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public short Numero { get; set; }

    [MaxLength(40)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    /// <summary>
    /// Regiva is nullable, so a unit can exist without this code.
    /// </summary>
    [Display(Name = "Cod.AFIP.")]
    [Column("REGIVA")]
    [Descripcion("LBL:Cod.AFIP.")]
    public short? Regiva { get; set; }

}
