/*
 * Maps CRM_ESTADOS_COMERCIALES, the catalog of commercial standings a client can have.
 * CRM_EXPEDIENTE points here to record each client's current standing.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_ESTADOS_COMERCIALES")]
[Descripcion( "En modulo CRM, son los estados comerciales posible para un cliente, por ejemplo abonado en servicio, con facturas impagas, sin servicio, etc." )]
[ClavePrimaria("PK_CRM_ESTADOS_COMERCIALES")]
public class Crm_Estados_ComercialesModel
{
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	public int Numero { get; set; }

	/// <summary>
	/// Unlike in CRM_ESTADOS and CRM_MOTIVOS, Nombre is optional in this catalog.
	/// </summary>
	[MaxLength(40)]
	[Display( Name= "Nombre")]
	[Schema.Column("NOMBRE")]
	public string? Nombre { get; set; }

}
