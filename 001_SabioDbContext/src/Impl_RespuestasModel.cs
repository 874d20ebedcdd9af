/*
 * Maps IMPL_RESPUESTAS rows onto Impl_RespuestasModel: one stored answer per question of an
 * implementation, keyed jointly by Implem and the text Pregunta. Besides the answer text, a row
 * keeps where the answer came from in Origen, a confirmation flag, and when and by whom it was
 * entered. The pair Aplicada and Aplicfec records in which database alias the answer was
 * configured and when.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPL_RESPUESTAS")]
[Descripcion("Una respuesta del relevamiento de una implementacion: la pregunta, lo que se contesto, de donde salio, si esta confirmada y en que base ya se configuro. Queda aunque la demo venza.")]
[ClavePrimaria("PK_IMPL_RESPUESTAS")]
[ClaveForanea("FK_IMPL_RESPUESTAS_IMPLEM", "IMPLEM", "IMPLEMENTACIONES", "NUMERO")]
public class Impl_RespuestasModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Implementación")]
	[Column("IMPLEM")]
	[Descripcion("DES: Implementacion a la que pertenece, IMPLEMENTACIONES.NUMERO.\nLBL: Implementacion")]
	[IsForeignKey(Tabla = "IMPLEMENTACIONES", Campo = "NUMERO")]
	public int Implem { get; set; }

	[IsPrimaryKey]
	[Required]
	[MaxLength(40)]
	[Display(Name = "Pregunta")]
	[Column("PREGUNTA")]
	[Descripcion("DES: Id de la pregunta en el cuestionario (stock.series).")]
	public string Pregunta { get; set; } = null!;

	/// <summary>
	/// Several choices share this one column, separated by semicolons, and each escaped character
	/// takes six characters. The 2000-character limit therefore counts the encoded form, not the
	/// visible text.
	/// </summary>
	[Required]
	[MaxLength(2000)]
	[Display(Name = "Respuesta")]
	[Column("RESPUESTA")]
	[Descripcion("DES: Lo que se contesto. Varias opciones van separadas por punto y coma; lo que no entra en ISO 8859-1 va como \\uXXXX.\nLBL: Respuesta")]
	public string Respuesta { get; set; } = null!;

	[Required]
	[MaxLength(10)]
	[Display(Name = "Origen")]
	[Column("ORIGEN")]
	[Defecto("'EQUIPO'")]
	[Descripcion("DES: De donde salio: BASE (de la base del cliente de la plantilla), FICHA (de su ficha), CLIENTE o EQUIPO.\nLBL: Origen")]
	public string Origen { get; set; } = null!;

	/// <summary>
	/// Confirmada is a nullable bool, so an unconfirmed answer may hold either false or null.
	/// </summary>
	[Display(Name = "Confirmada")]
	[Column("CONFIRMADA")]
	[Descripcion("TIP:BOOLEAN\nDES: Si esta confirmada con el cliente. Lo que sale de la base o de la ficha de otro cliente nace sin confirmar.\nLBL: Confirmada")]
	public bool? Confirmada { get; set; }

	[Required]
	[Display(Name = "Fecha")]
	[Column("FECHA")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando se contesto o se cambio.")]
	public DateTime Fecha { get; set; }

	[Display(Name = "Usuario")]
	[Column("USUARI")]
	[Descripcion("DES: Quien la cargo, USUARIOS.NUMERO. Vacio si entro desde el Playground o la landing.\nLBL: Usuario")]
	public short? Usuari { get; set; }

	/// <summary>
	/// Aplicada and Aplicfec are both nullable, so a row that was never applied holds null in each.
	/// The alias text allows at most 20 characters.
	/// </summary>
	[MaxLength(20)]
	[Display(Name = "Aplicada en")]
	[Column("APLICADA")]
	[Descripcion("DES: Base (alias) en la que esta respuesta ya quedo configurada. Vacio: falta. Se vacia cuando cambia la respuesta.\nLBL: Aplicada en")]
	public string? Aplicada { get; set; }

	[Display(Name = "Fecha de aplicada")]
	[Column("APLICFEC")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando quedo configurada.\nLBL: Fecha de aplicada")]
	public DateTime? Aplicfec { get; set; }
}
