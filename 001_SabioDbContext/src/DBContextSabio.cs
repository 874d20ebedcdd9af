/*
 * Maps Firebird tables to plain C# entity classes. On each property, standard data annotations
 * give the column name, the required flag, the maximum length and the display label. Attributes
 * from Comunes.Models add constraint names, foreign keys, generators, Firebird domain types and
 * descriptive text. The classes hold no logic and are linked only through the table and column
 * names written in those attributes. For example, ARTICULOS_MELI_EVENTS points at ARTICULOS_MELI
 * by CODART, and ARTICULOS_MELI in turn points at ARTICULOS. Three of the tables have composite
 * keys, marked by more than one key property.
 */
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Holds the Mercado Libre publication data for an internal article, one row per CODART,
    /// because that column alone is the key. The unique constraint on ML_ITEM_ID keeps two articles
    /// from sharing one listing. The foreign key names only an update rule, so a change to an
    /// article code cascades here, while this attribute sets no delete rule.
    /// </summary>
    [Table("ARTICULOS_MELI")]
    [ClavePrimaria("PK_ARTICULOS_MELI")]
    [ClaveUnica("UNQ1_ARTICULOS_MELI", "ML_ITEM_ID")]
    [ClaveForanea("FK_ARTICULOS_MELI_CODART", "CODART", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
    public class Articulos_MeliModel
    {
        /// <summary>
        /// The same column is both the key and the foreign key, so each ARTICULOS row has at most
        /// one row in this table.
        /// </summary>
        [IsPrimaryKeyAttribute]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [Descripcion("DES:Codigo interno del articulo publicado.")]
        [IsForeignKeyAttribute(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Codart { get; set; }
        /// <summary>
        /// This column is required and covered by the UNQ1 constraint, so a row cannot be saved
        /// without a listing id, and the same id cannot appear on two rows.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Ml_Item_Id")]
        [Column("ML_ITEM_ID")]
        [Descripcion("DES: Codigo de Mercado Libre Ej: \"MLA12345678\". Indexar para búsquedas rápidas.")]
        public string Ml_Item_Id { get; set; }
        /// <summary>
        /// Capped at 60 characters, the same limit the description gives for titles on Mercado
        /// Libre.
        /// </summary>
        [Required]
        [MaxLength(60)]
        [Display(Name = "Titulo_Ml")]
        [Column("TITULO_ML")]
        [Descripcion("DES:El titulo en ML es sagrado (max. 60 caracteres).")]
        public string Titulo_Ml { get; set; }
        [Required]
        [MaxLength(15)]
        [Display(Name = "Category_Id")]
        [Column("CATEGORY_ID")]
        [Descripcion("DES:ID de la categoria hoja (ej: \"MLA1582\").")]
        public string Category_Id { get; set; }
        /// <summary>
        /// MaxLength(int.MaxValue) leaves the text without a fixed size, so long sales copy fits.
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Descripcion_Ml")]
        [Column("DESCRIPCION_ML")]
        [Descripcion("DES:Aqui va el \"copy\" comercial para Mercado Libre.")]
        public string Descripcion_Ml { get; set; }
        /// <summary>
        /// Stored as a plain string capped at 20 characters. Nothing in this class limits it to the
        /// two codes the description names.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Listing_Type")]
        [Column("LISTING_TYPE")]
        [Descripcion("DES: \"gold_special\" (Clásica) o \"gold_pro\" (Premium).")]
        public string Listing_Type { get; set; }
        [MaxLength(10)]
        [Display(Name = "Condition")]
        [Column("CONDITION")]
        [Descripcion("DES:\"new\" o \"used\".")]
        public string Condition { get; set; }
        /// <summary>
        /// Nullable, so a row whose article has had no successful update yet can hold null here.
        /// </summary>
        [Display(Name = "Last_Sync")]
        [Column("LAST_SYNC")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES: Fecha de la ultima actualizacion exitosa.")]
        public DateTime? Last_Sync { get; set; }
        /// <summary>
        /// Poruti holds a markup percentage on cost and Precio holds the final selling price. Both
        /// are nullable and use the MONTOS domain, and this class does not derive either one from
        /// the other.
        /// </summary>
        [Display(Name = "Poruti")]
        [Column("PORUTI")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Porcentaje de utilidad sobre el costo.")]
        public decimal? Poruti { get; set; }
        [Display(Name = "Precio")]
        [Column("PRECIO")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Precio exacto de venta en Me.Li.")]
        public decimal? Precio { get; set; }
        /// <summary>
        /// A string limited to one character rather than an enum, so the A, P and F codes are kept
        /// only by the code that writes this value.
        /// </summary>
        [MaxLength(1)]
        [Display(Name = "Status")]
        [Column("STATUS")]
        [Firebird("CHAR(1)")]
        [Descripcion("DES:A-Activo,P-Pausado,F-Finalizado.")]
        public string Status { get; set; }

        /// <summary>
        /// A nullable bool has three states. Code that tests it must decide whether null counts as
        /// stopped or not.
        /// </summary>
        [Display(Name = "Sync_Stop")]
        [Column("SYNC_STOP")]
        [Descripcion("TIP:boolean\nDES:Desactiva la syncronizacion con ML.")]
        public bool? Sync_Stop { get; set; }

        /// <summary>
        /// This is the first of five optional extra markup fields, Poruti1 to Poruti5. Each one is
        /// nullable and shares the MONTOS domain with Poruti.
        /// </summary>
        [Display(Name = "Poruti1")]
        [Column("PORUTI1")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Campo opcional de utilidad extra al precio para MELI")]
        public decimal? Poruti1 { get; set; }

        [Display(Name = "Poruti2")]
        [Column("PORUTI2")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Campo opcional de utilidad extra al precio para MELI")]
        public decimal? Poruti2 { get; set; }

        [Display(Name = "Poruti3")]
        [Column("PORUTI3")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Campo opcional de utilidad extra al precio para MELI")]
        public decimal? Poruti3 { get; set; }

        [Display(Name = "Poruti4")]
        [Column("PORUTI4")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Campo opcional de utilidad extra al precio para MELI")]
        public decimal? Poruti4 { get; set; }

        [Display(Name = "Poruti5")]
        [Column("PORUTI5")]
        [Firebird("MONTOS")]
        [Descripcion("DES:Campo opcional de utilidad extra al precio para MELI")]
        public decimal? Poruti5 { get; set; }
    }

    /// <summary>
    /// A queue of pending changes for each published article, keyed by an id that the
    /// SabioPkGenerator attribute ties to GEN_MELI_EVENTS. The foreign key cascades on delete and
    /// on update. Removing or recoding an ARTICULOS_MELI row therefore also removes or recodes its
    /// events.
    /// </summary>
    [Table("ARTICULOS_MELI_EVENTS")]
    [ClavePrimaria("PK_ARTICULOS_MELI_EVENTS")]
    [ClaveForanea("FK_ARTICULOS_MELI_EVENTS_CODART", "CODART", "ARTICULOS_MELI", "CODART", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    [SabioPkGenerator("GEN_MELI_EVENTS")]
    public class Articulos_Meli_EventsModel
    {
        /// <summary>
        /// The only key column of the table, held as a 64-bit long.
        /// </summary>
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Id_Evento")]
        [Column("ID_EVENTO")]
        [Descripcion("DES:numero interno")]
        public long Id_Evento { get; set; }
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [Descripcion("DES:Foranea al articulo_meli")]
        [IsForeignKeyAttribute(Tabla = "ARTICULOS_MELI", Campo = "CODART")]
        public string Codart { get; set; }
        /// <summary>
        /// One character per event kind, so each kind listed in the description must be written as
        /// a single letter.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Tipo_Evento")]
        [Column("TIPO_EVENTO")]
        [Firebird("CHAR(1)")]
        [Descripcion("DES: P (Precio), S (Stock), N (Nuevo/Alta), A Update Total (Descripción, imágenes, título), I (Imagenes).'U': Status (Activar/Pausar/Finalizar).")]
        public string Tipo_Evento { get; set; }
        /// <summary>
        /// The processing state of the event. Reintentos and Fecha_Cambio sit beside it to record
        /// how many attempts were made and when the latest one ran.
        /// </summary>
        [Required]
        [MaxLength(1)]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Firebird("CHAR(1)")]
        [Descripcion("DES:P (Pendiente), P (Procesando), O (OK), E (Error).")]
        public string Estado { get; set; }
        [Display(Name = "Fecha_Alta")]
        [Column("FECHA_ALTA")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES:Fecha de alta del evento")]
        public DateTime? Fecha_Alta { get; set; }
        /// <summary>
        /// Nullable, so an event that has not been tried yet may hold null instead of 0.
        /// </summary>
        [Display(Name = "Reintentos")]
        [Column("REINTENTOS")]
        [Descripcion("DES:Cantidad de intentos.")]
        public int? Reintentos { get; set; }
        /// <summary>
        /// Has no fixed size, so a full JSON error body from the API can be stored without being
        /// cut.
        /// </summary>
        [MaxLength(int.MaxValue)]
        [Display(Name = "Log_Error")]
        [Column("LOG_ERROR")]
        [Descripcion("DES:Para guardar el JSON de error que devuelve la API.")]
        public string Log_Error { get; set; }
        [Display(Name = "Fecha_Cambio")]
        [Column("FECHA_CAMBIO")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES:Ultima fecha y hora de ultimo intento.")]
        public DateTime? Fecha_Cambio { get; set; }
    }

    /// <summary>
    /// The composite key of ARTICU, PROVEE and PROCES gives one price row per article, supplier and
    /// process. Deleting an article or a supplier account cascades to these rows. The link to
    /// PROCESOS_ART sets no delete or update rule.
    /// </summary>
    [Table("ARTICULOS_X_PROVEEDOR")]
    [Descripcion("Registra quien y a que precio provee cada articulo. Es el ultimo precio de compra del articulo por cada proveedor.")]
    [ClavePrimaria("PK_ARTICULOS_X_PROVEEDOR")]
    [ClaveForanea("FK_ARTICULOS_X_PROVEEDOR_ARTICU", "ARTICU", "ARTICULOS", "CODIGO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_ARTICULOS_X_PROVEEDOR_PROCES", "PROCES", "PROCESOS_ART", "NUMERO")]
    [ClaveForanea("FK_ARTICULOS_X_PROVEEDOR_PROVEE", "PROVEE", "CUENTAS", "NUMINT", AlBorrar = "CASCADE")]
    public class Articulos_X_ProveedorModel
    {
        /// <summary>
        /// The first of the three key parts. It must match an existing ARTICULOS.CODIGO.
        /// </summary>
        [IsPrimaryKeyAttribute]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [IsForeignKeyAttribute(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Articu { get; set; }
        /// <summary>
        /// The second key part, a supplier account number from CUENTAS.NUMINT.
        /// </summary>
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Provee")]
        [Column("PROVEE")]
        [IsForeignKeyAttribute(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Provee { get; set; }
        [Display(Name = "Precio")]
        [Column("PRECIO")]
        [Firebird("MONTOS")]
        public decimal? Precio { get; set; }
        /// <summary>
        /// The third key part. Defecto carries 1 as this column's default, but in C# a new instance
        /// still starts with 0 until Proces is set.
        /// </summary>
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Proces")]
        [Column("PROCES")]
        [Defecto("1")]
        [IsForeignKeyAttribute(Tabla = "PROCESOS_ART", Campo = "NUMERO")]
        public short Proces { get; set; }
        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string Strdes { get; set; }
    }

    /// <summary>
    /// Only the header of a template entry, with a number and a name. This class names no
    /// generator, unlike the events table.
    /// </summary>
    [Table("ASIENTOSMODELOS")]
    [Descripcion("Es la cabecera de los asientos modelos que se utilizan como plantilla para las cargas periodicas de asientos repetitivos.")]
    [ClavePrimaria("PK_ASIENTOSMODELOS")]
    public class AsientosmodelosModel
    {
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        [Required]
        [MaxLength(60)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
    }

    /// <summary>
    /// The key is the pair ASIENT and NROMOV, so one accounting entry can be linked to several cash
    /// movements, and one movement to several entries. Deleting an entry removes its links. The
    /// MOVCAJAS link sets no delete rule.
    /// </summary>
    [Table("ASIXCAJA")]
    [Descripcion("Establece la relacion de un asiento y un turno de caja. Sirve para registrar en que turno de caja se establecio el asiento contable.")]
    [ClavePrimaria("PK_ASIXCAJA")]
    [ClaveForanea("FK_ASIXCAJA_ASIENT", "ASIENT", "ASIENTOS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_ASIXCAJA_NROMOV", "NROMOV", "MOVCAJAS", "NROMOV")]
    public class AsixcajaModel
    {
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        [IsForeignKeyAttribute(Tabla = "ASIENTOS", Campo = "NUMERO")]
        public int Asient { get; set; }
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Nromov")]
        [Column("NROMOV")]
        [IsForeignKeyAttribute(Tabla = "MOVCAJAS", Campo = "NROMOV")]
        public int Nromov { get; set; }
    }

    /// <summary>
    /// A pure link table with a two-part key, NUMCAN and NUMASI. It references CANCELATORIOS and
    /// ASIENTOS, and neither foreign key sets a delete or update rule.
    /// </summary>
    [Table("ASIXCANCELATORIOS")]
    [Descripcion("Establece el asiento contable de un cancelatorio, en caso de que el mismo genere asiento contable.(sin uso)")]
    [ClavePrimaria("PK_ASIXCANCELATORIOS")]
    [ClaveForanea("FK_ASIXCANCELATORIOS_NUMASI", "NUMASI", "ASIENTOS", "NUMERO")]
    [ClaveForanea("FK_ASIXCANCELATORIOS_NUMCAN", "NUMCAN", "CANCELATORIOS", "NUMINT")]
    public class AsixcancelatoriosModel
    {
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Numcan")]
        [Column("NUMCAN")]
        [IsForeignKeyAttribute(Tabla = "CANCELATORIOS", Campo = "NUMINT")]
        public int Numcan { get; set; }
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Numasi")]
        [Column("NUMASI")]
        [IsForeignKeyAttribute(Tabla = "ASIENTOS", Campo = "NUMERO")]
        public int Numasi { get; set; }
    }

    /// <summary>
    /// Each definition points to an ATRIBUTOS_TIPOS row that chooses the input control used to load
    /// the value.
    /// </summary>
    [Table("ATRIBUTOS")]
    [Descripcion("Es el maestro de definicion de atributos opcionales de los articulos.")]
    [ClavePrimaria("PK_ATRIBUTOS")]
    [ClaveForanea("FK_ATRIBUTOS_TIPOCTRL", "TIPOCTRL", "ATRIBUTOS_TIPOS", "NUMERO")]
    public class AtributosModel
    {
        [IsPrimaryKeyAttribute]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        [MaxLength(250)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }
        /// <summary>
        /// A non-nullable int. A new instance holds 0 until a control type is assigned.
        /// </summary>
        [Display(Name = "Tipo")]
        [Column("TIPOCTRL")]
        [Descripcion("LBL:Tipo\nDES:Es el tipo de control que se va usar para su carga.")]
        [IsForeignKeyAttribute(Tabla = "ATRIBUTOS_TIPOS", Campo = "NUMERO")]
        public int Tipoctrl { get; set; }
        /// <summary>
        /// Capped at 4096 characters, which leaves room for long default values.
        /// </summary>
        [MaxLength(4096)]
        [Display(Name = "Valor por Defecto")]
        [Column("VALDEF")]
        [Descripcion("LBL:Valor por Defecto\nDES:Valor por defecto del atributo.")]
        public string Valdef { get; set; }
        /// <summary>
        /// Nullable, so a definition can leave this flag unset as well as true or false.
        /// </summary>
        [Display(Name = "Para todo articulo")]
        [Column("ARTICU")]
        [Descripcion("TIP:Boolean\nLBL:Para todo articulo\nDES:Define si es un atributo que se aplica a todos los articulos.")]
        public bool? Articu { get; set; }

        /// <summary>
        /// Esmeli and Meli_Id together tie a definition to an attribute on Mercado Libre.
        /// </summary>
        [Display(Name = "Desde MELI.")]
        [Column("ESMELI")]
        [Descripcion("TIP:boolean\nDES:Indica si es un atributo de Mercado Libre.\nLBL:Desde MELI.")]
        public bool? Esmeli { get; set; }

        [MaxLength(100)]
        [Display(Name = "Meli_Id")]
        [Column("MELI_ID")]
        [Descripcion("DES:ID de atributo de MELI")]
        public string Meli_Id { get; set; }

        // Alcance de la definición, como lo filtra la hoja de atributos del ABM de artículos
        // (ArticulosAbmService.ArmarAtributosAsync): activa para artículos, paquete/objeto/tipo de
        // objeto al que se aplica y secuencia en la hoja.
        [Display(Name = "Activo en artículos")]
        [Column("ACTIVOART")]
        public bool Activoart { get; set; }
        /// <summary>
        /// Unlike Articu and Esmeli, these scope fields are not nullable. A new instance therefore
        /// holds false for Activoart and 0 for Paquete, Objeto, Tipoobjeto and Secuencia until they
        /// are set.
        /// </summary>
        [Display(Name = "Paquete")]
        [Column("PAQUETE")]
        public short Paquete { get; set; }
        [Display(Name = "Objeto")]
        [Column("OBJETO")]
        public short Objeto { get; set; }
        [Display(Name = "Tipo de objeto")]
        [Column("TIPOOBJETO")]
        public short Tipoobjeto { get; set; }
        [Display(Name = "Secuencia")]
        [Column("SECUENCIA")]
        public short Secuencia { get; set; }
    }
}
