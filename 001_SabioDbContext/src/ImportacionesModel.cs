/*
 * Maps IMPORTACIONES rows onto ImportacionesModel, the header of an import definition that can be
 * reused. Numero is the only key, Nombre and Descri are required text, and the remaining columns
 * are optional.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPORTACIONES")]
[Descripcion("Cabecera de definicion de importaciones , que se definen y se ejecutan de manera recurrente. por ejemplo las actualizaciones de precios desde excel de proveedores.")]
[ClavePrimaria("PK_IMPORTACIONES")]
public class ImportacionesModel
{
	[IsPrimaryKey][Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public int Numero { get; set; }
	/// <summary>
	/// Nombre and Descri are required and start as null, despite their non-nullable types, until
	/// assigned. Their limits are 50 and 250 characters.
	/// </summary>
	[Required][MaxLength(50)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string Nombre { get; set; } = null!;
	[Required][MaxLength(250)]
	[Display(Name = "Descripción")]
	[Column("DESCRI")]
	public string Descri { get; set; } = null!;
	[Display(Name = "Sistema")]
	[Column("SISTEMA")]
	public short? Sistema { get; set; }
	[Display(Name = "Tiprep")]
	[Column("TIPREP")]
	public int? Tiprep { get; set; }
	[Display(Name = "Ultimp")]
	[Column("ULTIMP")]
	public DateTime? Ultimp { get; set; }
	/// <summary>
	/// Sqlfin allows up to 10240 characters, the widest column in this class, while Separa allows
	/// 100.
	/// </summary>
	[MaxLength(10240)]
	[Display(Name = "Sqlfin")]
	[Column("SQLFIN")]
	public string? Sqlfin { get; set; }
	[MaxLength(100)]
	[Display(Name = "Separa")]
	[Column("SEPARA")]
	public string? Separa { get; set; }
	[Display(Name = "Tipvar")]
	[Column("TIPVAR")]
	public int? Tipvar { get; set; }
}
