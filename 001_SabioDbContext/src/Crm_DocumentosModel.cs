/*
 * Maps CRM_DOCUMENTOS: files such as quotes, contracts or invoices attached to a client account,
 * stored with their media type, bytes and timestamp.
 */
#pragma warning disable CS1591
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Schema.Table("CRM_DOCUMENTOS")]
[Descripcion("En modulo CRM, son los documentos asociados al cliente, presupuestos, contratos, facturas, etc.")]
[ClavePrimaria("PK_CRM_DOCUMENTOS")]
[ClaveForanea("FK_CRM_DOCUMENTOS_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CRM_DOCUMENTOS_TIPOMEDIA", "TIPOMEDIA", "CRM_TIPOMEDIA", "NUMERO")]
public class Crm_DocumentosModel
{
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	public int Numero { get; set; }

	[Required]
	[Display( Name= "Cuenta")]
	[Schema.Column("CUENTA")]
	[IsForeignKey(Tabla="CUENTAS", Campo="NUMINT" )]
	public int Cuenta { get; set; }

	[MaxLength(100)]
	[Display( Name= "Nombre")]
	[Schema.Column("NOMBRE")]
	public string? Nombre { get; set; }

	/// <summary>
	/// This is a plain int without Required, so an unset value is 0. For the foreign key to hold,
	/// that 0 must exist in CRM_TIPOMEDIA.
	/// </summary>
	[Display( Name= "Tipomedia")]
	[Schema.Column("TIPOMEDIA")]
	[IsForeignKey(Tabla="CRM_TIPOMEDIA", Campo="NUMERO" )]
	public int Tipomedia { get; set; }

	[Display( Name= "Data")]
	[Schema.Column("DATA")]
	public byte[]? Data { get; set; }

	/// <summary>
	/// Nullable short, so null and 0 are different stored values. A filter on this column has to
	/// decide how to treat null.
	/// </summary>
	[Display( Name= "Interno")]
	[Schema.Column("INTERNO")]
	public short? Interno { get; set; }

	[Display( Name= "Fechahora")]
	[Schema.Column("FECHAHORA")]
	[Firebird("TIMESTAMP" )]
	public DateTime? Fechahora { get; set; }

}
