/*
 * Maps CRM_CONTACTOS, which links a client account to another account that acts as its contact and
 * gives that contact's role.
 */
#pragma warning disable CS1591
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_CONTACTOS")]
[Descripcion("En modulo CRM, son los contactos de los clientes y el rol que ocupan. Hace referencia a la tabla CUENTAS para los datos de la persona fisica.")]
[ClavePrimaria("PK_CRM_CONTACTOS")]
[ClaveForanea("FK_CRM_CONTACTOS_CONTACTO", "CONTACTO", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CRM_CONTACTOS_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CRM_CONTACTOS_ROL", "ROL", "CRM_ROLES", "NUMERO")]
public class Crm_ContactosModel
{
	/// <summary>
	/// Cuenta and Contacto together form the key, and both point to CUENTAS.NUMINT. For example,
	/// client 10 with contact 25 is one row. The same person can be a contact of several clients,
	/// but only once per client and with one Rol.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Cuenta")]
	[Schema.Column("CUENTA")]
	[IsForeignKey(Tabla="CUENTAS", Campo="NUMINT" )]
	public int Cuenta { get; set; }

	[IsPrimaryKey]
	[Required]
	[Display( Name= "Contacto")]
	[Schema.Column("CONTACTO")]
	[IsForeignKey(Tabla="CUENTAS", Campo="NUMINT" )]
	public int Contacto { get; set; }

	[Display( Name= "Rol")]
	[Schema.Column("ROL")]
	[IsForeignKey(Tabla="CRM_ROLES", Campo="NUMERO" )]
	public int Rol { get; set; }

}
