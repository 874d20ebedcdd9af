/*
 * Maps the IMPLEMENTACIONES table, with one row for each client being onboarded, from the demo
 * request through follow-up after going live. The column attributes carry the schema (names,
 * lengths, required flags and defaults) together with each field's text, which is split into DES:
 * and LBL: parts inside its Descripcion. At table level there are only two indexes and a key
 * generator. None of the columns that refer to other tables declares a foreign key, so account,
 * user and ticket numbers are stored as plain values with no constraint behind them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
/// <summary>
/// SIB: Implementaciones
///Un cliente en implementacion, desde que pide su demo hasta el seguimiento posterior a la salida. Los datos viven en la base de Sabio, como el CRM: en la base de un cliente queda vacia.
/// </summary>
namespace SabioDbContext
{
/// <summary>
/// The generator named in SabioPkGenerator supplies Numero, as its DES text also states. ESTADO and
/// ORIGEN are both Required and declare quoted SQL defaults of 'PEDIDA' and 'EQUIPO'. Every listed
/// state fits the 10-character cap; the longest, DESCARTE, uses 8. The CUENTA index serves lookups
/// by account even though Cuenta is a nullable int with no constraint, so merging or deleting an
/// account leaves the stored number untouched. Nombre, Estado and Origen are non-nullable strings
/// with no initializer, so a new instance holds null in each until it is set.
/// </summary>
[Table("IMPLEMENTACIONES"), Descripcion("Un cliente en implementacion, desde que pide su demo hasta el seguimiento posterior a la salida. Los datos viven en la base de Sabio, como el CRM: en la base de un cliente queda vacia."), ClavePrimaria("PK_IMPLEMENTACIONES"), Indice("IDX_IMPLEMENTACIONES_CUENTA", "CUENTA"), Indice("IDX_IMPLEMENTACIONES_ESTADO", "ESTADO"), SabioPkGenerator("GEN_IMPLEMENTACIONES")]
public class ImplementacionesModel {
	#region columnas
	/// <summary>
	/// Número
	/// </summary>
	[Descripcion("DES: Numero de la implementacion. Lo asigna GEN_IMPLEMENTACIONES."), IsPrimaryKey, Required, Display(Name= "Número"), Column("NUMERO")]
	public int Numero {get;set;}

	/// <summary>
	/// Nombre
	/// </summary>
	[Descripcion("DES: Como se llama el cliente: la empresa o la persona que pidio la demo.\nLBL: Nombre"), Required, MaxLength(80), Display(Name= "Nombre"), Column("NOMBRE")]
	public string Nombre {get;set;}

	/// <summary>
	/// Cuenta
	/// </summary>
	[Descripcion("DES: Cuenta del CRM, CUENTAS.NUMINT. No es foreign key: la cuenta se puede unificar o borrar sin tocar la implementacion.\nLBL: Cuenta"), Display(Name= "Cuenta"), Column("CUENTA")]
	public int? Cuenta {get;set;}

	/// <summary>
	/// Contacto
	/// </summary>
	[Descripcion("DES: Telefono o mail que dejo para que lo contacten.\nLBL: Contacto"), MaxLength(120), Display(Name= "Contacto"), Column("CONTACTO")]
	public string? Contacto {get;set;}

	/// <summary>
	/// Estado
	/// </summary>
	[Descripcion("DES: PEDIDA si pidio la demo y nadie la tomo, CURSO mientras se implementa, SEGUIM despues de la salida, CERRADA al terminar y DESCARTE si no siguio.\nLBL: Estado"), Required, Defecto("'PEDIDA'"), MaxLength(10), Display(Name= "Estado"), Column("ESTADO")]
	public string Estado {get;set;}

	/// <summary>
	/// Origen
	/// </summary>
	[Descripcion("DES: LANDING si la pidio el cliente en landing-demo.example, EQUIPO si la cargo alguien de Sabio.\nLBL: Origen"), Required, Defecto("'EQUIPO'"), MaxLength(10), Display(Name= "Origen"), Column("ORIGEN")]
	public string Origen {get;set;}

	/// <summary>
	/// Plantilla
	/// </summary>
	[Descripcion("DES: Punto de partida: el modelo por rubro del Playground o el rubro de la vitrina que miro.\nLBL: Plantilla"), MaxLength(40), Display(Name= "Plantilla"), Column("PLANTILLA")]
	public string? Plantilla {get;set;}

	/// <summary>
	/// Subplantilla
	/// </summary>
	[Descripcion("DES: Subplantilla elegida dentro de la plantilla, cuando las haya.\nLBL: Subplantilla"), MaxLength(40), Display(Name= "Subplantilla"), Column("SUBPLANTILLA")]
	public string? Subplantilla {get;set;}

	/// <summary>
	/// Motor
	/// </summary>
	[Descripcion("DES: Motor en que va a quedar la base del cliente: FIREBIRD o POSTGRES.\nLBL: Motor"), MaxLength(10), Display(Name= "Motor"), Column("MOTOR")]
	public string? Motor {get;set;}

	/// <summary>
	/// Alias
	/// </summary>
	[Descripcion("DES: Alias de su demo o de su base en el Playground. Vacio mientras no la tenga.\nLBL: Alias"), MaxLength(20), Display(Name= "Alias"), Column("ALIAS")]
	public string? Alias {get;set;}

	/// <summary>
	/// Implementador
	/// </summary>
	[Descripcion("DES: Quien la implementa, USUARIOS.NUMERO.\nLBL: Implementador"), Display(Name= "Implementador"), Column("IMPLEMENTADOR")]
	public short? Implementador {get;set;}

	/// <summary>
	/// Ticket
	/// </summary>
	[Descripcion("DES: Ticket del CRM con que entro el pedido, MOV_RELACIONES.NUMERO.\nLBL: Ticket"), Display(Name= "Ticket"), Column("TICKET")]
	public int? Ticket {get;set;}

	/// <summary>
	/// Tipo del plan
	/// </summary>
	[Descripcion("DES: Tipo de relacion del Planner en que esta su plan. Vacio mientras no se arme.\nLBL: Tipo del plan"), Display(Name= "Tipo del plan"), Column("TIPOPLAN")]
	public int? Tipoplan {get;set;}

	/// <summary>
	/// Alta
	/// </summary>
	[Descripcion("DES: Cuando entro: el pedido de la landing o el alta del equipo.\nLBL: Alta"), Required, Display(Name= "Alta"), Column("FECALTA"), Firebird("TIMESTAMP")]
	public DateTime Fecalta {get;set;}

	/// <summary>
	/// Salida
	/// </summary>
	[Descripcion("DES: Fecha de salida acordada con el cliente.\nLBL: Salida"), Display(Name= "Salida"), Column("FECSALIDA")]
	public DateTime? Fecsalida {get;set;}

	/// <summary>
	/// Pedido
	/// </summary>
	[Descripcion("DES: Lo que conto al pedir la demo: que rubro miro, que dejo prendido y que quiere ver.\nLBL: Pedido"), MaxLength(1000), Display(Name= "Pedido"), Column("PEDIDO")]
	public string? Pedido {get;set;}

	/// <summary>
	/// Usuario
	/// </summary>
	[Descripcion("DES: Quien la dio de alta, USUARIOS.NUMERO. Vacio si entro sola desde la landing.\nLBL: Usuario"), Display(Name= "Usuario"), Column("USUARI")]
	public short? Usuari {get;set;}

	/// <summary>
	/// CUIT
	/// </summary>
	[Descripcion("DES: CUIT o CUIL del cliente, solo los 11 digitos. Con el se consulta su constancia de inscripcion en ARCA para adelantar el relevamiento.\nLBL: CUIT"), MaxLength(13), Display(Name= "CUIT"), Column("CUIT")]
	public string? Cuit {get;set;}
	#endregion
}
}
