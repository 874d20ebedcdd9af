/*
 * Maps rows of the INDICADORES_KPI table to an entity through data-annotation and custom
 * attributes. Each row is keyed by NUMINT and points, through INDICA, to a row of INDICADORES.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INDICADORES_KPI")][Descripcion("Son los valores de KPI de los indicadores definidos.")]
[ClavePrimaria("PK_INDICADORES_KPI")]
[ClaveForanea("FK_INDICADORES_KPI_INDICA", "INDICA", "INDICADORES", "NUMERO")]
public class Indicadores_KpiModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Nro.Interno")][Column("NUMINT")]
    public int Numint { get; set; }

    /// <summary>
    /// Not nullable, so every KPI row carries an indicator number. The class-level foreign key ties
    /// it to INDICADORES.NUMERO.
    /// </summary>
    [IsForeignKey(Tabla="INDICADORES", Campo="NUMERO")][Display(Name="Indica")][Column("INDICA")]
    public int Indica { get; set; }

    [Display(Name="Fecha")][Column("FECHA")]
    public DateTime? Fecha { get; set; }

    [Display(Name="Hora")][Column("HORA")]
    public TimeSpan? Hora { get; set; }

    [Display(Name="Estaok")][Column("ESTAOK")]
    public short? Estaok { get; set; }

    [MaxLength(1024)][Display(Name="Observación")][Column("OBSERV")]
    public string? Observ { get; set; }

    /// <summary>
    /// Minimo, Maximo and Valor share the MONTOS Firebird type and are all nullable, so a row may
    /// hold any subset of them.
    /// </summary>
    [Firebird("MONTOS")][Display(Name="Minimo")][Column("MINIMO")]
    public decimal? Minimo { get; set; }

    [Firebird("MONTOS")][Display(Name="Maximo")][Column("MAXIMO")]
    public decimal? Maximo { get; set; }

    [Firebird("MONTOS")][Display(Name="Valor")][Column("VALOR")]
    public decimal? Valor { get; set; }
}
