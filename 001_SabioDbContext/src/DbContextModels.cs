/*
 * Maps five database tables to plain C# entity classes with no behaviour of their own. Standard
 * DataAnnotations attributes give the table and column names, lengths, required flags and display
 * labels. Custom attributes from Comunes.Models add constraint names, indexes, foreign keys,
 * defaults and description text. Non-nullable value properties match columns that must have a
 * value, and nullable ones (int?, bool?, decimal?) allow a missing value.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Two-column table whose key constraint is named at class level by ClavePrimaria, while the
    /// key property itself is marked with IsPrimaryKey.
    /// </summary>
    [Table("CURVAS")]
    [ClavePrimaria("PK_CURVAS")]
    public class CurvasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// The null! initializer silences nullable warnings for a non-nullable string, so a new
        /// instance holds null until the caller sets Nombre; [Required] and MaxLength(20) only
        /// catch this when the model is validated.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; } = null!;
    }

    /// <summary>
    /// Only Numero is non-nullable here, so every other column may be null. The class-level Indice
    /// declares an index on the CUENTA column.
    /// </summary>
    [Table("DESCUENTOS_COBRANZAS")]
    [Descripcion("Son la definicion de descuentos o recargos que se otorgan al momento de cobrar segun la fecha.")]
    [ClavePrimaria("PK_DESCUENTOS_COBRANZAS")]
    [Indice("IDX_DESCUENTOS_COBRANZAS_CUENTA", "CUENTA")]
    public class Descuentos_CobranzasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// The Descripcion string packs two parts, a TIP and an LBL, separated by a newline. The
        /// same pattern appears on each bool? column of this class.
        /// </summary>
        [Display(Name = "Es Descuento")]
        [Column("ESDESCUENTO")]
        [Descripcion("TIP:boolean\nLBL:Es Descuento")]
        public bool? Esdescuento { get; set; }

        /// <summary>
        /// Diasdesde and Diashasta hold a range of days, and the model enforces no relation between
        /// the two bounds.
        /// </summary>
        [Display(Name = "Diasdesde")]
        [Column("DIASDESDE")]
        public int? Diasdesde { get; set; }

        [Display(Name = "Diashasta")]
        [Column("DIASHASTA")]
        public int? Diashasta { get; set; }

        /// <summary>
        /// Every decimal property in this file carries the same Firebird("MONTOS") attribute.
        /// </summary>
        [Display(Name = "Descuento")]
        [Column("DESCUENTO")]
        [Firebird("MONTOS")]
        public decimal? Descuento { get; set; }

        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int? Cuenta { get; set; }

        [Display(Name = "Toma F.Venc.")]
        [Column("TOMAFECVEN")]
        [Descripcion("TIP:Boolean\nLBL:Toma F.Venc.")]
        public bool? Tomafecven { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }

        [MaxLength(100)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string? Compro { get; set; }

        [Display(Name = "Desactivado")]
        [Column("DESACT")]
        [Descripcion("TIP:Boolean\nLBL:Desactivado")]
        public bool? Desact { get; set; }

        [Display(Name = "Toma Neto")]
        [Column("TOMANETO")]
        [Descripcion("TIP:Boolean\nLBL:Toma Neto")]
        public bool? Tomaneto { get; set; }
    }

    /// <summary>
    /// Each criterion column (rubro, subrubro, marca, cliente, artículo, categoría, día de semana,
    /// caducidad, prioridad, STRDES) gets its own Indice entry. TIPO is declared as a foreign key
    /// to TIPOS_DESCUENTOS.NUMERO.
    /// </summary>
    [Table("DESCUENTOS_X_VTA")]
    [Descripcion("Son los descuentos otorgados en operaciones de venta segun diferentes criterios, rubro, marca, cliente, producto, cantidad, etc.")]
    [ClavePrimaria("PK_DESCUENTOS_X_VTA")]
    [ClaveForanea("FK_DESCUENTOS_X_VTA_TIPO", "TIPO", "TIPOS_DESCUENTOS", "NUMERO")]
    [Indice("IDX_DESCUENTOS_X_VTA_CATEGO", "CATEGO")]
    [Indice("IDX_DESCUENTOS_X_VTA_CLIENT", "CLIENT")]
    [Indice("IDX_DESCUENTOS_X_VTA_CODART", "CODART")]
    [Indice("IDX_DESCUENTOS_X_VTA_DIASEM", "DIASEM")]
    [Indice("IDX_DESCUENTOS_X_VTA_FECCAD", "FECCAD")]
    [Indice("IDX_DESCUENTOS_X_VTA_MARCA", "MARCA")]
    [Indice("IDX_DESCUENTOS_X_VTA_PRIORI", "PRIORI")]
    [Indice("IDX_DESCUENTOS_X_VTA_RUBRO", "RUBRO")]
    [Indice("IDX_DESCUENTOS_X_VTA_STRDES", "STRDES")]
    [Indice("IDX_DESCUENTOS_X_VTA_SUBRUB", "SUBRUB")]
    public class Descuentos_X_VtaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Rubro, Subrub, Marca and Client are non-nullable value types, so a new instance holds 0
        /// for each. [Required] on a non-nullable value type always passes validation because the
        /// property can never be null.
        /// </summary>
        [Required]
        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        public short Rubro { get; set; }

        [Required]
        [Display(Name = "Subrub")]
        [Column("SUBRUB")]
        public short Subrub { get; set; }

        [Required]
        [Display(Name = "Marca")]
        [Column("MARCA")]
        public short Marca { get; set; }

        [Required]
        [Display(Name = "Client")]
        [Column("CLIENT")]
        public int Client { get; set; }

        [MaxLength(20)]
        [Display(Name = "Strdes")]
        [Column("STRDES")]
        public string? Strdes { get; set; }

        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public short? Priori { get; set; }

        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        public string? Codart { get; set; }

        [Display(Name = "Categoría")]
        [Column("CATEGO")]
        public short? Catego { get; set; }

        [MaxLength(20)]
        [Display(Name = "Diasem")]
        [Column("DIASEM")]
        public string? Diasem { get; set; }

        [Display(Name = "Volume")]
        [Column("VOLUME")]
        [Firebird("MONTOS")]
        public decimal? Volume { get; set; }

        [Display(Name = "Acumul")]
        [Column("ACUMUL")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Acumul { get; set; }

        [Display(Name = "Sumado")]
        [Column("SUMADO")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Sumado { get; set; }

        [Display(Name = "Feccad")]
        [Column("FECCAD")]
        public DateTime? Feccad { get; set; }

        /// <summary>
        /// Defecto("1") is only metadata. A new C# instance still holds 0 in Tipo until it is
        /// assigned. The foreign key is stated both here with IsForeignKey and on the class with
        /// ClaveForanea.
        /// </summary>
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Defecto("1")]
        [IsForeignKey(Tabla = "TIPOS_DESCUENTOS", Campo = "NUMERO")]
        public short Tipo { get; set; }

        [MaxLength(20)]
        [Display(Name = "Identi")]
        [Column("IDENTI")]
        public string? Identi { get; set; }

        [Display(Name = "Fecvig")]
        [Column("FECVIG")]
        public DateTime? Fecvig { get; set; }

        [Display(Name = "Maximo")]
        [Column("MAXIMO")]
        [Firebird("MONTOS")]
        public decimal? Maximo { get; set; }

        [Display(Name = "Multip")]
        [Column("MULTIP")]
        [Firebird("MONTOS")]
        public decimal? Multip { get; set; }

        [Display(Name = "Sindto")]
        [Column("SINDTO")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Sindto { get; set; }
    }

    /// <summary>
    /// Each row holds a name plus connection details: Server, Base, Puerto, Usuari and Passwd. All
    /// of these are nullable, so only Numero is guaranteed.
    /// </summary>
    [Table("DESTINOS_TRAN")]
    [Descripcion("Son los destinos en transacciones de sucursal a casa central.")]
    [ClavePrimaria("PK_DESTINOS_TRAN")]
    public class Destinos_TranModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        [MaxLength(100)]
        [Display(Name = "Server")]
        [Column("SERVER")]
        public string? Server { get; set; }

        [MaxLength(200)]
        [Display(Name = "Base")]
        [Column("BASE")]
        public string? Base { get; set; }

        [Display(Name = "Puerto")]
        [Column("PUERTO")]
        public int? Puerto { get; set; }

        [MaxLength(40)]
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        public string? Usuari { get; set; }

        [MaxLength(40)]
        [Display(Name = "Passwd")]
        [Column("PASSWD")]
        public string? Passwd { get; set; }
    }

    /// <summary>
    /// The key is composite, made of Origen and Destin together. Both columns reference
    /// MOVCONTABLES.ASIENT, so a row links two accounting entries, and the same pair can appear
    /// only once.
    /// </summary>
    [Table("DETAPLICACIONES")]
    [Descripcion("Es el detalle de las aplicaciones entre comprobantes contables por ejemplo Recibo a facturas.")]
    [ClavePrimaria("PK_DETAPLICACIONES")]
    [ClaveForanea("FK_DETAPLICACIONES_DESTIN", "DESTIN", "MOVCONTABLES", "ASIENT")]
    [ClaveForanea("FK_DETAPLICACIONES_ORIGEN", "ORIGEN", "MOVCONTABLES", "ASIENT")]
    public class DetaplicacionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Origen { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Destin")]
        [Column("DESTIN")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Destin { get; set; }

        /// <summary>
        /// Monto is the only non-key column that must hold a value. Being a decimal, it defaults to
        /// 0 when not set.
        /// </summary>
        [Required]
        [Display(Name = "Monto")]
        [Column("MONTO")]
        [Firebird("MONTOS")]
        public decimal Monto { get; set; }

        /// <summary>
        /// Nrodes is the longest text column in the file, at up to 1024 characters.
        /// </summary>
        [MaxLength(1024)]
        [Display(Name = "Nrodes")]
        [Column("NRODES")]
        public string? Nrodes { get; set; }
    }

}
