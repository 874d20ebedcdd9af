/*
 * Maps INDICADORES_SERIES rows. Each is a named value keyed by NUMINT and hung under one
 * INDICADORES_KPI row through NROKPI, so one KPI can own several series entries.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INDICADORES_SERIES")][Descripcion("Son los valores de las series de los indicadores definidos.")]
[ClavePrimaria("PK_INDICADORES_SERIES")]
[ClaveForanea("FK_INDICADORES_SERIES_NROKPI", "NROKPI", "INDICADORES_KPI", "NUMINT")]
public class Indicadores_SeriesModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Nro.Interno")][Column("NUMINT")]
    public int Numint { get; set; }

    [IsForeignKey(Tabla="INDICADORES_KPI", Campo="NUMINT")][Display(Name="Nrokpi")][Column("NROKPI")]
    public int Nrokpi { get; set; }

    /// <summary>
    /// Required in the database, but the null! initialiser only silences the compiler: a new
    /// instance holds null until Nombre is assigned.
    /// </summary>
    [Required][MaxLength(250)][Display(Name="Nombre")][Column("NOMBRE")]
    public string Nombre { get; set; } = null!;

    [Firebird("MONTOS")][Display(Name="Valor")][Column("VALOR")]
    public decimal? Valor { get; set; }

    [Display(Name="Orden")][Column("ORDEN")]
    public int? Orden { get; set; }
}
