/*
 * Maps IMPL_PASOS rows onto Impl_PasosModel: one row per step of an implementation, keyed jointly
 * by Implem and Paso. Each row carries a text state plus optional start and end timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("IMPL_PASOS")]
[Descripcion("Un paso de una implementacion (de 1 a 8: prospecto, demo, relevamiento, configuracion, datos, capacitacion, puesta en marcha y seguimiento) con su estado y desde y hasta cuando. De aca salen los dias que lleva cada paso.")]
[ClavePrimaria("PK_IMPL_PASOS")]
[ClaveForanea("FK_IMPL_PASOS_IMPLEM", "IMPLEM", "IMPLEMENTACIONES", "NUMERO")]
public class Impl_PasosModel
{
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Implementación")]
	[Column("IMPLEM")]
	[Descripcion("DES: Implementacion a la que pertenece, IMPLEMENTACIONES.NUMERO.\nLBL: Implementacion")]
	[IsForeignKey(Tabla = "IMPLEMENTACIONES", Campo = "NUMERO")]
	public int Implem { get; set; }

	/// <summary>
	/// Second half of the composite key: the pair (Implem, Paso) is unique, so an implementation
	/// with every step recorded has one row per Paso value. The short type itself does not restrict
	/// the range.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Display(Name = "Paso")]
	[Column("PASO")]
	[Descripcion("DES: Numero del paso, de 1 a 8.")]
	public short Paso { get; set; }

	/// <summary>
	/// The default is written as a quoted SQL literal, 'PENDIENTE', whose nine characters fit the
	/// 10-character limit.
	/// </summary>
	[Required]
	[MaxLength(10)]
	[Display(Name = "Estado")]
	[Column("ESTADO")]
	[Defecto("'PENDIENTE'")]
	[Descripcion("DES: PENDIENTE, CURSO o HECHO.\nLBL: Estado")]
	public string Estado { get; set; } = null!;

	[Display(Name = "Desde")]
	[Column("DESDE")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando empezo el paso.\nLBL: Desde")]
	public DateTime? Desde { get; set; }

	[Display(Name = "Hasta")]
	[Column("HASTA")]
	[Firebird("TIMESTAMP")]
	[Descripcion("DES: Cuando se cumplio el paso.\nLBL: Hasta")]
	public DateTime? Hasta { get; set; }
}
