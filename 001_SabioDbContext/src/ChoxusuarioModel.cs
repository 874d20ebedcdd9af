/*
 * Maps the CHOXUSUARIO link table, which pairs drivers from CHOFERES with users from USUARIOS. The
 * two columns form a composite primary key, so a given driver and user are linked at most once.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace SabioDbContext;

[Table("CHOXUSUARIO")]
[ClavePrimaria("PK_CHOXUSUARIO")]
[ClaveForanea("FK_CHOXUSUARIO_CHOFER", "CHOFER", "CHOFERES", "NUMERO")]
[ClaveForanea("FK_CHOXUSUARIO_USUARIO", "USUARIO", "USUARIOS", "NUMERO")]
public class ChoxusuarioModel
{
	[IsPrimaryKey]
	[Required]
	[Column("CHOFER")]
	[Display(Name = "Chofer")]
	[IsForeignKey(Tabla = "CHOFERES", Campo = "NUMERO")]
	public short Chofer { get; set; }

	/// <summary>
	/// Both key parts are short.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Column("USUARIO")]
	[Display(Name = "Usuario")]
	[IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
	public short Usuario { get; set; }
}
