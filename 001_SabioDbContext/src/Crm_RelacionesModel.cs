using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// This is the ticket header. Interactions in CRM_MOV_RELACIONES refer back to it through
    /// RELACION. Ad attribution lives in CLICANUNCIO, CONTACTORED, METALEAD and METACOMPRA, and all
    /// of them stay null for tickets that did not come from an ad.
    /// </summary>
    [Table("CRM_RELACIONES")]
    [Descripcion("Modulo CRM. Registra la cabecera de un incidente.")]
    [ClavePrimaria("PK_CRM_RELACIONES")]
    [ClaveForanea("FK_CRM_RELACIONES_AGENTE", "AGENTE", "CRM_AGENTES", "NUMERO")]
    [ClaveForanea("FK_CRM_RELACIONES_CLICANUNCIO", "CLICANUNCIO", "CRM_CLICS_ANUNCIOS", "NUMERO")]
    [ClaveForanea("FK_CRM_RELACIONES_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_CRM_RELACIONES_ESTADO", "ESTADO", "CRM_ESTADOS", "NUMERO")]
    [ClaveForanea("FK_CRM_RELACIONES_MOTIVO", "MOTIVO", "CRM_MOTIVOS", "NUMERO")]
    [ClaveForanea("FK_CRM_RELACIONES_TIPORELACION", "TIPORELACION", "CRM_TIPO_RELACIONES", "NUMERO")]
    public class Crm_RelacionesModel
    {
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// titulo de referencia del incidente
        /// </summary>
        [Required, MaxLength(250)]
        [Display(Name = "Titulo"), Column("TITULO")]
        public string Titulo { get; set; }
        /// <summary>
        /// Tiporelacion, Estado, Cuenta, Motivo and Agente are required FKs. Each must match an
        /// existing NUMERO, or NUMINT for Cuenta, in its lookup table, or the insert fails the
        /// constraint.
        /// </summary>
        [Required]
        [Display(Name = "Tiporelacion"), Column("TIPORELACION"), Comunes.Models.IsForeignKey(Tabla = "CRM_TIPO_RELACIONES", Campo = "NUMERO")]
        public int Tiporelacion { get; set; }
        /// <summary>
        /// campo para captar divagaciones del agente
        /// </summary>
        [MaxLength(1024)]
        [Display(Name = "Descripcion"), Column("DESCRIPCION")]
        public string Descripcion { get; set; }
        [Required]
        [Display(Name = "Estado"), Column("ESTADO"), Comunes.Models.IsForeignKey(Tabla = "CRM_ESTADOS", Campo = "NUMERO")]
        public int Estado { get; set; }
        [Required]
        [Display(Name = "Cuenta"), Column("CUENTA"), Comunes.Models.IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }
        [Required]
        [Display(Name = "Motivo"), Column("MOTIVO"), Comunes.Models.IsForeignKey(Tabla = "CRM_MOTIVOS", Campo = "NUMERO")]
        public int Motivo { get; set; }
        /// <summary>
        /// Nullable. A ticket can be saved with no priority at all.
        /// </summary>
        [Display(Name = "Prioridad"), Column("PRIORIDAD")]
        public short? Prioridad { get; set; }
        /// <summary>
        /// This is the agent who owns the ticket. Each CRM_MOV_RELACIONES row carries its own
        /// AGENTE per interaction, which can differ from this one.
        /// </summary>
        [Required]
        [Display(Name = "Agente"), Column("AGENTE"), Comunes.Models.IsForeignKey(Tabla = "CRM_AGENTES", Campo = "NUMERO")]
        public int Agente { get; set; }
        /// <summary>
        /// por donde llego el ticket, si la campaña es por facebook, instagram o google, etc...
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Canal"), Column("CANAL")]
        [Descripcion("LBL:Canal\nDES:Canal por el que entró el ticket: whatsapp, instagram, facebook, telegram, mail, web o manual.")]
        public string Canal { get; set; }
        /// <summary>
        /// de donde obtuvo el contacto si es por marketing puede ser anuncio historia, tienda, cliente, etc...
        /// </summary>
        [MaxLength(120)]
        [Display(Name = "Origen"), Column("ORIGEN")]
        [Descripcion("LBL:Origen\nDES:De dónde vino el contacto: anuncio, historia, comentario, tienda o cliente de la cuenta.")]
        public string Origen { get; set; }
        /// <summary>
        /// importe del ticket de venta desde crm
        /// </summary>
        [Display(Name = "Importe"), Column("IMPORTE"), Firebird("MONTOS")]
        [Descripcion("LBL:Importe\nDES:Importe del ticket de venta del CRM (lo que se cotizó), con IVA.")]
        public decimal? Importe { get; set; }
        /// <summary>
        /// referencia al ultimo clic de anuncio de Meta que atribuye este ticket, NULL si el ticket no vino de un anuncio.
        /// </summary>
        [Display(Name = "Clic del anuncio"), Column("CLICANUNCIO")]
        [Descripcion("LBL:Clic del anuncio\nDES:El ultimo clic en un anuncio de Meta que llego a este ticket, CRM_CLICS_ANUNCIOS.NUMERO.")]
        [Comunes.Models.IsForeignKey(Tabla = "CRM_CLICS_ANUNCIOS", Campo = "NUMERO")]
        public int? Clicanuncio { get; set; }
        /// <summary>
        /// identificador de la persona del lado de la red, es el numero en WhatsApp, el PSID en Messenger y el IGSID en Instagram. Se llena solo cuando el ticket vino de un anuncio.
        /// </summary>
        [MaxLength(80)]
        [Display(Name = "Contacto en la red"), Column("CONTACTORED")]
        [Descripcion("LBL:Contacto en la red\nDES:Id de la persona en la red del canal: el telefono (o el id de usuario) en WhatsApp, el IGSID en Instagram, el PSID en Messenger.")]
        public string Contactored { get; set; }
        /// <summary>
        /// cuando se le aviso a meta que el contacto es un lead, NULL si todavia no se le aviso.
        /// </summary>
        [Display(Name = "Lead avisado a Meta"), Column("METALEAD"), Firebird("TIMESTAMP")]
        [Descripcion("LBL:Lead avisado a Meta\nDES:Cuando se le aviso a Meta (Conversions API, por Zernio) que el contacto que vino de un anuncio es un lead calificado.")]
        public DateTime? Metalead { get; set; }
        /// <summary>
        /// cuando se le aviso a meta de la compra y el importe. NULL hasta que Sabio lo avisa
        /// </summary>
        [Display(Name = "Compra avisada a Meta"), Column("METACOMPRA"), Firebird("TIMESTAMP")]
        [Descripcion("LBL:Compra avisada a Meta\nDES:Cuando se le aviso a Meta (Conversions API, por Zernio) la compra del contacto que vino de un anuncio, con su importe.")]
        public DateTime? Metacompra { get; set; }
    }
}
