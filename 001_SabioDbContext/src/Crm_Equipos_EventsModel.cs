/*
 * Maps CRM_EQUIPOS_EVENTS, a log of subscription checks made at login. Each row records when the
 * check happened, from which device, and for which branch and service. It also records the client
 * version, user, database, public IP, location and URLs in use. Rows link to CRM_EQUIPOS by device
 * id, to CRM_SERVICIOS by service number, and to CRM_SUCURSALES by a two-column key.
 */
#pragma warning disable CS1591
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// One row per subscription check at login, for each device and MelvaZa user.
/// </summary>
[Schema.Table("CRM_EQUIPOS_EVENTS")]
[Descripcion("En modulo CRM, registro de cada evento de validacion de la suscripcion en login de cada equipo y usuario de MelvaZa.")]
[ClavePrimaria("PK_CRM_EQUIPOS_EVENTS")]
[ClaveForanea("FK_CRM_EQUIPOS_EVENTS_EQUIPO_ID", "EQUIPO_ID", "CRM_EQUIPOS", "ID")]
[ClaveForanea("FK_CRM_EQUIPOS_EVENTS_SERVICIO", "NROSER", "CRM_SERVICIOS", "NUMERO")]
[ClaveForanea("FK_CRM_EQUIPOS_EVENTS_SUCURSAL", "SUCURSAL,CUENTA", "CRM_SUCURSALES", "NUMERO,CUENTA")]
public class Crm_Equipos_EventsModel
{
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	public int Numero { get; set; }

	[Display( Name= "Fechahora")]
	[Schema.Column("FECHAHORA")]
	[Firebird("TIMESTAMP" )]
	public DateTime? Fechahora { get; set; }

	/// <summary>
	/// Nullable, so an event can be logged without a known device. When set, it must match a
	/// CRM_EQUIPOS.ID.
	/// </summary>
	[MaxLength(32)]
	[Display( Name= "Equipo_Id")]
	[Schema.Column("EQUIPO_ID")]
	[IsForeignKey(Tabla="CRM_EQUIPOS", Campo="ID" )]
	public string? Equipo_Id { get; set; }

	/// <summary>
	/// Cuenta and Sucursal form one composite foreign key. The class attribute lists
	/// SUCURSAL,CUENTA against NUMERO,CUENTA and pairs them by position, so SUCURSAL maps to
	/// CRM_SUCURSALES.NUMERO and CUENTA maps to CRM_SUCURSALES.CUENTA. A branch number is valid
	/// only within its own account.
	/// </summary>
	[Required]
	[Display( Name= "Cuenta")]
	[Schema.Column("CUENTA")]
	[IsForeignKey(Tabla="CRM_SUCURSALES", Campo="CUENTA" )]
	public int Cuenta { get; set; }

	[Required]
	[Display( Name= "Sucursal")]
	[Schema.Column("SUCURSAL")]
	[IsForeignKey(Tabla="CRM_SUCURSALES", Campo="NUMERO" )]
	public int Sucursal { get; set; }
        
	[Required]
	[Display( Name= "Nroser")]
	[Schema.Column("NROSER")]
	[IsForeignKey(Tabla="CRM_SERVICIOS", Campo="NUMERO" )]
	public int Nroser { get; set; }

	[MaxLength(20)]
	[Display( Name= "Version")]
	[Schema.Column("VERSION")]
	public string? Version { get; set; }

	[MaxLength(20)]
	[Display( Name= "Usuario")]
	[Schema.Column("USUARIO")]
	public string? Usuario { get; set; }

	[MaxLength(100)]
	[Display( Name= "Base")]
	[Schema.Column("BASE")]
	public string? Base { get; set; }

	[MaxLength(40)]
	[Display( Name= "Ippublica")]
	[Schema.Column("IPPUBLICA")]
	public string? Ippublica { get; set; }

	/// <summary>
	/// Latitude and longitude are separate nullable doubles, so either one may be missing.
	/// </summary>
	[Display( Name= "Latitud")]
	[Schema.Column("LATITUD")]
	public double? Latitud { get; set; }

	[Display( Name= "Longitud")]
	[Schema.Column("LONGITUD")]
	public double? Longitud { get; set; }

	[MaxLength(250)]
	[Display( Name= "Urlapi")]
	[Schema.Column("URLAPI")]
	public string? Urlapi { get; set; }

	[MaxLength(250)]
	[Display( Name= "Urlweb")]
	[Schema.Column("URLWEB")]
	public string? Urlweb { get; set; }

}
