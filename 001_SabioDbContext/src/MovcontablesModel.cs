/*
 * Maps one row of the MOVCONTABLES table to a plain class with no logic. Each property carries its
 * column name, length limit, requiredness and Firebird domain name as attributes, and the keys,
 * foreign keys and indexes are declared on the class itself. ASIENT is both the primary key and a
 * foreign key to ASIENTOS, so a journal entry can have at most one movement header. Every amount
 * property is a nullable decimal except Total. Most references to other tables are non-nullable
 * short or int values.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

#pragma warning disable CS1591

/// <summary>
/// Constraints are named with their column lists. Under the unique key on COMPRO,NROCOM,CTACTE, the
/// code FAC with number 100 may exist once for account 10 and once for account 11, but a second FAC
/// 100 for account 10 is rejected.
/// </summary>
[Table("MOVCONTABLES")]
[Descripcion(@"Movimientos Contables: Tabla fundamental. Son las cabeceras de las transacciones contables de Venta, Compras, Cobranzas y Pagos,
como por ejemplo Facturas de Venta (FAC), Notas de Creditos (NCR), Recibos (REC), Facturas de Compra (COM), Ordenes de Pago (PAG), etc
Estos movimientos tienen una relación 1 a 1 con la cabecera de ASIENTOS.")]


[ClavePrimaria("PK_MOVCONTABLES")]
[ClaveUnica("UN_MOVCONTABLES_1","COMPRO,NROCOM,CTACTE")]

[ClaveForanea("FK_MOVCONTABLES_ASIENT", "ASIENT", "ASIENTOS", "NUMERO")]
[ClaveForanea("FK_MOVCONTABLES_COMPRO", "COMPRO", "COMPROBANTES", "CODIGO")]
[ClaveForanea("FK_MOVCONTABLES_CTACTE", "CTACTE", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_MOVCONTABLES_FORPAG", "FORPAG", "FORPAGOS", "NUMERO")]
[ClaveForanea("FK_MOVCONTABLES_LISPRE", "LISPRE", "LISTAPRECIOS", "NUMERO")]
[ClaveForanea("FK_MOVCONTABLES_MONEDA", "MONEDA", "MONEDAS", "NUMERO")]
[ClaveForanea("FK_MOVCONTABLES_NUMTIT", "NUMTIT", "CUENTAS", "NUMINT")]
[ClaveForanea("FK_MOVCONTABLES_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]

[Indice("IDX_MOVCONTABLES_FECANU","FECANU")]
[Indice("IDX_MOVCONTABLES_FECCAN","FECCAN")]
[Indice("IDX_MOVCONTABLES_FECCBU","FECCBU")]
[Indice("IDX_MOVCONTABLES_FECHA","FECHA")]
[Indice("IDX_MOVNOCONTABLES_FECANU","FECANU")]
[Indice("IDX_MOVNOCONTABLES_FECHA","FECHA")]

public class MovcontablesModel
	{
        #region Campos

        /// <summary>
        /// Because this value is both the key and a reference to ASIENTOS.NUMERO, the ASIENTOS row
        /// has to exist before this one can be stored. Required has no effect on a non-nullable
        /// int: an unset value is 0, not null.
        /// </summary>
        [IsPrimaryKey][IsForeignKey(Tabla = "ASIENTOS", Campo = "NUMERO")]
		
		
		[Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		public int Asient { get; set; }


		
		[Required]
		[Display(Name = "U.Negocio")]
		[Column("UNINEG")][IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
		public short Unineg { get; set; }


		
		[Required]
		[Display(Name = "Fecha")]
		[Column("FECHA")]
		public DateTime Fecha { get; set; }



		
		/// <summary>
		/// MaxLength(3) matches the CHAR(3) column type. Firebird CHAR is fixed width, so a
		/// two-letter code is stored blank-padded to three characters, and that padded value is
		/// what the unique key and the COMPROBANTES reference compare.
		/// </summary>
		[MaxLength(3)]
		[Required]
		[Display(Name = "Comprobante")]
		[Column("COMPRO")]
		[Firebird("CHAR(3)")][IsForeignKey(Tabla = "COMPROBANTES", Campo = "CODIGO")]
		public string Compro { get; set; }




		
		/// <summary>
		/// Kept as text of at most 13 characters, so leading zeros survive. It is compared as a
		/// string inside the unique key, which means 0001 and 1 count as different numbers.
		/// </summary>
		[MaxLength(13)]
		[Required]
		[Display(Name = "Nrocom")]
		[Column("NROCOM")]
		public string Nrocom { get; set; }




		
		/// <summary>
		/// Ctacte and Numtit both reference CUENTAS.NUMINT through separate constraints. The two
		/// can name different accounts, but each must exist in CUENTAS.
		/// </summary>
		[Required]
        [Display(Name = "Cta.Cte.")]
		[Column("CTACTE")]
		[IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
		public int Ctacte { get; set; }




		
		[Required]
        [Display(Name = "Forpag")]
		[Column("FORPAG")]
		[IsForeignKey(Tabla = "FORPAGOS", Campo = "NUMERO")]
		public short Forpag { get; set; }



		
        /// <summary>
        /// Optional: null means no due date is recorded.
        /// </summary>
        [Display(Name = "Fecven")]
		[Column("FECVEN")]
		public DateTime? Fecven { get; set; }




		/// <summary>
		/// The amounts use the MONTOS domain and are nullable, so null stays distinct from zero. In
		/// C#, adding decimal? values lifts to null, so Neto1 null plus Neto2 5 gives null, not 5.
		/// Sums need explicit null handling.
		/// </summary>
		[Firebird("MONTOS")]
		[Display(Name = "Neto1")]
		[Column("NETO1")]
		public decimal? Neto1 { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Neto2")]
		[Column("NETO2")]
		public decimal? Neto2 { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Nograb")]
		[Column("NOGRAB")]
		public decimal? Nograb { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Iva1")]
		[Column("IVA1")]
		public decimal? Iva1 { get; set; }




		/// <summary>
		/// The two rate fields use the PORCENTAJES domain rather than MONTOS, unlike the amounts
		/// around them.
		/// </summary>
		[Firebird("PORCENTAJES")]
		[Display(Name = "Alicu1")]
		[Column("ALICU1")]
		public decimal? Alicu1 { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Iva2")]
		[Column("IVA2")]
		public decimal? Iva2 { get; set; }




		[Firebird("PORCENTAJES")]
		[Display(Name = "Alicu2")]
		[Column("ALICU2")]
		public decimal? Alicu2 { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Retiva")]
		[Column("RETIVA")]
		public decimal? Retiva { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Retdgr")]
		[Column("RETDGR")]
		public decimal? Retdgr { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Retgan")]
		[Column("RETGAN")]
		public decimal? Retgan { get; set; }


		
		
		[Firebird("MONTOS")]
		[Display(Name = "Descue")]
		[Column("DESCUE")]
		public decimal? Descue { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Efecti")]
		[Column("EFECTI")]
		public decimal? Efecti { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Cheque")]
		[Column("CHEQUE")]
		public decimal? Cheque { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Tarcre")]
		[Column("TARCRE")]
		public decimal? Tarcre { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Tardeb")]
		[Column("TARDEB")]
		public decimal? Tardeb { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Docume")]
		[Column("DOCUME")]
		public decimal? Docume { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Tranfe")]
		[Column("TRANFE")]
		public decimal? Tranfe { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Tracbu")]
		[Column("TRACBU")]
		public decimal? Tracbu { get; set; }




		
		/// <summary>
		/// Text of up to 15 characters. It sits next to Feccbu, whose date column has its own
		/// index, IDX_MOVCONTABLES_FECCBU.
		/// </summary>
		[MaxLength(15)]
		[Display(Name = "Nrocbu")]
		[Column("NROCBU")]
		public string Nrocbu { get; set; }




		[Display(Name = "Feccbu")]
		[Column("FECCBU")]
		public DateTime? Feccbu { get; set; }




		/// <summary>
		/// This is the only amount declared as a non-nullable decimal, so the object always holds a
		/// value. A new instance has 0 until it is set, and Required cannot tell that 0 apart from
		/// an explicit zero total.
		/// </summary>
		[Firebird("MONTOS")]
		[Display(Name = "Total")]
		[Required]
		[Column("TOTAL")]
		public decimal Total { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Impint")]
		[Column("IMPINT")]
		public decimal? Impint { get; set; }
		



		[Display(Name = "Dednet")]
		[Firebird("MONTOS")]
		[Column("DEDNET")]
		public decimal? Dednet { get; set; }




		[Display(Name = "Dedne2")]
		[Firebird("MONTOS")]
		[Column("DEDNE2")]
		public decimal? Dedne2 { get; set; }




		[Display(Name = "Dednog")]
		[Firebird("MONTOS")]
		[Column("DEDNOG")]
		public decimal? Dednog { get; set; }




		[Display(Name = "Dedali")]
		[Firebird("PORCENTAJES")]
		[Column("DEDALI")]
		public decimal? Dedali { get; set; }




		[Display(Name = "Dedal2")]
		[Firebird("PORCENTAJES")]
		[Column("DEDAL2")]
		public decimal? Dedal2 { get; set; }




		[Display(Name = "Dediva")]
		[Firebird("MONTOS")]
		[Column("DEDIVA")]
		public decimal? Dediva { get; set; }




		[Display(Name = "Dediv2")]
		[Firebird("MONTOS")]
		[Column("DEDIV2")]
		public decimal? Dediv2 { get; set; }


		[Display(Name = "Dedper")]
		[Firebird("MONTOS")]
		[Column("DEDPER")]
		public decimal? Dedper { get; set; }




		[Display(Name = "Dedtot")]
		[Firebird("MONTOS")]
		[Column("DEDTOT")]
		public decimal? Dedtot { get; set; }




		/// <summary>
		/// A nullable int with no foreign key declared, so nothing here restricts its values.
		/// </summary>
		[Display(Name = "Contra")]
		[Column("CONTRA")]
		public int? Contra { get; set; }




		/// <summary>
		/// Feccan and Fecanu are nullable, with null meaning the date was never set. Both columns
		/// are indexed, so filters on either date can use an index.
		/// </summary>
		[Display(Name = "Feccan")]
		[Column("FECCAN")]
		public DateTime? Feccan { get; set; }




		[Display(Name = "Fecanu")]
		[Column("FECANU")]
		public DateTime? Fecanu { get; set; }




		/// <summary>
		/// Required and non-nullable, so a row always names a CUENTAS entry here even when it
		/// equals Ctacte.
		/// </summary>
		[Display(Name = "Numtit")]
		[Column("NUMTIT")]
		[IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
		[Required]
		public int Numtit { get; set; }




		[MaxLength(100)]
		[Display(Name = "Titula")]
		[Column("TITULA")]
		public string Titula { get; set; }



		
		[MaxLength(13)]
		[Display(Name = "Cuit")]
		[Column("CUIT")]
		public string Cuit { get; set; }




		/// <summary>
		/// The currency reference is mandatory. The matching rate in Tasa is optional and uses the
		/// TASAS domain.
		/// </summary>
		[Required]
		[Display(Name = "Moneda")]
		[Column("MONEDA")]
		[IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")]
		public short Moneda { get; set; }


		
		[Display(Name = "Tasa")]
		[Firebird("TASAS")]
		[Column("TASA")]
		public decimal? Tasa { get; set; }




		/// <summary>
		/// The largest text column, at 10240 characters.
		/// </summary>
		[MaxLength(10240)]
		[Display(Name = "Observación")]
		[Column("OBSERV")]
		public string Observ { get; set; }




		/// <summary>
		/// Nullable in C# while declaring Defecto("0"), so an object left at null and the declared
		/// default of 0 are different values on the C# side.
		/// </summary>
		[Firebird("MONTOS")]
		[Display(Name = "Totret")]
		[Column("TOTRET")]
		[Defecto("0")]
		public decimal? Totret { get; set; }




		[MaxLength(20)]
		[Display(Name = "Strdes")]
		[Column("STRDES")]
		public string Strdes { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Pordes")]
		[Column("PORDES")]
		public decimal? Pordes { get; set; }




		/// <summary>
		/// Non-nullable short without Required, referencing LISTAPRECIOS. A new object carries 0
		/// until it is assigned.
		/// </summary>
		[Display(Name = "Lispre")]
		[Column("LISPRE")]
		[IsForeignKey(Tabla = "LISTAPRECIOS", Campo = "NUMERO")]
		public short Lispre { get; set; }




		[Display(Name = "Factor")]
		[Firebird("MONTOS")]
		[Column("FACTOR")]
		public decimal? Factor { get; set; }




		[MaxLength(20)]
		[Display(Name = "Nrocai")]
		[Column("NROCAI")]
		public string Nrocai { get; set; }




		[Display(Name = "Feccai")]
		[Column("FECCAI")]
		public DateTime? Feccai { get; set; }




		/// <summary>
		/// Nullable short with no constraint declared.
		/// </summary>
		[Display(Name = "Impfis")]
		[Column("IMPFIS")]
		public short? Impfis { get; set; }


		
		/// <summary>
		/// Free text of up to 1024 characters. Nrocae below allows 512.
		/// </summary>
		[MaxLength(1024)]
		[Display(Name = "Nrodes")]
		[Column("NRODES")]
		public string Nrodes { get; set; }




		[MaxLength(512)]
		[Display(Name = "Nrocae")]
		[Column("NROCAE")]
		public string Nrocae { get; set; }




		[Display(Name = "Feccae")]
		[Column("FECCAE")]
		public DateTime? Feccae { get; set; }




		[Display(Name = "Cae_Id")]
		[Column("CAE_ID")]
		public int? Cae_Id { get; set; }


		[MaxLength(250)]
		[Display(Name = "Texto1")]
		[Column("TEXTO1")]
		public string Texto1 { get; set; }
		

		
		[MaxLength(250)]
		[Display(Name = "Texto2")]
		[Column("TEXTO2")]
		public string Texto2 { get; set; }




		[Firebird("MONTOS")]
		[Display(Name = "Canti1")]
		[Column("CANTI1")]
		public decimal? Canti1 { get; set; }


		

		[Firebird("MONTOS")]
		[Display(Name = "Canti2")]
		[Column("CANTI2")]
		public decimal? Canti2 { get; set; }



        /// <summary>
        /// Unlike the other references here it is nullable, and a null foreign key value passes the
        /// LOCALIDADES check. That matches the empty case allowed in its description.
        /// </summary>
        [Display(Name = "Localidad de entrega")]
		[Column("LOCENT")]
		[Descripcion("LBL:Localidad de entrega\nDES:Localidad donde se entrega la mercadería o se presta el servicio (comportamiento LOCENTREGA). Las percepciones y retenciones provinciales sólo aplican si cae en la provincia del impuesto. Vacía: se calcula como siempre.")]
		[IsForeignKey(Tabla = "LOCALIDADES", Campo = "NUMERO")]
		public int? Locent { get; set; }

		/// <summary>
		/// Non-nullable, so the object always holds a value, and the declared default is also 0.
		/// </summary>
		[Display(Name = "Destino")]
		[Column("DESTIN")]
		[Defecto("0")]
		public short Destin { get; set; }

		/// <summary>
		/// Nullable short with no foreign key declared here.
		/// </summary>
		[Display(Name = "Chequera")]
		[Column("NUMCHE")]
		public short? Numche { get; set; }

		/// <summary>
		/// Nromin and Nromax are independent nullable ints, and no constraint in this class relates
		/// one to the other.
		/// </summary>
		[Display(Name = "Nromin")]
		[Column("NROMIN")]
		public int? Nromin { get; set; }

		[Display(Name = "Nromax")]
		[Column("NROMAX")]
		public int? Nromax { get; set; }
		#endregion
	}
