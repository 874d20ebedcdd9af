/*
 * Maps INDICES_INFLACION, which holds one decimal index value per year and month.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INDICES_INFLACION")][Descripcion("Son los indices de inflacion para el informe de ajuste por inflacion.")]
[ClavePrimaria("PK_INDICES_INFLACION")]
public class Indices_InflacionModel
{
    /// <summary>
    /// Ano and Mes both carry IsPrimaryKey and together form a composite key, so each year and
    /// month pair appears at most once.
    /// </summary>
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Año")][Column("ANO")]
    public int Ano { get; set; }

    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Mes")][Column("MES")]
    public int Mes { get; set; }

    /// <summary>
    /// Required and non-nullable, using the MONTOS6 Firebird type rather than the MONTOS type seen
    /// on other amounts.
    /// </summary>
    [Required][Firebird("MONTOS6")][Display(Name="Indice")][Column("INDICE")]
    public decimal Indice { get; set; }
}
