/*
 * Maps the wide CUENTAS table, one property per column, with no logic. Numint is the key, and the
 * class names GEN_CTA through SabioPkGenerator, as AsientosModel names GEN_ASI. The required
 * columns are Numint, Tipo, Regiva, Vended and Permiso, all non-nullable. Most other columns are
 * nullable value types or unbounded strings. Money columns are tagged MONTOS and the one rate
 * column PORCENTAJES through the Firebird attribute.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Maestro de cuentas: clientes, proveedores, contactos y demas terceros.
    /// </summary>
    [Table("CUENTAS")]
    [ClavePrimaria("PK_CUENTAS")]
    [SabioPkGenerator("GEN_CTA")]
    public class CuentasModel
    {
        /// <summary>
        /// Numint is the single key column and is tied to the GEN_CTA generator named on the class.
        /// It is separate from the nullable Numero below.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Tipo is Required and non-nullable, so each account row holds a type value.
        /// </summary>
        [Required]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short Tipo { get; set; }

        /// <summary>
        /// Numero is a nullable int apart from the key, so rows may lack it.
        /// </summary>
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int? Numero { get; set; }

        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [Display(Name = "Denomi")]
        [Column("DENOMI")]
        public string Denomi { get; set; }

        /// <summary>
        /// Cuit is an unbounded string, and this model does not check its format.
        /// </summary>
        [Display(Name = "CUIT")]
        [Column("CUIT")]
        public string Cuit { get; set; }

        [Display(Name = "Domicilio")]
        [Column("DOMICI")]
        public string Domici { get; set; }

        [Display(Name = "Barrio")]
        [Column("BARRIO")]
        public string Barrio { get; set; }

        [Display(Name = "Codpos")]
        [Column("CODPOS")]
        public string Codpos { get; set; }

        /// <summary>
        /// Locali and Locent are nullable ints, so either can be missing.
        /// </summary>
        [Display(Name = "Localidad")]
        [Column("LOCALI")]
        public int? Locali { get; set; }

        [Display(Name = "Locent")]
        [Column("LOCENT")]
        public int? Locent { get; set; }

        [Display(Name = "Zona")]
        [Column("ZONA")]
        public short? Zona { get; set; }

        [Display(Name = "Activi")]
        [Column("ACTIVI")]
        public short? Activi { get; set; }

        [Display(Name = "Catego")]
        [Column("CATEGO")]
        public short? Catego { get; set; }

        [Display(Name = "Congan")]
        [Column("CONGAN")]
        public short? Congan { get; set; }

        /// <summary>
        /// Regiva is Required and non-nullable, while Regibr and Reggan beside it are nullable
        /// shorts.
        /// </summary>
        [Required]
        [Display(Name = "Regiva")]
        [Column("REGIVA")]
        public short Regiva { get; set; }

        [Display(Name = "Regibr")]
        [Column("REGIBR")]
        public short? Regibr { get; set; }

        [Display(Name = "Reggan")]
        [Column("REGGAN")]
        public short? Reggan { get; set; }

        /// <summary>
        /// Aliibr is the only column here tagged PORCENTAJES.
        /// </summary>
        [Display(Name = "Aliibr")]
        [Column("ALIIBR")]
        [Firebird("PORCENTAJES")]
        public decimal? Aliibr { get; set; }

        [Display(Name = "Ingbru")]
        [Column("INGBRU")]
        public string Ingbru { get; set; }

        [Display(Name = "Teléfono")]
        [Column("TELEFO")]
        public string Telefo { get; set; }

        [Display(Name = "Movil")]
        [Column("MOVIL")]
        public string Movil { get; set; }

        [Display(Name = "Fax")]
        [Column("FAX")]
        public string Fax { get; set; }

        [Display(Name = "Mail")]
        [Column("MAIL")]
        public string Mail { get; set; }

        [Display(Name = "Www")]
        [Column("WWW")]
        public string Www { get; set; }

        /// <summary>
        /// Cuenta is capped at 12 characters, like the account code columns in CodbancosModel,
        /// CuebancosModel and CtacajaModel.
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public string Cuenta { get; set; }

        /// <summary>
        /// Banco is a string here, unlike the short Banco in CuebancosModel.
        /// </summary>
        [Display(Name = "Banco")]
        [Column("BANCO")]
        public string Banco { get; set; }

        [Display(Name = "Cbu")]
        [Column("CBU")]
        public string Cbu { get; set; }

        [Display(Name = "Moneda")]
        [Column("MONEDA")]
        public short? Moneda { get; set; }

        /// <summary>
        /// Vended is Required and non-nullable, so it is 0 when never set.
        /// </summary>
        [Required]
        [Display(Name = "Vended")]
        [Column("VENDED")]
        public short Vended { get; set; }

        [Display(Name = "Transp")]
        [Column("TRANSP")]
        public int? Transp { get; set; }

        [Display(Name = "Identi")]
        [Column("IDENTI")]
        public int? Identi { get; set; }

        /// <summary>
        /// Limcta, Minimocompra, Costoflete and Saldo are nullable decimals tagged MONTOS.
        /// </summary>
        [Display(Name = "Limcta")]
        [Column("LIMCTA")]
        [Firebird("MONTOS")]
        public decimal? Limcta { get; set; }

        [Display(Name = "Minimocompra")]
        [Column("MINIMOCOMPRA")]
        [Firebird("MONTOS")]
        public decimal? Minimocompra { get; set; }

        [Display(Name = "Costoflete")]
        [Column("COSTOFLETE")]
        [Firebird("MONTOS")]
        public decimal? Costoflete { get; set; }

        [Display(Name = "Saldo")]
        [Column("SALDO")]
        [Firebird("MONTOS")]
        public decimal? Saldo { get; set; }

        /// <summary>
        /// Numer1 through Boole2 come in pairs: two shorts, two MONTOS decimals, two strings, two
        /// dates and two bools.
        /// </summary>
        [Display(Name = "Numer1")]
        [Column("NUMER1")]
        public short? Numer1 { get; set; }

        [Display(Name = "Numer2")]
        [Column("NUMER2")]
        public short? Numer2 { get; set; }

        [Display(Name = "Monto1")]
        [Column("MONTO1")]
        [Firebird("MONTOS")]
        public decimal? Monto1 { get; set; }

        [Display(Name = "Monto2")]
        [Column("MONTO2")]
        [Firebird("MONTOS")]
        public decimal? Monto2 { get; set; }

        [Display(Name = "Texto1")]
        [Column("TEXTO1")]
        public string Texto1 { get; set; }

        [Display(Name = "Texto2")]
        [Column("TEXTO2")]
        public string Texto2 { get; set; }

        [Display(Name = "Fecha1")]
        [Column("FECHA1")]
        public DateTime? Fecha1 { get; set; }

        [Display(Name = "Fecha2")]
        [Column("FECHA2")]
        public DateTime? Fecha2 { get; set; }

        [Display(Name = "Boole1")]
        [Column("BOOLE1")]
        public bool? Boole1 { get; set; }

        [Display(Name = "Boole2")]
        [Column("BOOLE2")]
        public bool? Boole2 { get; set; }

        [Display(Name = "Fecalt")]
        [Column("FECALT")]
        public DateTime? Fecalt { get; set; }

        [Display(Name = "Fecnac")]
        [Column("FECNAC")]
        public DateTime? Fecnac { get; set; }

        /// <summary>
        /// Activo is mapped as a DateTime?, not a flag, so it reads a date or null.
        /// </summary>
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        public DateTime? Activo { get; set; }

        /// <summary>
        /// BuscarPor, Busca, Validar, Resenna, Habili and Noperc are bool?, each true, false or
        /// null.
        /// </summary>
        [Display(Name = "BuscarPor")]
        [Column("BUSCARPOR")]
        public bool? BuscarPor { get; set; }

        [Display(Name = "Busca")]
        [Column("BUSCA")]
        public bool? Busca { get; set; }

        [Display(Name = "Validar")]
        [Column("VALIDAR")]
        public bool? Validar { get; set; }

        [Display(Name = "Resenna")]
        [Column("RESENNA")]
        public bool? Resenna { get; set; }

        [Display(Name = "Habilitado")]
        [Column("HABILI")]
        public bool? Habili { get; set; }

        [Display(Name = "Noperc")]
        [Column("NOPERC")]
        public bool? Noperc { get; set; }

        [Display(Name = "Nrocai")]
        [Column("NROCAI")]
        public string Nrocai { get; set; }

        /// <summary>
        /// Feccai is a nullable date beside the Nrocai string.
        /// </summary>
        [Display(Name = "Feccai")]
        [Column("FECCAI")]
        public DateTime? Feccai { get; set; }

        [Display(Name = "Nropro")]
        [Column("NROPRO")]
        public string Nropro { get; set; }

        [Display(Name = "Causa")]
        [Column("CAUSA")]
        public string Causa { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        [Display(Name = "Comaux")]
        [Column("COMAUX")]
        public string Comaux { get; set; }

        [Display(Name = "Repres")]
        [Column("REPRES")]
        public string Repres { get; set; }

        [Display(Name = "Respon")]
        [Column("RESPON")]
        public string Respon { get; set; }

        [Display(Name = "Passwd")]
        [Column("PASSWD")]
        public string Passwd { get; set; }

        /// <summary>
        /// Permiso is Required and non-nullable.
        /// </summary>
        [Required]
        [Display(Name = "Permiso")]
        [Column("PERMISO")]
        public short Permiso { get; set; }

        [Display(Name = "Path")]
        [Column("PATH")]
        public string Path { get; set; }

        [Display(Name = "Wooid")]
        [Column("WOOID")]
        public string Wooid { get; set; }

        /// <summary>
        /// Fecbaj is a nullable date, so accounts with no value have none recorded.
        /// </summary>
        [Display(Name = "Fecha de baja")]
        [Column("FECBAJ")]
        public DateTime? Fecbaj { get; set; }

        /// <summary>
        /// Numide is an unbounded string, separate from Cuit.
        /// </summary>
        [Display(Name = "Nro. identificación")]
        [Column("NUMIDE")]
        public string Numide { get; set; }
    }
}
