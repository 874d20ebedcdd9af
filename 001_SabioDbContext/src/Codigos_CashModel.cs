/*
 * Maps the CODIGOS_CASH table: a text code of up to 10 characters is the primary key, and an
 * optional name holds up to 40 characters.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace SabioDbContext;

[Table("CODIGOS_CASH")]
[ClavePrimaria("PK_CODIGOS_CASH")]
public class Codigos_CashModel
{
	[IsPrimaryKey]
	[Required]
	[MaxLength(10)]
	[Column("CODIGO")]
	[Display(Name = "Código")]
	public string Codigo { get; set; }

	[MaxLength(40)]
	[Column("NOMBRE")]
	[Display(Name = "Nombre")] 
	public string Nombre { get; set; }
}
