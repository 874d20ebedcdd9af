/*
 * Entity classes that map database tables to C# properties through attributes, with no behaviour
 * of their own. Each property carries its column name, a display label and, where they apply, a
 * required flag, a maximum length, a SQL type string, a default and the table and column it
 * references. Each class lists its primary key, foreign keys, indexes, checks and key generator
 * name in attributes above it. A foreign key therefore appears twice: once on the class and once
 * on the property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Three foreign keys point USUANU, USUCAR and USUUSO at USUARIOS.NUMERO. The index column
    /// lists are comma-separated strings, so IDX_CONTPROV_LOOKUP covers CTACTE, COMPRO and ESTADO
    /// together. The check clauses are literal SQL.
    /// </summary>
    [Table("CONTABLES_PROVISORIOS")]
    [ClavePrimaria("PK_CONTABLES_PROVISORIOS")]
    [ClaveForanea("FK_CONTPROV_ASIENT", "ASIENT", "ASIENTOS", "NUMERO")]
    [ClaveForanea("FK_CONTPROV_COMPRO", "COMPRO", "COMPROBANTES", "CODIGO")]
    [ClaveForanea("FK_CONTPROV_CTACTE", "CTACTE", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_CONTPROV_MONEDA", "MONEDA", "MONEDAS", "NUMERO")]
    [ClaveForanea("FK_CONTPROV_TURCAJ", "TURCAJ", "MOVCAJAS", "NROMOV")]
    [ClaveForanea("FK_CONTPROV_USUANU", "USUANU", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_CONTPROV_USUCAR", "USUCAR", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_CONTPROV_USUUSO", "USUUSO", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_CONTPROV_VENDED", "VENDED", "VENDEDORES", "NUMERO")]
    [Indice("IDX_CONTPROV_FCAR", "FECCAR")]
    [Indice("IDX_CONTPROV_LOOKUP", "CTACTE,COMPRO,ESTADO")]
    [Indice("IDX_CONTPROV_VEND", "VENDED,ESTADO")]
    [Chequeo("CK_CONTPROV_ESPRES", "CHECK (ESPRES IN (0,1))")]
    [Chequeo("CK_CONTPROV_ESTADO", "CHECK (ESTADO IN ('P','A','C'))")]
    [SabioPkGenerator("GEN_PROV")]
    public class Contables_ProvisoriosModel
    {
       /// <summary>
       /// The class names GEN_PROV as the key generator for this table.
       /// </summary>
       [IsPrimaryKey] [Required] [Display(Name = "Número")] [Column("NUMERO")] public int Numero { get; set; }
        /// <summary>
        /// Any change to the foreign key here must also be made in FK_CONTPROV_COMPRO on the class,
        /// and the same holds for every other foreign key column.
        /// </summary>
        [Required] [MaxLength(3)] [Display(Name = "Comprobante")] [Column("COMPRO")] [IsForeignKey(Tabla = "COMPROBANTES", Campo = "CODIGO")] public string Compro { get; set; }
        [Required] [Display(Name = "Cta.Cte.")] [Column("CTACTE")] [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")] public int Ctacte { get; set; }
        [Required] [Display(Name = "Vended")] [Column("VENDED")] [IsForeignKey(Tabla = "VENDEDORES", Campo = "NUMERO")] public short Vended { get; set; }
        /// <summary>
        /// Being a non-nullable DateTime, an unset Feccar holds DateTime.MinValue in C#, not null,
        /// even though the column declares CURRENT_TIMESTAMP as its default.
        /// </summary>
        [Required] [Display(Name = "Feccar")] [Column("FECCAR")] [Firebird("TIMESTAMP")] [Defecto("CURRENT_TIMESTAMP")] public DateTime Feccar { get; set; }
        /// <summary>
        /// Usucar and Moneda are non-nullable shorts without Required, so an unset value is 0
        /// rather than null. Every column that references USUARIOS.NUMERO in this file is a short.
        /// </summary>
        [Display(Name = "Usucar")] [Column("USUCAR")] [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")] public short Usucar { get; set; }
        [Display(Name = "Turcaj")] [Column("TURCAJ")] [IsForeignKey(Tabla = "MOVCAJAS", Campo = "NROMOV")] public int? Turcaj { get; set; }
        [Display(Name = "Moneda")] [Column("MONEDA")] [IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")] public short Moneda { get; set; }
        /// <summary>
        /// Tasa keeps six decimal places and defaults to 1, while Imptot keeps four.
        /// </summary>
        [Display(Name = "Tasa")] [Column("TASA")] [Firebird("NUMERIC(18,6)")] [Defecto("1")] public decimal? Tasa { get; set; }
        [Required] [Display(Name = "Imptot")] [Column("IMPTOT")] [Firebird("NUMERIC(18,4)")] public decimal Imptot { get; set; }
        /// <summary>
        /// CK_CONTPROV_ESPRES limits this short to 0 or 1.
        /// </summary>
        [Required] [Display(Name = "Espres")] [Column("ESPRES")] [Defecto("0")] public short Espres { get; set; }
        /// <summary>
        /// 2147483647 is int.MaxValue, so this length limit puts no practical bound on Observ or
        /// Datos.
        /// </summary>
        [MaxLength(2147483647)] [Display(Name = "Observación")] [Column("OBSERV")] public string Observ { get; set; }
        [Required] [MaxLength(2147483647)] [Display(Name = "Datos")] [Column("DATOS")] public string Datos { get; set; }
        /// <summary>
        /// The default is written with SQL quotes, as 'P', and CK_CONTPROV_ESTADO allows only P, A
        /// or C.
        /// </summary>
        [Required] [MaxLength(1)] [Display(Name = "Estado")] [Column("ESTADO")] [Firebird("CHAR(1)")] [Defecto("'P'")] public string Estado { get; set; }
        /// <summary>
        /// These columns are nullable, and the user columns come paired with a timestamp: Usuuso
        /// with Fecuso, and Usuanu with Fecanu and Motanu.
        /// </summary>
        [Display(Name = "Asiento")] [Column("ASIENT")] [IsForeignKey(Tabla = "ASIENTOS", Campo = "NUMERO")] public int? Asient { get; set; }
        [Display(Name = "Usuuso")] [Column("USUUSO")] [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")] public short? Usuuso { get; set; }
        [Display(Name = "Fecuso")] [Column("FECUSO")] [Firebird("TIMESTAMP")] public DateTime? Fecuso { get; set; }
        [Display(Name = "Usuanu")] [Column("USUANU")] [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")] public short? Usuanu { get; set; }
        [Display(Name = "Fecanu")] [Column("FECANU")] [Firebird("TIMESTAMP")] public DateTime? Fecanu { get; set; }
        [MaxLength(250)] [Display(Name = "Motanu")] [Column("MOTANU")] public string Motanu { get; set; }

    }

    /// <summary>
    /// The foreign key declares AlBorrar = "CASCADE" on PROVIS, so deleting a CONTABLES_PROVISORIOS
    /// row also removes its image rows, provided the constraint is created as declared.
    /// </summary>
    [Table("CONTABLES_PROVISORIOS_IMG")]
    [ClavePrimaria("PK_CONTABLES_PROVISORIOS_IMG")]
    [ClaveForanea("FK_CONTPROVIMG_PROV", "PROVIS", "CONTABLES_PROVISORIOS", "NUMERO", AlBorrar = "CASCADE")]
    [Indice("IDX_CONTPROVIMG_PROV", "PROVIS")]
    [SabioPkGenerator("GEN_PROV_IMG")]
    public class Contables_Provisorios_ImgModel
    {
       [IsPrimaryKey] [Required] [Display(Name = "Número")] [Column("NUMERO")] public int Numero { get; set; }
        [Required] [Display(Name = "Provis")] [Column("PROVIS")] [IsForeignKey(Tabla = "CONTABLES_PROVISORIOS", Campo = "NUMERO")] public int Provis { get; set; }
        /// <summary>
        /// Orden is nullable but the column defaults to 0.
        /// </summary>
        [Display(Name = "Orden")] [Column("ORDEN")] [Defecto("0")] public short? Orden { get; set; }
        [MaxLength(50)] [Display(Name = "Mimetype")] [Column("MIMETYPE")] public string Mimetype { get; set; }
        /// <summary>
        /// Imagen holds the raw bytes and is required, while Mimetype is optional and up to 50
        /// characters.
        /// </summary>
        [Required] [Display(Name = "Imagen")] [Column("IMAGEN")] public byte[] Imagen { get; set; }

    }

    /// <summary>
    /// Unlike CONTABLES_PROVISORIOS, no key generator is declared for this table.
    /// </summary>
    [Table("CONVENIOS")]
    [ClavePrimaria("PK_CONVENIOS")]
    public class ConveniosModel
    {
       [IsPrimaryKey] [Required] [Display(Name = "Número")] [Column("NUMERO")] public int Numero { get; set; }
        [MaxLength(40)] [Display(Name = "Nombre")] [Column("NOMBRE")] public string Nombre { get; set; }

    }

    [Table("CONVENIO_PROVEEDOR")]
    [ClavePrimaria("PK_CONVEN_PROV")]
    [ClaveForanea("FK_CONVEN_PROV_CON", "CONVEN", "CONVENIOS", "NUMERO")]
    [ClaveForanea("FK_CONVEN_PROV_PRO", "PROVEE", "CUENTAS", "NUMINT")]
    public class Convenio_ProveedorModel
    {
       /// <summary>
       /// Two properties carry IsPrimaryKey, so the key is the pair Conven plus Codlab.
       /// </summary>
       [IsPrimaryKey] [Required] [Display(Name = "Conven")] [Column("CONVEN")] [IsForeignKey(Tabla = "CONVENIOS", Campo = "NUMERO")] public int Conven { get; set; }
        [IsPrimaryKey] [Required] [Display(Name = "Codlab")] [Column("CODLAB")] public int Codlab { get; set; }
        /// <summary>
        /// Provee references CUENTAS.NUMINT, the same target as Ctacte in CONTABLES_PROVISORIOS.
        /// </summary>
        [Required] [Display(Name = "Provee")] [Column("PROVEE")] [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")] public int Provee { get; set; }
        [MaxLength(40)] [Display(Name = "Labora")] [Column("LABORA")] public string Labora { get; set; }

    }

    [Table("COTIZACIONES")]
    [Descripcion("Son las cotizaciones de monedas para saber como convertir en caso de operaciones en monedas diferentes a la local (1-pesos)")]
    [ClavePrimaria("PK_COTIZACIONES")]
    [ClaveForanea("FK_COTIZACIONES_MONEDA", "MONEDA", "MONEDAS", "NUMERO")]
    [ClaveForanea("FK_COTIZACIONES_RESPEC", "RESPEC", "MONEDAS", "NUMERO")]
    public class CotizacionesModel
    {
       /// <summary>
       /// The key is Moneda plus Fecha, which allows one row per currency per date.
       /// </summary>
       [IsPrimaryKey] [Required] [Display(Name = "Moneda")] [Column("MONEDA")] [IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")] public short Moneda { get; set; }
        [IsPrimaryKey] [Required] [Display(Name = "Fecha")] [Column("FECHA")] public DateTime Fecha { get; set; }
        /// <summary>
        /// The type string is TASAS, a name, where the other columns spell out a type such as
        /// NUMERIC(18,6).
        /// </summary>
        [Required] [Display(Name = "Tasa")] [Column("TASA")] [Firebird("TASAS")] public decimal Tasa { get; set; }
        /// <summary>
        /// Respec also references MONEDAS but is not required, and as a short it is 0 when unset.
        /// </summary>
        [Display(Name = "Respecto a")] [Column("RESPEC")] [Descripcion("LBL:Respecto a")] [IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")] public short Respec { get; set; }

    }

    [Table("CRM_AGENTES")]
    [Descripcion("En modulo CRM, son los agentes encargados de resolver los incidentes, refiere a un usuario del sistema para heredar sus permisos de casos de uso.")]
    [ClavePrimaria("PK_CRM_AGENTES")]
    [ClaveForanea("FK_CRM_AGENTES_USUARIO", "USUARIO", "USUARIOS", "NUMERO")]
    public class Crm_AgentesModel
    {
       [IsPrimaryKey] [Required] [Display(Name = "Número")] [Column("NUMERO")] public int Numero { get; set; }
        [Required] [MaxLength(40)] [Display(Name = "Nombre")] [Column("NOMBRE")] public string Nombre { get; set; }
        /// <summary>
        /// Usuario is a short, matching the other columns in this file that reference
        /// USUARIOS.NUMERO.
        /// </summary>
        [Required] [Display(Name = "Usuario")] [Column("USUARIO")] [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")] public short Usuario { get; set; }

    }

}
