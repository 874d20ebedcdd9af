using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// SIB: Ibis_Cuentas
///Lo propio de Ibis de un cliente, que no entra en CUENTAS ni en su plan de facturacion: el alias de su empresa, el servidor, hasta cuando es la prueba y el enlace de confirmacion.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// Per-client data for the hosted Ibis service that does not belong in CUENTAS or its billing plan.
/// NUMERO comes from GEN_IBIS_CUENTAS and CTACTE is a required foreign key to CUENTAS.NUMINT.
/// CONTAC and TICKET name other rows but have no declared key, so nothing in the database keeps
/// them valid. FICHA keeps only a hash of the current confirmation link, never the link itself, and
/// is indexed for lookup. Per its description it is emptied once the link is used, so a used link
/// no longer matches any row. FICVEN sets how long that link is valid, and a null FECCON means the
/// client has not confirmed yet. ALIAS is indexed but not declared unique, so a duplicate alias is
/// not rejected by this table. PRUHAS is the last day of the free trial, and a null FECBAJ means
/// the account has not been cancelled.
/// </summary>
[Table("IBIS_CUENTAS"), Descripcion("Lo propio de Ibis de un cliente, que no entra en CUENTAS ni en su plan de facturacion: el alias de su empresa, el servidor, hasta cuando es la prueba y el enlace de confirmacion."), ClavePrimaria("PK_IBIS_CUENTAS"), ClaveForanea("FK_IBIS_CUENTAS_CTACTE", "CTACTE", "CUENTAS", "NUMINT"), Indice("IDX_IBIS_CUENTAS_ALIAS", "ALIAS"), Indice("IDX_IBIS_CUENTAS_FICHA", "FICHA"), SabioPkGenerator("GEN_IBIS_CUENTAS")]
public class Ibis_CuentasModel {
	#region columnas
	/// <summary>
	/// Número
	/// </summary>
	[Descripcion("DES: Numero de la cuenta de Ibis. Lo asigna GEN_IBIS_CUENTAS."), IsPrimaryKey, Required, Display(Name= "Número"), Column("NUMERO")]
	public int Numero {get;set;}

	/// <summary>
	/// Cuenta
	/// </summary>
	[Descripcion("DES: El cliente en CUENTAS (CUENTAS.NUMINT): ahi estan su razon social, su CUIT y su plan de facturacion.\nLBL: Cuenta"), Required, Display(Name= "Cuenta"), Column("CTACTE"), IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
	public int Ctacte {get;set;}

	/// <summary>
	/// Titular
	/// </summary>
	[Descripcion("DES: El titular como contacto en CUENTAS (CUENTAS.NUMINT): quien se registro, con su nombre y su mail.\nLBL: Titular"), Display(Name= "Titular"), Column("CONTAC")]
	public int? Contac {get;set;}

	/// <summary>
	/// Alta
	/// </summary>
	[Descripcion("DES: Cuando se registro en la landing.\nLBL: Alta"), Required, Display(Name= "Alta"), Column("FECALT"), Firebird("TIMESTAMP")]
	public DateTime Fecalt {get;set;}

	/// <summary>
	/// Origen
	/// </summary>
	[Descripcion("DES: De donde vino: la pagina de la landing y la campana.\nLBL: Origen"), MaxLength(200), Display(Name= "Origen"), Column("ORIGEN")]
	public string? Origen {get;set;}

	/// <summary>
	/// Ficha
	/// </summary>
	[Descripcion("DES: Huella del enlace de confirmacion vigente (el enlace no se guarda). Vacia cuando ya se uso."), MaxLength(64), Display(Name= "Ficha"), Column("FICHA")]
	public string? Ficha {get;set;}

	/// <summary>
	/// Vence el enlace
	/// </summary>
	[Descripcion("DES: Hasta cuando vale el enlace de confirmacion."), Display(Name= "Vence el enlace"), Column("FICVEN"), Firebird("TIMESTAMP")]
	public DateTime? Ficven {get;set;}

	/// <summary>
	/// Confirmación
	/// </summary>
	[Descripcion("DES: Cuando confirmo el mail y quedo creada su empresa. Vacio: todavia no confirmo.\nLBL: Confirmacion"), Display(Name= "Confirmación"), Column("FECCON"), Firebird("TIMESTAMP")]
	public DateTime? Feccon {get;set;}

	/// <summary>
	/// Alias
	/// </summary>
	[Descripcion("DES: El alias de la empresa en el servidor de Ibis: lo elige el titular al confirmar.\nLBL: Alias"), MaxLength(30), Display(Name= "Alias"), Column("ALIAS")]
	public string? Alias {get;set;}

	/// <summary>
	/// Servidor
	/// </summary>
	[Descripcion("DES: En que servidor de Ibis vive la empresa.\nLBL: Servidor"), MaxLength(60), Display(Name= "Servidor"), Column("SERVID")]
	public string? Servid {get;set;}

	/// <summary>
	/// Prueba hasta
	/// </summary>
	[Descripcion("DES: Ultimo dia de la prueba gratis.\nLBL: Prueba hasta"), Display(Name= "Prueba hasta"), Column("PRUHAS")]
	public DateTime? Pruhas {get;set;}

	/// <summary>
	/// Ticket
	/// </summary>
	[Descripcion("DES: El ticket del CRM que lleva la historia del alta (CRM_RELACIONES.NUMERO).\nLBL: Ticket"), Display(Name= "Ticket"), Column("TICKET")]
	public int? Ticket {get;set;}

	/// <summary>
	/// Baja
	/// </summary>
	[Descripcion("DES: Cuando se dio de baja.\nLBL: Baja"), Display(Name= "Baja"), Column("FECBAJ"), Firebird("TIMESTAMP")]
	public DateTime? Fecbaj {get;set;}
	#endregion
}
}
