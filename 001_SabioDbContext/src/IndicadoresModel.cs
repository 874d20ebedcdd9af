/*
 * Maps INDICADORES rows onto IndicadoresModel: one indicator for the customizable dashboards,
 * keyed by Numero, with every other column optional.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("INDICADORES")]
[Descripcion("Son los indicadores de los tableros personalizables.")]
[ClavePrimaria("PK_INDICADORES")]
public class IndicadoresModel
{
	[IsPrimaryKey][Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public int Numero { get; set; }
	[MaxLength(100)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string? Nombre { get; set; }
	[Display(Name = "Tipo")]
	[Column("TIPO")]
	public short? Tipo { get; set; }
	[MaxLength(1024)]
	[Display(Name = "Descripción")]
	[Column("DESCRI")]
	public string? Descri { get; set; }
	[Display(Name = "Frecuencia")]
	[Column("FRECUE")]
	[Descripcion("LBL:Frecuencia")]
	public short? Frecue { get; set; }
	/// <summary>
	/// Parado is a nullable bool, so it has three states, and null is distinct from false.
	/// </summary>
	[Display(Name = "Parado")]
	[Column("PARADO")]
	[Descripcion("TIP:Boolean")]
	public bool? Parado { get; set; }
	/// <summary>
	/// Query allows up to 10240 characters and is nullable, like every column here apart from
	/// Numero.
	/// </summary>
	[MaxLength(10240)]
	[Display(Name = "Query")]
	[Column("QUERY")]
	public string? Query { get; set; }
}
