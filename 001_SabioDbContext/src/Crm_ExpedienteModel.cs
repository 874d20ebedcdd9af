/*
 * Maps CRM_EXPEDIENTE, which holds a client's current commercial state plus a free-text note.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_EXPEDIENTE")]
[Descripcion("En modulo CRM, establece el estado comercial actual de un cliente.")]
[ClavePrimaria("PK_CRM_EXPEDIENTE")]
[ClaveForanea("FK_CRM_EXPEDIENTE_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CRM_EXPEDIENTE_ESTADO", "ESTADO", "CRM_ESTADOS_COMERCIALES", "NUMERO")]
public class Crm_ExpedienteModel
{
	/// <summary>
	/// Cuenta alone is the key, so each client has at most one row. Changing the state means
	/// updating that row, not adding another.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Cuenta")]
	[Schema.Column("CUENTA")]
	[IsForeignKey(Tabla="CUENTAS", Campo="NUMINT" )]
	public int Cuenta { get; set; }

	/// <summary>
	/// This is a plain int without Required, so an unset value is 0. That 0 must exist in
	/// CRM_ESTADOS_COMERCIALES.
	/// </summary>
	[Display( Name= "Estado")]
	[Schema.Column("ESTADO")]
	[IsForeignKey(Tabla="CRM_ESTADOS_COMERCIALES", Campo="NUMERO" )]
	public int Estado { get; set; }

	[MaxLength(250)]
	[Display( Name= "Descripcion")]
	[Schema.Column("DESCRIPCION")]
	public string? Descripcion { get; set; }

}
