using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace SabioDbContext;

/// <summary>
/// Son los codigos de variables usadas en formulas de calculo de retenciones en ordenes de pago.
/// </summary>
[Table("CODIGOS_RETENCIONES")]
[Descripcion("Son los codigos de variables usadas en formulas de calculo de retenciones en ordenes de pago.")]
[ClavePrimaria("PK_CODIGOS_RETENCIONES")]
public class Codigos_RetencionesModel
{
	/// <summary>
	/// Text key of at most 20 characters, naming a variable used in payment-order withholding
	/// formulas.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[MaxLength(20)]
	[Column("CODIGO")]
	[Display(Name = "Código")]
	public string Codigo { get; set; }

	/// <summary>
	/// Optional description, up to 40 characters.
	/// </summary>
	[MaxLength(40)]
	[Column("DESCRI")]
	[Display(Name = "Descripción")]
	public string Descri { get; set; }
}
