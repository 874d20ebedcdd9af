/*
 * Maps database tables to plain property classes whose attributes carry the schema: table and
 * column names, sizes, Firebird types, primary and foreign keys, indexes, check constraints and
 * the generator that numbers each row. The classes hold no logic, so the rules they keep are the
 * ones these attributes declare. Movnocontables rows are headers that Movnocon_Domicilios and
 * Movobras attach to through MOVNOCONTABLES.NUMINT. Movprecios rows record price imports and their
 * reversals, and Movprecios_Arc keeps the uploaded files of each one. A column renamed here must
 * change in its Column attribute and in every class-level key, index or check that names it.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Each class-level ClaveForanea names the same column and target as the IsForeignKey on its
    /// property, so the two must be edited together. NROCOM and FECANU get indexes, and new NUMINT
    /// values come from the generator GEN_NOCON.
    /// </summary>
    [Table("MOVNOCONTABLES")]
    [Descripcion("Movimientos No Contables: Tabla fundamental. Son las cabeceras de las transacciones no contables de Venta o Compras.\nComo por ejemplo: Cotizaciones (COT), Pedidos (PED), Remitos (REM), Ordenes de compra (OCO), etc.")]
    [ClavePrimaria("PK_MOVNOCONTABLES")]
    [ClaveForanea("FK_MOVNOCONTABLES", "FORPAG", "FORPAGOS", "NUMERO")]
    [ClaveForanea("FK_MOVNOCONTABLES1", "LISPRE", "LISTAPRECIOS", "NUMERO")]
    [ClaveForanea("FK_MOVNOCONTABLES2", "VENDED", "VENDEDORES", "NUMERO")]
    [ClaveForanea("FK_MOVNOCONTABLES_DEPOSI", "DEPOSI", "DEPOSITOS", "NUMERO")]
    [ClaveForanea("FK_MOVNOCONTABLES_ESTADO", "ESTADO", "ESTADOSNOCON", "NUMERO")]
    [ClaveForanea("FK_MOVNOCONTABLES_RESPON", "RESPON", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_MOVNOCON_REFERENCE_COMPROBA", "COMPRO", "COMPROBANTES", "CODIGO")]
    [ClaveForanea("FK_MOVNOCON_REFERENCE_CUENTAS", "CTACTE", "CUENTAS", "NUMINT")]
    [Indice("IDX_MOVNOCONTABLES_NROCOM", "NROCOM")]
    [Indice("MOVNOCONTABLES_IDX_FECANU", "FECANU")]
    [SabioPkGenerator("GEN_NOCON")]
    public class MovnocontablesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Compro is a fixed CHAR(3) holding a COMPROBANTES.CODIGO such as COT or PED, and
        /// MaxLength(3) lets validation reject a four-character code before it is written.
        /// </summary>
        [Required]
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        [Firebird("CHAR(3)")]
        [IsForeignKey(Tabla = "COMPROBANTES", Campo = "CODIGO")]
        public string Compro { get; set; }

        [MaxLength(13)]
        [Display(Name = "Nrocom")]
        [Column("NROCOM")]
        public string Nrocom { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Fecven")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        /// <summary>
        /// Ctacte is an int that cannot be null, so an account never set reads as 0 rather than
        /// null. It points at CUENTAS.NUMINT, not at a NUMERO column like most other references
        /// here.
        /// </summary>
        [Required]
        [Display(Name = "Cta.Cte.")]
        [Column("CTACTE")]
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Ctacte { get; set; }

        [MaxLength(1024)]
        [Display(Name = "Atenci")]
        [Column("ATENCI")]
        public string Atenci { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short? Moneda { get; set; }

        /// <summary>
        /// The Firebird attribute names the column's type or domain in place of a plain SQL type.
        /// Tasa and Factor use TASAS, amounts below use MONTOS and percentages use PORCENTAJES, so
        /// a change of domain goes in that attribute and not in the C# type.
        /// </summary>
        [Display(Name = "Tasa")]
        [Column("TASA")]
        [Firebird("TASAS")]
        public decimal? Tasa { get; set; }

        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        public short? Unineg { get; set; }

        [MaxLength(10240)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Alicu1")]
        [Column("ALICU1")]
        [Firebird("PORCENTAJES")]
        public decimal? Alicu1 { get; set; }

        [Display(Name = "Alicu2")]
        [Column("ALICU2")]
        [Firebird("PORCENTAJES")]
        public decimal? Alicu2 { get; set; }

        [Display(Name = "Neto1")]
        [Column("NETO1")]
        [Firebird("MONTOS")]
        public decimal? Neto1 { get; set; }

        [Display(Name = "Neto2")]
        [Column("NETO2")]
        [Firebird("MONTOS")]
        public decimal? Neto2 { get; set; }

        [Display(Name = "Nograb")]
        [Column("NOGRAB")]
        [Firebird("MONTOS")]
        public decimal? Nograb { get; set; }

        [Display(Name = "Iva1")]
        [Column("IVA1")]
        [Firebird("MONTOS")]
        public decimal? Iva1 { get; set; }

        [Display(Name = "Iva2")]
        [Column("IVA2")]
        [Firebird("MONTOS")]
        public decimal? Iva2 { get; set; }

        [Display(Name = "Total")]
        [Column("TOTAL")]
        [Firebird("MONTOS")]
        public decimal? Total { get; set; }

        [Display(Name = "Descue")]
        [Column("DESCUE")]
        [Firebird("MONTOS")]
        public decimal? Descue { get; set; }

        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string Strdes { get; set; }

        [Display(Name = "Pordes")]
        [Column("PORDES")]
        [Firebird("PORCENTAJES")]
        public decimal? Pordes { get; set; }

        /// <summary>
        /// Forpag, Lispre and Vended are shorts that cannot be null and carry no Required, so an
        /// object never given a value holds 0, and that 0 is the reference it carries to FORPAGOS,
        /// LISTAPRECIOS or VENDEDORES.
        /// </summary>
        [Display(Name = "Forpag")]
        [Column("FORPAG")]
        [IsForeignKey(Tabla = "FORPAGOS", Campo = "NUMERO")]
        public short Forpag { get; set; }

        [Display(Name = "Lispre")]
        [Column("LISPRE")]
        [IsForeignKey(Tabla = "LISTAPRECIOS", Campo = "NUMERO")]
        public short Lispre { get; set; }

        [Display(Name = "Factor")]
        [Column("FACTOR")]
        [Firebird("TASAS")]
        public decimal? Factor { get; set; }

        [Display(Name = "Vended")]
        [Column("VENDED")]
        [IsForeignKey(Tabla = "VENDEDORES", Campo = "NUMERO")]
        public short Vended { get; set; }

        /// <summary>
        /// Required on a short that cannot be null accepts 0, because RequiredAttribute only
        /// rejects null or empty strings, so Respon and Deposi must be set by the caller to pass a
        /// real reference.
        /// </summary>
        [Required]
        [Display(Name = "Respon")]
        [Column("RESPON")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short Respon { get; set; }

        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public short Deposi { get; set; }

        /// <summary>
        /// Numori and Depori are nullable and declare no foreign key, so the annotations accept
        /// null or any number here.
        /// </summary>
        [Display(Name = "Numori")]
        [Column("NUMORI")]
        public int? Numori { get; set; }

        [Display(Name = "Depori")]
        [Column("DEPORI")]
        public short? Depori { get; set; }

        /// <summary>
        /// Fecanu is nullable and is the column behind the index MOVNOCONTABLES_IDX_FECANU declared
        /// on the class.
        /// </summary>
        [Display(Name = "Fecanu")]
        [Column("FECANU")]
        public DateTime? Fecanu { get; set; }

        /// <summary>
        /// Defecto gives "1" as the column default, while a newly constructed object still holds 0
        /// in Estado until the caller sets it.
        /// </summary>
        [Required]
        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "ESTADOSNOCON", Campo = "NUMERO")]
        public short Estado { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nrodes")]
        [Column("NRODES")]
        public string Nrodes { get; set; }

        [Display(Name = "Impint")]
        [Column("IMPINT")]
        [Firebird("MONTOS")]
        public decimal? Impint { get; set; }

        [MaxLength(250)]
        [Display(Name = "Texto1")]
        [Column("TEXTO1")]
        public string Texto1 { get; set; }

        [MaxLength(250)]
        [Display(Name = "Texto2")]
        [Column("TEXTO2")]
        public string Texto2 { get; set; }

        [Display(Name = "Canti1")]
        [Column("CANTI1")]
        [Firebird("MONTOS")]
        public decimal? Canti1 { get; set; }

        [Display(Name = "Canti2")]
        [Column("CANTI2")]
        [Firebird("MONTOS")]
        public decimal? Canti2 { get; set; }

        /// <summary>
        /// Hora keeps the time apart from Fecha: a movement at 14:30 has its date in Fecha and
        /// 14:30:00 as this TimeSpan.
        /// </summary>
        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [Display(Name = "Fecing")]
        [Column("FECING")]
        public DateTime? Fecing { get; set; }

        [MaxLength(100)]
        [Display(Name = "Titula")]
        [Column("TITULA")]
        public string Titula { get; set; }

        [Display(Name = "Saldo")]
        [Column("SALDO")]
        [Firebird("MONTOS")]
        public decimal? Saldo { get; set; }

        /// <summary>
        /// Codcli, Prefijo and Compor have no MaxLength, so validation puts no length limit on
        /// them.
        /// </summary>
        [Display(Name = "Codcli")]
        [Column("CODCLI")]
        public string Codcli { get; set; }

        /// <summary>'T' en las operaciones de compra, 'F' en las de venta (EstadisticasService).</summary>
        [Display(Name = "Compra")]
        [Column("COMPRA")]
        [Firebird("CHAR(1)")]
        public char? Compra { get; set; }
        [Display(Name = "Valor")]
        [Column("VALOR")]
        [Firebird("MONTOS")]
        public decimal? Valor { get; set; }

        [Display(Name = "Cantidad")]
        [Column("CANTIDAD")]
        [Firebird("MONTOS")]
        public decimal? Cantidad { get; set; }

        [Display(Name = "Costtot")]
        [Column("COSTTOT")]
        [Firebird("MONTOS")]
        public decimal? Costtot { get; set; }

        /// <summary>
        /// Anular is a nullable bool, so it has three states: true, false and null.
        /// </summary>
        [Display(Name = "Anular")]
        [Column("ANULAR")]
        public bool? Anular { get; set; }

        [Display(Name = "Prefijo")]
        [Column("PREFIJO")]
        public string Prefijo { get; set; }

        [Display(Name = "Prenum")]
        [Column("PRENUM")]
        public int? Prenum { get; set; }

        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int? Asient { get; set; }

        [Display(Name = "Compor")]
        [Column("COMPOR")]
        public string Compor { get; set; }
    }

    /// <summary>
    /// The two IsPrimaryKey properties form a composite key, so a given movement and address pair
    /// appears at most once and needs no generator. Both foreign keys are declared with CASCADE, so
    /// deleting either the movement or the address removes the link rows.
    /// </summary>
    [Table("MOVNOCON_DOMICILIOS")]
    [ClavePrimaria("PK_MOVNOCON_DOMICILIOS")]
    [ClaveForanea("FK_MOVNOCON_DOMICILIOS_DOMICI", "DOMICI", "DOMICILIOS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_MOVNOCON_DOMICILIOS_NOCON", "NOCON", "MOVNOCONTABLES", "NUMINT", AlBorrar = "CASCADE")]
    public class Movnocon_DomiciliosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nocon")]
        [Column("NOCON")]
        [IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
        public int Nocon { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Domicilio")]
        [Column("DOMICI")]
        [IsForeignKey(Tabla = "DOMICILIOS", Campo = "NUMERO")]
        public int Domici { get; set; }
    }

    /// <summary>
    /// The key is NUMINT alone, taken from GEN_MOB, so the key does not stop the same movement and
    /// work pair from appearing twice. Deleting the movement is declared to cascade here, while the
    /// OBRAS key has no AlBorrar.
    /// </summary>
    [Table("MOVOBRAS")]
    [ClavePrimaria("PK_MOVOBRAS")]
    [ClaveForanea("FK_MOVOBRAS_REFERENCE_MOVNOC", "NUMMOV", "MOVNOCONTABLES", "NUMINT", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_MOVOBRAS_REFERENCE_OBRAS", "NUMOBR", "OBRAS", "NUMINT")]
    [SabioPkGenerator("GEN_MOB")]
    public class MovobrasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Required]
        [Display(Name = "Nummov")]
        [Column("NUMMOV")]
        [IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
        public int Nummov { get; set; }

        [Required]
        [Display(Name = "Numobr")]
        [Column("NUMOBR")]
        [IsForeignKey(Tabla = "OBRAS", Campo = "NUMINT")]
        public int Numobr { get; set; }
    }

    /// <summary>
    /// The Chequeo constraints limit Accion, Origen and Campo to the listed words. Accion's
    /// MaxLength of 10 fits the eight letters of REVIERTE, and any new word added to a check must
    /// also fit the MaxLength of its column.
    /// </summary>
    [Table("MOVPRECIOS")]
    [Descripcion("Movimiento de una importacion de precios o de su reversion. Cada fila es una version cerrada: revertir crea otra fila y no pisa esta. REVERTIDO es lo unico que se actualiza despues.\nGEN: GEN_MOVPRECIOS")]
    [ClavePrimaria("PK_MOVPRECIOS")]
    [ClaveForanea("FK_MOVPRECIOS_USUARI", "USUARI", "USUARIOS", "NUMERO")]
    [Indice("IDX_MOVPRECIOS_FECHA", "FECHA")]
    [Chequeo("CK_MOVPRECIOS_ACCION", "CHECK (ACCION IN ('APLICA', 'REVIERTE'))")]
    [Chequeo("CK_MOVPRECIOS_CAMPO", "CHECK (CAMPO IS NULL OR CAMPO IN ('COSREP', 'PRELIS', 'BONIFI', 'PORUTI'))")]
    [Chequeo("CK_MOVPRECIOS_ORIGEN", "CHECK (ORIGEN IN ('LISTA', 'MAPEO'))")]
    [SabioPkGenerator("GEN_MOVPRECIOS")]
    public class MovpreciosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Identificador del movimiento. Lo asigna GEN_MOVPRECIOS.")]
        public int Numero { get; set; }

        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        [Descripcion("DES: Fecha en que se aplico la importacion o la reversion.")]
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Hora is a string of up to 16 characters here, unlike the TimeSpan Hora in
        /// MovnocontablesModel, so code that reads both must not treat them alike.
        /// </summary>
        [MaxLength(16)]
        [Display(Name = "Hora")]
        [Column("HORA")]
        [Descripcion("DES: Hora del movimiento, en el mismo criterio que LOGS.")]
        public string Hora { get; set; }

        [Required]
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        [Descripcion("DES: Usuario que aplico la importacion o la reversion.")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short Usuari { get; set; }

        [Required]
        [MaxLength(10)]
        [Display(Name = "Accion")]
        [Column("ACCION")]
        [Descripcion("DES: APLICA cuando se escribio el precio. REVIERTE cuando esta fila deshace otra.")]
        public string Accion { get; set; }

        /// <summary>
        /// Revierte and Revertido link a pair of rows. When import 15 is undone by a reversal
        /// numbered 22, row 22 is inserted with Revierte 15, and row 15 then gets Revertido 22
        /// through its one later update, while its other columns stay as inserted.
        /// </summary>
        [Display(Name = "Revierte")]
        [Column("REVIERTE")]
        [Descripcion("DES: Si esta fila deshace otra, el NUMERO de ese MOVPRECIOS. Vacio en una importacion. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Revierte { get; set; }

        [Display(Name = "Revertido")]
        [Column("REVERTIDO")]
        [Descripcion("DES: Si alguien ya deshizo esta fila, el NUMERO del MOVPRECIOS de la reversion. Es lo unico que se actualiza despues de insertar. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Revertido { get; set; }

        [Display(Name = "Numimp")]
        [Column("NUMIMP")]
        [Descripcion("DES: Definicion de IMPORTACIONES usada, si la hubo. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Numimp { get; set; }

        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        [Descripcion("DES: Rubro de la lista, RUBROS_ART.NUMERO. No es foreign key para que frmGenerar lo deje nullable.")]
        public short? Rubro { get; set; }

        /// <summary>
        /// Campo may be null, as its check allows, when one movement wrote more than one of the
        /// four fields.
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Campo")]
        [Column("CAMPO")]
        [Descripcion("DES: COSREP, PRELIS, BONIFI o PORUTI. Vacio si el movimiento toco mas de un campo: en ese caso el campo va en el detalle.")]
        public string Campo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Proveedor")]
        [Column("PROVEED")]
        [Descripcion("DES: Nombre del proveedor, para filtrar el historial.\nLBL: Proveedor")]
        public string Proveed { get; set; }

        [MaxLength(10000)]
        [Display(Name = "Pedido")]
        [Column("PEDIDO")]
        [Descripcion("DES: Texto que le mandaron al agente. Si salio de la pantalla de Importaciones, el nombre de la definicion.")]
        public string Pedido { get; set; }

        [MaxLength(40)]
        [Display(Name = "Borrador")]
        [Column("BORRADOR")]
        [Descripcion("DES: Identificador del borrador del chat, cuando el movimiento salio de ahi.")]
        public string Borrador { get; set; }

        /// <summary>
        /// Origen is Required and its check allows only LISTA or MAPEO, so a null or any other word
        /// fails.
        /// </summary>
        [Required]
        [MaxLength(10)]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [Descripcion("DES: LISTA si se aplico desde el borrador del chat. MAPEO si se ejecuto la importacion columna por columna.")]
        public string Origen { get; set; }

        /// <summary>
        /// Cantid is an int that cannot be null, so a movement that wrote no articles stores 0.
        /// </summary>
        [Required]
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Descripcion("DES: Cantidad de articulos que este movimiento escribio.")]
        public int Cantid { get; set; }
    }

    /// <summary>
    /// NUMMOV and ORDEN form a unique pair. Movement 15 with two files has rows with Orden 1 and 2,
    /// and a third row with Orden 2 would break the key. The reversal 22 gets no rows. The
    /// MOVPRECIOS key declares no AlBorrar, unlike the cascades above.
    /// </summary>
    [Table("MOVPRECIOS_ARC")]
    [Descripcion("Archivo original subido con el movimiento de precios, con el nombre con el que entro. Una fila por archivo. La reversion no copia el archivo: queda en el movimiento de origen.\nGEN: GEN_MOVPRECIOS_ARC")]
    [ClavePrimaria("PK_MOVPRECIOS_ARC")]
    [ClaveUnica("UK_MOVPRECIOS_ARC_ORDEN", "NUMMOV,ORDEN")]
    [ClaveForanea("FK_MOVPRECIOS_ARC_NUMMOV", "NUMMOV", "MOVPRECIOS", "NUMERO")]
    [Indice("IDX_MOVPRECIOS_ARC_NUMMOV", "NUMMOV")]
    [SabioPkGenerator("GEN_MOVPRECIOS_ARC")]
    public class Movprecios_ArcModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Identificador del archivo. Lo asigna GEN_MOVPRECIOS_ARC.")]
        public int Numero { get; set; }

        [Required]
        [Display(Name = "Movimiento")]
        [Column("NUMMOV")]
        [Descripcion("DES: Movimiento de precios al que pertenece el archivo.\nLBL: Movimiento")]
        [IsForeignKey(Tabla = "MOVPRECIOS", Campo = "NUMERO")]
        public int Nummov { get; set; }

        [Required]
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        [Descripcion("DES: Orden del archivo dentro del movimiento. Empieza en 1.")]
        public short Orden { get; set; }

        [Required]
        [MaxLength(250)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        [Descripcion("DES: Nombre original del archivo, tal como lo subio el usuario.")]
        public string Nombre { get; set; }

        [Required]
        [MaxLength(20)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Descripcion("DES: Tipo de archivo. EXCEL, en el mismo criterio que ARCHIVOSIMP.TIPO.")]
        public string Tipo { get; set; }

        /// <summary>
        /// Data holds the whole original file as one byte array and is Required, so a row cannot be
        /// saved without its content.
        /// </summary>
        [Required]
        [Display(Name = "Contenido")]
        [Column("DATA")]
        [Descripcion("DES: Bytes del archivo original. BLOB binario, no texto.\nLBL: Contenido")]
        public byte[] Data { get; set; }
    }
}
