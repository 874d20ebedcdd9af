/*
 * Maps one row of the IMPL_EVENTOS table onto Impl_EventosModel. Each row is an event with its own
 * key that points to an implementation through Implem, is stamped with Fecha, and optionally
 * carries the user in Usuari. The class-level attributes declare the primary key, the foreign key
 * to IMPLEMENTACIONES, an index and the generator named for Numero.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// The index lists IMPLEM before FECHA, so it serves lookups by implementation alone as well as by
/// implementation within a date range.
/// </summary>
[Table("IMPL_EVENTOS")]
[Descripcion("La bitacora de una implementacion: algo que paso, con fecha y quien. Demo pedida, demo creada, plan armado, paso cumplido, cambio de estado o una nota.")]
[ClavePrimaria("PK_IMPL_EVENTOS")]
[ClaveForanea("FK_IMPL_EVENTOS_IMPLEM", "IMPLEM", "IMPLEMENTACIONES", "NUMERO")]
[Indice("IDX_IMPL_EVENTOS_IMPLEM", "IMPLEM,FECHA")]
[SabioPkGenerator("GEN_IMPL_EVENTOS")]
public class Impl_EventosModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Número")]
	[Column("NUMERO")]
	[Descripcion("DES: Numero del evento. Lo asigna GEN_IMPL_EVENTOS.")]
	public int Numero { get; set; }

	[Required]
	[Display(Name = "Implementación")]
	[Column("IMPLEM")]
	[Descripcion("DES: Implementacion a la que pertenece, IMPLEMENTACIONES.NUMERO.\nLBL: Implementacion")]
	[IsForeignKey(Tabla = "IMPLEMENTACIONES", Campo = "NUMERO")]
	public int Implem { get; set; }

	[Required]
	[Display(Name = "Fecha")]
	[Column("FECHA")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando paso.")]
	public DateTime Fecha { get; set; }

	/// <summary>
	/// Tipo is required and capped at 12 characters, so the name of any new event kind must fit in
	/// 12. The property starts as null, despite its non-nullable type, until a value is assigned.
	/// </summary>
	[Required]
	[MaxLength(12)]
	[Display(Name = "Tipo")]
	[Column("TIPO")]
	[Descripcion("DES: Que paso: PEDIDA, ALTA, DATOS, ESTADO, DEMO, ACCESO, ENVIADO, PLAN, PASO o NOTA.")]
	public string Tipo { get; set; } = null!;

	[MaxLength(400)]
	[Display(Name = "Detalle")]
	[Column("DETALLE")]
	[Descripcion("DES: El hecho en una linea, como se lee en la ficha.\nLBL: Detalle")]
	public string? Detalle { get; set; }

	/// <summary>
	/// Usuari is a nullable short while Implem is an int, so a missing user is stored as null
	/// rather than as a placeholder number.
	/// </summary>
	[Display(Name = "Usuario")]
	[Column("USUARI")]
	[Descripcion("DES: Quien lo hizo, USUARIOS.NUMERO. Vacio si lo anoto el sistema o entro desde la landing.\nLBL: Usuario")]
	public short? Usuari { get; set; }
}
