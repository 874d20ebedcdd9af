/*
 * Maps one row of the COMPROBANTES table, the master definition of each voucher type, to a
 * property bag with no logic of its own. Column ties each property to its database column, and
 * data-annotation attributes set the validation limits. The class-level attributes name the
 * primary key and the foreign key from TIPO to TIPOCOM.NUMERO, and declare three indexes, one each
 * on AFESTK, SIGCPR and CPRSTK. Most numeric flags are short codes whose meaning is written only
 * in the Descripcion text, so code that reads them compares against those raw numbers.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// The ClaveForanea arguments read as constraint name, local column, referenced table, then
    /// referenced column, as the matching IsForeignKey on Tipo confirms.
    /// </summary>
    [Table("COMPROBANTES")]
    [Descripcion("Es el alma del sistema. Contiene la definicion maestra de cada comprobante que representa una transaccion,\nya sea contable, no contable o de stock y de cualquier tipo:\n1-Ventas\n2-Compras\n3-Stock\n4-Cobros\n5-Pagos\n6-Internos\n7-Retenciones por Pagos\n8-Retenciones por Cobranzas")]
    [ClavePrimaria("PK_COMPROBANTES")]
    [ClaveForanea("FK_COMPROBANTES_TIPO", "TIPO", "TIPOCOM", "NUMERO")]
    [Indice("IDX_COMPROBANTES", "AFESTK")]
    [Indice("IDX_COMPROBANTES_CPRSIG", "SIGCPR")]
    [Indice("IDX_COMPROBANTES_CPRSTK", "CPRSTK")]
    public class ComprobantesModel
    {
        /// <summary>
        /// Codigo is the only property marked IsPrimaryKey, so this three-character code alone
        /// identifies a definition. ComproxtalModel.Compro points back to it, and Contra uses the
        /// same CHAR(3) width.
        /// </summary>
        [IsPrimaryKey]
        [Required(AllowEmptyStrings = false)]
        [MaxLength(3)]
        [Display(Name = "Código")]
        [Column("CODIGO"), Firebird("CHAR(3)")]
        public string Codigo { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// Required on a non-nullable short can never fail because the value is never null. The
        /// default 0 passes even though the listed types run from 1 to 8.
        /// </summary>
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Descripcion("DES:Tipo de comprobante: 1.Ventas,2.Compras,3.Stock,4.Cobros,5.Pagos,6.Internos,7.Retenciones por Pagos,8.Retenciones por Cobranzas")]
        [IsForeignKey(Tabla = "TIPOCOM", Campo = "NUMERO")]
        public short Tipo { get; set; }

        /// <summary>
        /// Afesal only says whether the balance is touched. The direction is held apart in Signo,
        /// so the two are read together.
        /// </summary>
        [Required]
        [Display(Name = "Afesal")]
        [Column("AFESAL")]
        [Descripcion("TIP:BOOLEAN\nDES:Define si afecta al saldo de las cuentas corrientes.")]
        public bool Afesal { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1)]
        [Display(Name = "Signo")]
        [Column("SIGNO"), Firebird("CHAR(1)")]
        [Descripcion("DES:Define el signo de como afecta a las cuentas corrientes.")]
        public string Signo { get; set; }

        [Required]
        [Display(Name = "Afestk")]
        [Column("AFESTK")]
        [Descripcion("TIP:BOOLEAN\nDES:Define si afecta al stock fisico.")]
        public bool Afestk { get; set; }

        /// <summary>
        /// MaxLength(1) together with AllowEmptyStrings = false means only a single character such
        /// as "+" or "-" passes validation.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [MaxLength(1)]
        [Display(Name = "Sigstk")]
        [Column("SIGSTK"), Firebird("CHAR(1)")]
        [Descripcion("DES:Define el signo de como afecta al stock. Suma (+) Resta (-)")]
        public string Sigstk { get; set; }

        [MaxLength(3)]
        [Display(Name = "Etique")]
        [Column("ETIQUE"), Firebird("CHAR(3)")]
        public string? Etique { get; set; }

        [MaxLength(40)]
        [Display(Name = "Titulo")]
        [Column("TITULO")]
        public string? Titulo { get; set; }

        [MaxLength(40)]
        [Display(Name = "Captio")]
        [Column("CAPTIO")]
        public string? Captio { get; set; }

        [MaxLength(40)]
        [Display(Name = "Etiqueta")]
        [Column("LABEL")]
        public string? Label { get; set; }

        /// <summary>
        /// As with Tipo, Required here accepts 0, which is outside the listed 1 to 4 codes.
        /// </summary>
        [Required]
        [Display(Name = "Libiva")]
        [Column("LIBIVA")]
        [Descripcion("DES:Si afecta libro IVA: 1.Ventas,2.Compras,3.Ninguno,4.Todos")]
        public short Libiva { get; set; }

        [Required]
        [Display(Name = "Deducc")]
        [Column("DEDUCC")]
        [Descripcion("DES:Si lleva deducciones.")]
        public short Deducc { get; set; }

        /// <summary>
        /// Positive codes name a single account kind, and negative codes name groups (all, debtors,
        /// creditors), so the sign of the value separates the two cases.
        /// </summary>
        [Required]
        [Display(Name = "Tipcue")]
        [Column("TIPCUE")]
        [Descripcion("DES:Tipo de cuentas que registra: Clientes = 1, Proveedores = 2, Titulares = 3, Egresos_Varios = 4, Ingresos_Varios = 5, Todos = -1, Deudores = -2, Acreedores = -3")]
        public short Tipcue { get; set; }

        [Required]
        [Display(Name = "Detall")]
        [Column("DETALL")]
        [Descripcion("DES:Tipo de detalle: ConDetalle = 1, Opcional = 2, SinDetalle = 3, CargaComp = 4")]
        public short Detall { get; set; }

        [Required]
        [Display(Name = "Aplica")]
        [Column("APLICA")]
        [Descripcion("DES:Tipo de aplicaciones que permite: Normal = 1, NoAplicar = 2, Todos = 3, EntMercaderia = 4")]
        public short Aplica { get; set; }

        [Required]
        [Display(Name = "Forpag")]
        [Column("FORPAG")]
        [Descripcion("DES:Formas de pago: Contado = 1, CtaCte = 2, Todas = 3, Ninguna = 4")]
        public short Forpag { get; set; }

        /// <summary>
        /// Holds several KEY=VALUE settings separated by semicolons in one string of at most 1024
        /// characters. Nothing in this class parses it.
        /// </summary>
        [MaxLength(1024)]
        [Display(Name = "Compor")]
        [Column("COMPOR")]
        [Descripcion("DES:Cadena de comportamientos, Ejemplo CERRAR=SI; FCOLOR=255; BLOQUEARFFUT=SI; PERCEIVA=SI; etc")]
        public string? Compor { get; set; }

        [MaxLength(10240)]
        [Display(Name = "Obser1")]
        [Column("OBSER1")]
        public string? Obser1 { get; set; }

        [MaxLength(10240)]
        [Display(Name = "Obser2")]
        [Column("OBSER2")]
        public string? Obser2 { get; set; }

        [MaxLength(10240)]
        [Display(Name = "Obser3")]
        [Column("OBSER3")]
        public string? Obser3 { get; set; }

        /// <summary>
        /// Percep and Retenc are nullable, so null is a separate state from 0 and readers must
        /// handle it.
        /// </summary>
        [Display(Name = "Percep")]
        [Column("PERCEP")]
        [Descripcion("DES:Lleva percepciones.")]
        public short? Percep { get; set; }

        [Display(Name = "Retenc")]
        [Column("RETENC")]
        [Descripcion("DES:Lleva Retenciones.")]
        public short? Retenc { get; set; }

        /// <summary>
        /// Value 2 (generated) is the case that COMPROXTAL rows describe, pairing this code with a
        /// talonario and a letter.
        /// </summary>
        [Required]
        [Display(Name = "Tipnum")]
        [Column("TIPNUM")]
        [Descripcion("DES:Tipo de numerador: Ingresado = 1, Generador = 2")]
        public short Tipnum { get; set; }

        [MaxLength(1)]
        [Display(Name = "Letra")]
        [Column("LETRA"), Firebird("CHAR(1)")]
        [Descripcion("DES:Letra por defecto cuando no hay talonarios.")]
        public string? Letra { get; set; }

        [MaxLength(3)]
        [Display(Name = "Contra")]
        [Column("CONTRA"), Firebird("CHAR(3)")]
        [Descripcion("DES:El codigo de contra comprobante, Ejemplo FAC-NCR")]
        public string? Contra { get; set; }

        /// <summary>
        /// Stores a table name as plain text of up to 20 characters. No foreign key or check ties
        /// it to the four names listed.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Tabla")]
        [Column("TABLA")]
        [Descripcion("DES.Es la tabla donde afecta: MOVCONTABLES son los Contables, MOVNOCONTABLES son los no contables, CANCELATORIOS son los cancelatorios y MOV_ARTICULOS son los de stock.")]
        public string? Tabla { get; set; }

        [Display(Name = "Estilo")]
        [Column("ESTILO")]
        [Descripcion("DES:Es el diseño por defecto cuando no hay talonarios.")]
        public short? Estilo { get; set; }

        /// <summary>
        /// Cprstk and Sigcpr form a flag-plus-sign pair like Afestk and Sigstk, but both are
        /// nullable, and each has its own index.
        /// </summary>
        [Display(Name = "Cprstk")]
        [Column("CPRSTK")]
        [Descripcion("DES:Define si compromete o reserva stock.")]
        public short? Cprstk { get; set; }

        [MaxLength(1)]
        [Display(Name = "Sigcpr")]
        [Column("SIGCPR"), Firebird("CHAR(1)")]
        [Descripcion("DES:Define el signo del compromiso: entrante + (orden de compra) o saliente - (pedido de cliente)")]
        public string? Sigcpr { get; set; }

        [Display(Name = "Presup")]
        [Column("PRESUP")]
        [Descripcion("DES:Define si es de contabilidad presupuestaria.")]
        public short? Presup { get; set; }

        /// <summary>
        /// Aferea and Sigrea repeat the flag-and-sign pattern without Required, so both may be
        /// null.
        /// </summary>
        [Display(Name = "Aferea")]
        [Column("AFEREA")]
        [Descripcion("TIP:BOOLEAN")]
        public bool? Aferea { get; set; }

        [MaxLength(1)]
        [Display(Name = "Sigrea")]
        [Column("SIGREA"), Firebird("CHAR(1)")]
        public string? Sigrea { get; set; }

        [Display(Name = "Descpr")]
        [Column("DESCPR")]
        [Descripcion("TIP:BOOLEAN\nDES:Define si descompromente a otro que se aplica por regla de comprobantes.")]
        public bool? Descpr { get; set; }

        /// <summary>
        /// Fecha de la última actualización, modificación o desarrollo del comprobante.
        /// </summary>
        [Display(Name = "Collage")]
        [Column("COLLAGE")]
        public DateTime? Collage { get; set; }

        [Display(Name = "Maxipos")]
        [Column("MAXIPOS")]
        public short? Maxipos { get; set; }

        /// <summary>
        /// "S" cuando el comprobante sigue el circuito de sus talonarios.
        /// </summary>
        [Display(Name = "Circom")]
        [Column("CIRCOM")]
        public string? Circom { get; set; }
    }
}
