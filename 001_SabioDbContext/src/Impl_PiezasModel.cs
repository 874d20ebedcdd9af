/*
 * Maps IMPL_PIEZAS rows onto Impl_PiezasModel: one row per catalogue piece within an
 * implementation, keyed jointly by Implem and the text Pieza. A row holds three separate concerns:
 * the piece's state in a client database (Estado with Base), whether the client takes it (Lleva
 * with Origen), and the outcome of its test (Prueba with Pruebafec). Fecha and Usuari record the
 * last change.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPL_PIEZAS")]
[Descripcion("Una pieza del catalogo (tienda B2B, numeros de serie, picking) en una implementacion: si el cliente la lleva cuando no lo dice el relevamiento, como esta en su base y el resultado de su prueba.")]
[ClavePrimaria("PK_IMPL_PIEZAS")]
[ClaveForanea("FK_IMPL_PIEZAS_IMPLEM", "IMPLEM", "IMPLEMENTACIONES", "NUMERO")]
public class Impl_PiezasModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Implementación")]
	[Column("IMPLEM")]
	[Descripcion("DES: Implementacion a la que pertenece, IMPLEMENTACIONES.NUMERO.\nLBL: Implementacion")]
	[IsForeignKey(Tabla = "IMPLEMENTACIONES", Campo = "NUMERO")]
	public int Implem { get; set; }

	/// <summary>
	/// Pieza is a text key of up to 30 characters, so a row is identified by the pair of
	/// implementation number and piece id.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[MaxLength(30)]
	[Display(Name = "Pieza")]
	[Column("PIEZA")]
	[Descripcion("DES: Id de la pieza en el catalogo (tienda-b2b, series, picking).")]
	public string Pieza { get; set; } = null!;

	[Required]
	[MaxLength(12)]
	[Display(Name = "Estado")]
	[Column("ESTADO")]
	[Defecto("'DESCONECTADA'")]
	[Descripcion("DES: Como esta en la base del cliente: CONECTADA, DESCONECTADA u OCULTA.\nLBL: Estado")]
	public string Estado { get; set; } = null!;

	[MaxLength(20)]
	[Display(Name = "Base")]
	[Column("BASE")]
	[Descripcion("DES: Base (alias) en la que vale el estado. Con otra base vinculada, la pieza vuelve a estar por conectar.\nLBL: Base")]
	public string? Base { get; set; }

	/// <summary>
	/// Lleva has three values: true or false when decided explicitly, and null to defer to the
	/// questionnaire or template. Code that reads it must treat null as its own case rather than as
	/// false.
	/// </summary>
	[Display(Name = "La lleva")]
	[Column("LLEVA")]
	[Descripcion("TIP:BOOLEAN\nDES: Si el cliente la lleva, cuando se decidio a mano o la eligio en la vitrina. Vacio: lo dice su pregunta del relevamiento o la plantilla.\nLBL: La lleva")]
	public bool? Lleva { get; set; }

	[MaxLength(10)]
	[Display(Name = "Origen")]
	[Column("ORIGEN")]
	[Descripcion("DES: Quien decidio LLEVA: CLIENTE (la eligio en la vitrina), EQUIPO (se sumo o se saco a mano) o PLANTILLA.\nLBL: Origen")]
	public string? Origen { get; set; }

	[MaxLength(10)]
	[Display(Name = "Prueba")]
	[Column("PRUEBA")]
	[Descripcion("DES: Resultado de su prueba: OK o FALLO. Vacio si no se probo.\nLBL: Prueba")]
	public string? Prueba { get; set; }

	[Display(Name = "Fecha de la prueba")]
	[Column("PRUEBAFEC")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando se probo.\nLBL: Fecha de la prueba")]
	public DateTime? Pruebafec { get; set; }

	/// <summary>
	/// Fecha is required and not nullable, unlike Pruebafec, so every write to the row needs a
	/// timestamp.
	/// </summary>
	[Required]
	[Display(Name = "Fecha")]
	[Column("FECHA")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Ultimo cambio.")]
	public DateTime Fecha { get; set; }

	[Display(Name = "Usuario")]
	[Column("USUARI")]
	[Descripcion("DES: Quien hizo el ultimo cambio, USUARIOS.NUMERO. Vacio si entro desde la landing.\nLBL: Usuario")]
	public short? Usuari { get; set; }
}
