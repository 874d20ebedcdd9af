/*
 * Maps the AREAS table of user areas, which is informational only, with a short NUMERO key and a
 * required name of up to 40 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("AREAS")]
[Descripcion("Areas de los usuarios. Solo informativo.")]
[ClavePrimaria("PK_AREAS")]
public class AreasModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	public short Numero { get; set; }

	[Required]
	[MaxLength(40)]
	[Display(Name = "Nombre")]
	[Column("NOMBRE")]
	public string Nombre { get; set; }

}
