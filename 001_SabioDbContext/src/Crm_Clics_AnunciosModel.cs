/*
 * Maps one row of CRM_CLICS_ANUNCIOS to a class through data-annotation attributes plus the
 * project's schema attributes from Comunes.Models. Each row is one ad or post click that opened or
 * resumed a chat. Each property carries its column name, a display label, a length limit where it
 * holds text, and a Descripcion string whose DES part explains the field and whose LBL part gives
 * the label. The row links the network side (Canal, Contacto, Conversacion, Mensaje) to the CRM
 * side (Cuenta, Ticket) and to the campaign, ad set and ad.
 */
#pragma warning disable CS1591
#nullable enable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

/// <summary>
/// The class attributes name the primary-key constraint and two foreign keys: CUENTA to
/// CUENTAS.NUMINT and TICKET to CRM_RELACIONES.NUMERO, matching the IsForeignKey on those
/// properties. They also declare indexes on CONVERSACION and FECHA and the generator that supplies
/// NUMERO. Renaming a column means changing both places.
/// </summary>
[Schema.Table("CRM_CLICS_ANUNCIOS")]
[Descripcion("Modulo CRM. Cada clic en un anuncio (o una publicacion) de Meta que abrio o retomo una charla de WhatsApp, Instagram o Messenger, con lo que manda Meta y lo que agrega Zernio: el anuncio, la campana, el conjunto y el ctwa_clid con el que despues se le avisa a Meta la venta. Un contacto puede tener varios.")]
[ClavePrimaria("PK_CRM_CLICS_ANUNCIOS")]
[ClaveForanea("FK_CRM_CLICS_ANUNCIOS_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_CRM_CLICS_ANUNCIOS_TICKET", "TICKET", "CRM_RELACIONES", "NUMERO")]
[Indice("IDX_CRM_CLICS_ANUNCIOS_CONV", "CONVERSACION")]
[Indice("IDX_CRM_CLICS_ANUNCIOS_FECHA", "FECHA")]
[SabioPkGenerator("GEN_CRM_CLICS_ANUNCIOS")]
public class Crm_Clics_AnunciosModel
{
	/// <summary>
	/// This is the key column, and it is tied to the generator named in the class attributes.
	/// </summary>
	[IsPrimaryKey]
	[Required]
	[Display( Name= "Número")]
	[Schema.Column("NUMERO")]
	[Descripcion( "DES: Numero del clic. Lo asigna GEN_CRM_CLICS_ANUNCIOS." )]
	public int Numero { get; set; }

	[Required]
	[Display( Name= "Fecha")]
	[Schema.Column("FECHA")]
	[Firebird("TIMESTAMP" )]
	[Descripcion( "DES: Cuando llego el clic: el mensaje del contacto que lo trajo.\nLBL: Fecha" )]
	public DateTime Fecha { get; set; }

	[Required]
	[MaxLength(20)]
	[Display( Name="Canal" )]
	[Schema.Column("CANAL" )]
	[Descripcion( "DES: Red por la que escribio: whatsapp, instagram o facebook.\nLBL: Canal" )]
	public string? Canal { get; set; }

	/// <summary>
	/// The meaning of this value depends on Canal: it is a phone number or user id on one network
	/// and a per-network person id on the others. Compare or look it up only together with Canal.
	/// </summary>
	[MaxLength(80)]
	[Display( Name="Contacto en la red" )]
	[Schema.Column("CONTACTO" )]
	[Descripcion( "DES: Id de la persona en esa red: el telefono (o el id de usuario si no lo muestra) en WhatsApp, el IGSID en Instagram y el PSID en Messenger.\nLBL: Contacto en la red" )]
	public string? Contacto { get; set; }

	[MaxLength(120)]
	[Display( Name="Nombre" )]
	[Schema.Column("NOMBRE" )]
	[Descripcion( "DES: Nombre con el que escribe en la red (sirve mientras no tiene cuenta en el CRM).\nLBL: Nombre" )]
	public string? Nombre { get; set; }

	[MaxLength(80)]
	[Display( Name="Conversación" )]
	[Schema.Column("CONVERSACION" )]
	[Descripcion( "DES: Id de la conversacion en Zernio.\nLBL: Conversacion" )]
	public string? Conversacion { get; set; }

	/// <summary>
	/// By its description, one message id yields at most one click row, so this is the value to
	/// match on when checking for a repeat.
	/// </summary>
	[MaxLength(120)]
	[Display( Name="Mensaje" )]
	[Schema.Column("MENSAJE" )]
	[Descripcion( "DES: Id del mensaje que trajo el clic (Zernio o la red): el mismo mensaje no se guarda dos veces.\nLBL: Mensaje" )]
	public string? Mensaje { get; set; }

	/// <summary>
	/// Nullable, so a click can be stored before the person has a CRM account. Null means the chat
	/// is still unassigned.
	/// </summary>
	[Display( Name="Cuenta" )]
	[Schema.Column("CUENTA" )]
	[IsForeignKey(Tabla="CUENTAS", Campo="NUMINT" )]
	[Descripcion( "DES: La persona en el CRM, CUENTAS.NUMINT. Vacia mientras la charla espera en Entrantes sin cuenta.\nLBL: Cuenta" )]
	public int? Cuenta { get; set; }

	[Display( Name="Ticket" )]
	[Schema.Column("TICKET" )]
	[IsForeignKey(Tabla="CRM_RELACIONES", Campo="NUMERO" )]
	[Descripcion( "DES: El ticket del CRM que abrio o al que llego el clic, CRM_RELACIONES.NUMERO. Vacio hasta que se atiende.\nLBL: Ticket" )]
	public int? Ticket { get; set; }

	[MaxLength(10)]
	[Display( Name="Tipo" )]
	[Schema.Column("TIPO" )]
	[Descripcion( "DES: Que toco: ad (un anuncio) o post (una publicacion).\nLBL: Tipo" )]
	public string? Tipo { get; set; }

	/// <summary>
	/// At 300 this is longer than the other id columns. It may be null when the ad platform leaves
	/// it out, and it is the value reported back with a sale or lead.
	/// </summary>
	[MaxLength(300)]
	[Display( Name="Id del clic" )]
	[Schema.Column("CTWACLID" )]
	[Descripcion( "DES: Id del clic de WhatsApp (ctwa_clid): con el se le avisa a Meta la compra o el lead. Meta a veces no lo manda (anuncios en Estados) y lo completa el evento automatico.\nLBL: Id del clic" )]
	public string? Ctwaclid { get; set; }

	/// <summary>
	/// Ad, campaign and ad set each use a 40-character id column plus a 200-character name column.
	/// The ids are what to match on, and the names are for people to read.
	/// </summary>
	[MaxLength(40)]
	[Display( Name="Anuncio" )]
	[Schema.Column("ANUNCIO" )]
	[Descripcion( "DES: Id del anuncio (o de la publicacion) en Meta.\nLBL: Anuncio" )]
	public string? Anuncio { get; set; }

	[MaxLength(200)]
	[Display( Name="Nombre del anuncio" )]
	[Schema.Column("ANUNCIONOMBRE" )]
	[Descripcion( "DES: Nombre del anuncio en la cuenta publicitaria (si Zernio lo sincroniza).\nLBL: Nombre del anuncio" )]
	public string? Anuncionombre { get; set; }

	[MaxLength(200)]
	[Display( Name="Título" )]
	[Schema.Column("TITULO" )]
	[Descripcion( "DES: Titulo del anuncio como lo vio la persona.\nLBL: Titulo" )]
	public string? Titulo { get; set; }

	[MaxLength(40)]
	[Display( Name="Campaña" )]
	[Schema.Column("CAMPANA" )]
	[Descripcion( "DES: Id de la campana en Meta.\nLBL: Campana" )]
	public string? Campana { get; set; }

	[MaxLength(200)]
	[Display( Name="Nombre de la campaña" )]
	[Schema.Column("CAMPANANOMBRE" )]
	[Descripcion( "DES: Nombre de la campana.\nLBL: Nombre de la campana" )]
	public string? Campananombre { get; set; }

	[MaxLength(40)]
	[Display( Name="Conjunto" )]
	[Schema.Column("CONJUNTO" )]
	[Descripcion( "DES: Id del conjunto de anuncios en Meta.\nLBL: Conjunto" )]
	public string? Conjunto { get; set; }

	[MaxLength(200)]
	[Display( Name="Nombre del conjunto" )]
	[Schema.Column("CONJUNTONOMBRE" )]
	[Descripcion( "DES: Nombre del conjunto de anuncios.\nLBL: Nombre del conjunto" )]
	public string? Conjuntonombre { get; set; }

	[MaxLength(40)]
	[Display( Name="Cuenta publicitaria" )]
	[Schema.Column("CUENTAPUBLI" )]
	[Descripcion( "DES: Cuenta publicitaria de Meta (act_...).\nLBL: Cuenta publicitaria" )]
	public string? Cuentapubli { get; set; }

	[MaxLength(1000)]
	[Display( Name="Link" )]
	[Schema.Column("URL" )]
	[Descripcion( "DES: Link al anuncio o a la publicacion.\nLBL: Link" )]
	public string? Url { get; set; }

}
