/*
 * Maps database tables onto plain property classes that Entity Framework Core can bind through the
 * standard Table and Column attributes, one class per table and one property per column. Each
 * class restates its keys twice. The class-level ClavePrimaria and ClaveForanea attributes give
 * the constraint name, the local columns, the referenced table and columns, and any AlBorrar or
 * AlActualizar cascade rule. Each key property repeats this with Models.IsPrimaryKey or
 * Models.IsForeignKey. There are no methods or shared state, so a key or reference change must be
 * made in both places to keep them matching.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Models = Comunes.Models;


namespace SabioDbContext
{
	/// <summary>
	/// Clase que representa: DET_LIQUIDACIONES_ANUL
	/// </summary>
	[Table("DET_LIQUIDACIONES_ANUL")]
	[ClavePrimaria("PK_DET_LIQUIDACIONES_ANUL")]
	[ClaveForanea("FK_DET_LIQUIDA_ANUL_COMLIQ", "COMLIQ", "MOVCONTABLES", "ASIENT", AlBorrar = "CASCADE")]
	[ClaveForanea("FK_DET_LIQUIDA_ANUL_DETREM", "DETREM", "DETMOVNOCONART", "NUMINT")]
	public class Det_Liquidaciones_AnulModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Together with Comliq this forms the two-column primary key, so a Detrem value can repeat
		/// as long as each pairing with Comliq is distinct.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Detrem")]
		[Column("DETREM")]
		[Models.IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
		public int Detrem { get; set; }

		/// <summary>
		/// Required and non-nullable, so a row always carries a quantity, with zero as the value
		/// when none is given. The Firebird attribute tags it with MONTOS, as on every decimal
		/// amount in this file.
		/// </summary>
		[Required]
		[Display(Name = "Cantidad")]
		[Column("CANTID")]
		[Firebird("MONTOS")]
		public decimal Cantid { get; set; }

		/// <summary>
		/// Its class-level foreign key declares AlBorrar CASCADE, so deleting the referenced
		/// MOVCONTABLES row removes these rows with it.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Comliq")]
		[Column("COMLIQ")]
		[Models.IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		public int Comliq { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DET_LIQUIDACIONES_X_MONTO
	/// </summary>
	[Table("DET_LIQUIDACIONES_X_MONTO")]
	[Descripcion("Es el detalle de liquidaciones por cuenta y orden de terceros realizadas por monto de venta y cantidad de productos.")]
	[ClavePrimaria("PK_DET_LIQUI_X_MONTO")]
	[ClaveForanea("FK_DET_LIQUI_X_MONTO_ASIREG", "ASIENT,REGLON", "DETMOVCONTABLES", "ASIENT,REGLON")]
	[ClaveForanea("FK_DET_LIQUI_X_MONTO_COMLIQ", "COMLIQ", "MOVCONTABLES", "ASIENT", AlBorrar = "CASCADE")]
	[ClaveForanea("FK_DET_LIQUI_X_MONTO_DETREM", "DETREM", "DETMOVNOCONART", "NUMINT")]
	public class Det_Liquidaciones_X_MontoModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// First of four columns that together make up the primary key of this table.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Detrem")]
		[Column("DETREM")]
		[Models.IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
		public int Detrem { get; set; }

		/// <summary>
		/// Asient and Reglon are the local side of the single two-column foreign key
		/// FK_DET_LIQUI_X_MONTO_ASIREG, so a row must point at an existing ASIENT and REGLON pair,
		/// not at each value separately.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		[Models.IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "ASIENT")]
		public int Asient { get; set; }

		/// <summary>
		/// Typed short rather than int, matching the REGLON column declared on Dtos_X_ContModel for
		/// the same two-column reference.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Renglón")]
		[Column("REGLON")]
		[Models.IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
		public short Reglon { get; set; }

		/// <summary>
		/// The only non-key column here, required and non-nullable, so it defaults to zero when not
		/// set.
		/// </summary>
		[Required]
		[Display(Name = "Monto")]
		[Column("MONTO")]
		[Firebird("MONTOS")]
		public decimal Monto { get; set; }

		/// <summary>
		/// Like the Comliq key in Det_Liquidaciones_AnulModel, this reference cascades on delete
		/// from MOVCONTABLES.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Comliq")]
		[Column("COMLIQ")]
		[Models.IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		public int Comliq { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DET_LOGREPARTOS
	/// </summary>
	[Table("DET_LOGREPARTOS")]
	[ClavePrimaria("PK_DET_LOGREPARTOS")]
	[ClaveForanea("FK_DET_LOGREPARTOS_1", "NUMRTO", "LOGREPARTOS", "NUMERO")]
	[ClaveForanea("FK_DET_LOGREPARTOS_3", "BULTO", "BULTOS", "NUMINT")]
	public class Det_LogrepartosModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Composite key with Bulto, so one Numrto can list many Bulto values but each only once.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Numrto")]
		[Column("NUMRTO")]
		[Models.IsForeignKey(Tabla = "LOGREPARTOS", Campo = "NUMERO")]
		public int Numrto { get; set; }

		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Bulto")]
		[Column("BULTO")]
		[Models.IsForeignKey(Tabla = "BULTOS", Campo = "NUMINT")]
		public int Bulto { get; set; }

		/// <summary>
		/// Nullable and not part of the key, so rows can be stored without an ordering value.
		/// </summary>
		[Display(Name = "Orden")]
		[Column("ORDEN")]
		public int? Orden { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DET_MOV_ARTICULOS
	/// </summary>
	[Table("DET_MOV_ARTICULOS")]
	[Descripcion("Es el detalle de los articulos en comprobantes de stock.")]
	[ClavePrimaria("PK_DET_MOV_ARTICULOS")]
	[ClaveForanea("FK_DET_MOV_ARTICULOS_CTRCOM", "CTRCOM", "DET_MOV_ARTICULOS", "NUMERO")]
	[ClaveForanea("FK_DET_MOV_ARTICULOS_UBICAR", "UBICAR", "UBICACIONES_ART", "NUMERO")]
	[ClaveForanea("FK_DET_MOV_REFERENCE_ARTICULO", "ARTICU", "ARTICULOS", "CODIGO", AlActualizar = "CASCADE")]
	[ClaveForanea("FK_DET_MOV_REFERENCE_MOV_ART", "NROINT", "MOV_ARTICULOS", "NROINT", AlBorrar = "CASCADE")]
	[Models.SabioPkGenerator("GEN_NUM_DET_MOV_ARTICULOS")]
	public class Det_Mov_ArticulosModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// The only key column of this class. The class-level SabioPkGenerator attribute names
		/// GEN_NUM_DET_MOV_ARTICULOS as the source of its values.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Número")]
		[Column("NUMERO")]
		public int Numero { get; set; }

		/// <summary>
		/// Its foreign key cascades on delete, so removing a MOV_ARTICULOS row also removes the
		/// rows here that share its NROINT.
		/// </summary>
		[Display(Name = "Nro.Interno")]
		[Column("NROINT")]
		[Models.IsForeignKey(Tabla = "MOV_ARTICULOS", Campo = "NROINT")]
		public int Nroint { get; set; }

		/// <summary>
		/// Limited to 20 characters. Its foreign key cascades on update, so a changed
		/// ARTICULOS.CODIGO is carried into this column.
		/// </summary>
		[MaxLength(20)]
		[Display(Name = "Articu")]
		[Column("ARTICU")]
		[Models.IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
		public string Articu { get; set; }

		[Display(Name = "Cantidad")]
		[Column("CANTID")]
		[Firebird("MONTOS")]
		public decimal? Cantid { get; set; }

		/// <summary>
		/// References NUMERO in this same table, so one row can point at another row of
		/// DET_MOV_ARTICULOS. The property is a non-nullable int, so an unset value reads as zero.
		/// </summary>
		[Display(Name = "Ctrcom")]
		[Column("CTRCOM")]
		[Models.IsForeignKey(Tabla = "DET_MOV_ARTICULOS", Campo = "NUMERO")]
		public int Ctrcom { get; set; }

		[Display(Name = "Tranid")]
		[Column("TRANID")]
		public int? Tranid { get; set; }

		[Display(Name = "Stkfis")]
		[Column("STKFIS")]
		[Firebird("MONTOS")]
		public decimal? Stkfis { get; set; }

		/// <summary>
		/// Required with Defecto("1") as its declared default. The value also has to exist in
		/// UBICACIONES_ART.NUMERO under its foreign key.
		/// </summary>
		[Required]
		[Display(Name = "Ubicar")]
		[Column("UBICAR")]
		[Defecto("1")]
		[Models.IsForeignKey(Tabla = "UBICACIONES_ART", Campo = "NUMERO")]
		public int Ubicar { get; set; }

		[Display(Name = "Prepar")]
		[Column("PREPAR")]
		[Firebird("MONTOS")]
		public decimal? Prepar { get; set; }

		[Display(Name = "Nnumlinea")]
		[Column("NNUMLINEA")]
		public int? Nnumlinea { get; set; }

		[Display(Name = "Nroser")]
		[Column("NROSER")]
		public int? Nroser { get; set; }

		[Display(Name = "Nrodep")]
		[Column("NRODEP")]
		public int? Nrodep { get; set; }

		[Display(Name = "Obser")]
		[Column("OBSER")]
		public string Obser { get; set; }

		[Display(Name = "Costo")]
		[Column("COSTO")]
		[Firebird("MONTOS")]
		public decimal? Costo { get; set; }

		[Display(Name = "Cantidad2")]
		[Column("CANTIDAD2")]
		[Firebird("MONTOS")]
		public decimal? Cantidad2 { get; set; }

		[Display(Name = "Detalle")]
		[Column("DETALLE")]
		public string Detalle { get; set; }

		/// <summary>
		/// Nullable DateTime. The column attribute carries no default, so it stays null unless the
		/// caller sets it.
		/// </summary>
		[Display(Name = "Timestamp_a")]
		[Column("TIMESTAMP_A")]
		public DateTime? Timestamp_a { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DET_PRECUO
	/// </summary>
	[Table("DET_PRECUO")]
	[ClavePrimaria("PK_DET_PRECUO")]
	[ClaveForanea("FK_DET_PRECUO_ASICUO", "ASICUO", "MOVCONTABLES", "ASIENT")]
	[ClaveForanea("FK_DET_PRECUO_PRESEN", "PRESEN", "MOVCONTABLES", "ASIENT")]
	public class Det_PrecuoModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Both key columns of this class reference the same MOVCONTABLES.ASIENT column, so each
		/// row links two entries of that table.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Presen")]
		[Column("PRESEN")]
		[Models.IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		public int Presen { get; set; }

		/// <summary>
		/// Neither of this class's foreign keys declares a cascade rule, unlike the MOVCONTABLES
		/// references in the liquidation classes.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Asicuo")]
		[Column("ASICUO")]
		[Models.IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		public int Asicuo { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DOCUMENTOS 
	/// </summary>
	[Table("DOCUMENTOS")]
	[ClavePrimaria("PK_DOCUMENTOS")]
	public class DocumentosModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// A short key, so values are limited to the Int16 range of -32768 to 32767.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Número")]
		[Column("NUMERO")]
		public short Numero { get; set; }

		[MaxLength(40)]
		[Display(Name = "Nombre")]
		[Column("NOMBRE")]
		public string Nombre { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DOMICILIOS 
	/// </summary>
	[Table("DOMICILIOS")]
	[Descripcion("Es el detalle de domicilios por cuenta.")]
	[ClavePrimaria("PK_DOMICILIOS")]
	[ClaveForanea("FK_DOMICILIOS_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
	[ClaveForanea("FK_DOMICILIOS_LOCALI", "LOCALI", "LOCALIDADES", "NUMERO")]
	[ClaveForanea("FK_DOMICILIOS_TRANSP", "TRANSP", "TRANSPORTES", "CUENTA")]
	public class DomiciliosModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Single-column key. The other three references on this class (Cuenta, Locali, Transp) are
		/// not part of it.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Número")]
		[Column("NUMERO")]
		public int Numero { get; set; }

		[Display(Name = "Cuenta")]
		[Column("CUENTA")]
		[Models.IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
		public int Cuenta { get; set; }

		[MaxLength(100)]
		[Display(Name = "Nombre")]
		[Column("NOMBRE")]
		public string Nombre { get; set; }

		[MaxLength(100)]
		[Display(Name = "Domicilio")]
		[Column("DOMICI")]
		public string Domici { get; set; }

		[MaxLength(40)]
		[Display(Name = "Barrio")]
		[Column("BARRIO")]
		public string Barrio { get; set; }

		[Display(Name = "Localidad")]
		[Column("LOCALI")]
		[Models.IsForeignKey(Tabla = "LOCALIDADES", Campo = "NUMERO")]
		public int Locali { get; set; }

		[MaxLength(10)]
		[Display(Name = "C.Postal")]
		[Column("CODPOS")]
		public string Codpos { get; set; }

		[MaxLength(40)]
		[Display(Name = "Teléfono")]
		[Column("TELEFO")]
		public string Telefo { get; set; }

		/// <summary>
		/// References TRANSPORTES by its CUENTA column rather than a NUMERO or NUMINT column. It is
		/// non-nullable, so an unset value is zero.
		/// </summary>
		[Display(Name = "Transp")]
		[Column("TRANSP")]
		[Models.IsForeignKey(Tabla = "TRANSPORTES", Campo = "CUENTA")]
		public int Transp { get; set; }

		/// <summary>
		/// The only nullable numeric column of this class. Its Descripcion value carries an LBL:
		/// prefix that no other description in this file uses.
		/// </summary>
		[Display(Name = "Codigo de Afip/ARCA de domicilio fiscal")]
		[Column("CODAFI")]
		[Descripcion("LBL:Codigo de Afip/ARCA de domicilio fiscal")]
		public short? Codafi { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DTOS_X_CONT
	/// </summary>
	[Table("DTOS_X_CONT")]
	[Descripcion("Es el detalle de los descuentos aplicados en cada linea de un contable.")]
	[ClavePrimaria("PK_DTOS_X_CONT")]
	[ClaveForanea("FK_DTOS_X_CONT_ASIENT", "ASIENT,REGLON", "DETMOVCONTABLES", "ASIENT,REGLON")]
	[ClaveForanea("FK_DTOS_X_CONT_DESCUE", "DESCUE", "DESCUENTOS_X_VTA", "NUMINT")]
	public class Dtos_X_ContModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Asient and Reglon together reference DETMOVCONTABLES through one two-column foreign key
		/// and also form two of the three key columns.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		[Models.IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "ASIENT")]
		public int Asient { get; set; }

		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Renglón")]
		[Column("REGLON")]
		[Models.IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
		public short Reglon { get; set; }

		/// <summary>
		/// Third key column, so one ASIENT and REGLON pair can list several Descue values but each
		/// only once.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Descue")]
		[Column("DESCUE")]
		[Models.IsForeignKey(Tabla = "DESCUENTOS_X_VTA", Campo = "NUMINT")]
		public int Descue { get; set; }

		#endregion

	}

	/// <summary>
	/// Clase que representa: DTOS_X_NOCON
	/// </summary>
	[Table("DTOS_X_NOCON")]
	[Descripcion("Es el detalle de los descuentos aplicados en cada linea de un no contable.")]
	[ClavePrimaria("PK_DTOS_X_NOCON")]
	[ClaveForanea("FK_DTOS_X_NOCON_DESCUE", "DESCUE", "DESCUENTOS_X_VTA", "NUMINT")]
	[ClaveForanea("FK_DTOS_X_NOCON_NOCONT", "NOCONT", "DETMOVNOCONART", "NUMINT")]
	public class Dtos_X_NoconModel
	{
		#region  Miembros de Columnas

		/// <summary>
		/// Keyed by Nocont and Descue together, this mirrors Dtos_X_ContModel but points at
		/// DETMOVNOCONART.NUMINT instead of an ASIENT and REGLON pair.
		/// </summary>
		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Nocont")]
		[Column("NOCONT")]
		[Models.IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
		public int Nocont { get; set; }

		[Models.IsPrimaryKey]
		[Required]
		[Display(Name = "Descue")]
		[Column("DESCUE")]
		[Models.IsForeignKey(Tabla = "DESCUENTOS_X_VTA", Campo = "NUMINT")]
		public int Descue { get; set; }

		#endregion

	}
}
