/*
 * Maps CRM_EQUIPOS: one row per device that signs in, keyed by a string id built from its
 * hardware. CRM_EQUIPOS_EVENTS references this key to log each subscription check made from the
 * device.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_EQUIPOS")]
[Descripcion("En modulo CRM, son los equipos que ingresan al Sabio y se validan la suscripcion por la SabioAPI.")]
[ClavePrimaria("PK_CRM_EQUIPOS")]
public class Crm_EquiposModel
{
	/// <summary>
	/// A string key of at most 32 characters. CRM_EQUIPOS_EVENTS.EQUIPO_ID uses the same limit of
	/// 32, so the two must change together.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[MaxLength(32)]
	[Display( Name= "Id")]
	[Schema.Column("ID")]
    [Descripcion("DES:Es un id unico generado con la informacion general del hardware del equipo.")]
    public string Id { get; set; }

	[MaxLength(512)]
	[Display( Name= "Descripción")]
	[Schema.Column("DESCRI")]
	public string? Descri { get; set; }

	[Display( Name= "Estado")]
	[Schema.Column("ESTADO")]
	public short? Estado { get; set; }

	[Display( Name= "Intern")]
	[Schema.Column("INTERN")]
	public short? Intern { get; set; }

	[MaxLength(40)]
	[Display( Name= "Nombre")]
	[Schema.Column("NOMBRE")]
	public string? Nombre { get; set; }
        
	[MaxLength(100)]
	[Display( Name= "Anydes")]
	[Schema.Column("ANYDES")]
	public string? Anydes { get; set; }

}
