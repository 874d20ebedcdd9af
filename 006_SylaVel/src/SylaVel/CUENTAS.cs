/*
 * Holds one CUENTAS record as 63 typed properties and moves it to and from a one-row table keyed
 * by NUMINT_. The constructor runs Nueva, which builds every column in a fixed order, marks five
 * of them as required, limits CUENTA_ to 12 characters and starts each string property as empty.
 * SetTable clears the table and writes the properties as its only row, replacing null strings with
 * empty ones. SetProperty copies a given row, or the first row, back into the properties through
 * type-matched FuncionesComunes helpers, in the same column order. Adding a column means touching
 * all three methods.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Account table (customers and suppliers) keyed by NUMINT_; columns as in the CUENTAS table.
/// </summary>
public class CUENTAS : Tabla
{
	public int NUMINT_ { get; set; }

	public short TIPO_ { get; set; }

	/// <summary>
	/// NUMERO_ is independent of NUMINT_; only NUMINT_ is the key, so two rows may share a NUMERO_.
	/// </summary>
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DENOMI_ { get; set; }

	public string CUIT_ { get; set; }

	public string DOMICI_ { get; set; }

	public string BARRIO_ { get; set; }

	public string CODPOS_ { get; set; }

	public int LOCALI_ { get; set; }

	public int LOCENT_ { get; set; }

	public short ZONA_ { get; set; }

	public short ACTIVI_ { get; set; }

	public short CATEGO_ { get; set; }

	public short CONGAN_ { get; set; }

	public short REGIVA_ { get; set; }

	public short REGIBR_ { get; set; }

	public short REGGAN_ { get; set; }

	public decimal ALIIBR_ { get; set; }

	public string INGBRU_ { get; set; }

	public string TELEFO_ { get; set; }

	public string MOVIL_ { get; set; }

	public string FAX_ { get; set; }

	public string MAIL_ { get; set; }

	public string WWW_ { get; set; }

	/// <summary>
	/// CUENTA_ is the only string in this class with a length limit, which is set in Nueva and
	/// applied in SetTable.
	/// </summary>
	public string CUENTA_ { get; set; }

	public string BANCO_ { get; set; }

	public string CBU_ { get; set; }

	public short MONEDA_ { get; set; }

	public short VENDED_ { get; set; }

	public int TRANSP_ { get; set; }

	public short IDENTI_ { get; set; }

	public decimal LIMCTA_ { get; set; }

	public decimal MINIMOCOMPRA_ { get; set; }

	public decimal COSTOFLETE_ { get; set; }

	public decimal SALDO_ { get; set; }

	/// <summary>
	/// NUMER1_ through BOOLE2_ come in pairs of the same type, and every method handles both
	/// members of a pair identically.
	/// </summary>
	public short NUMER1_ { get; set; }

	public short NUMER2_ { get; set; }

	public decimal MONTO1_ { get; set; }

	public decimal MONTO2_ { get; set; }

	public string TEXTO1_ { get; set; }

	public string TEXTO2_ { get; set; }

	public DateTime FECHA1_ { get; set; }

	public DateTime FECHA2_ { get; set; }

	public bool BOOLE1_ { get; set; }

	public bool BOOLE2_ { get; set; }

	public DateTime FECALT_ { get; set; }

	public DateTime FECNAC_ { get; set; }

	/// <summary>
	/// ACTIVO_ holds a DateTime while HABILI_ is a separate bool; the two are read and written
	/// independently.
	/// </summary>
	public DateTime ACTIVO_ { get; set; }

	public bool HABILI_ { get; set; }

	public bool NOPERC_ { get; set; }

	public string NROCAI_ { get; set; }

	public DateTime FECCAI_ { get; set; }

	public string NROPRO_ { get; set; }

	public string CAUSA_ { get; set; }

	public string OBSERV_ { get; set; }

	public string COMAUX_ { get; set; }

	public string REPRES_ { get; set; }

	public string RESPON_ { get; set; }

	public string PASSWD_ { get; set; }

	public short PERMISO_ { get; set; }

	public string PATH_ { get; set; }

	/// <summary>
	/// WOOID_ is the only property that Nueva sets explicitly to a non-string default.
	/// </summary>
	public int WOOID_ { get; set; }

	public override void SetTable()
	{
		// Clearing first guarantees a single row, so the unique NUMINT_ never collides when the
		// row is added.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["TIPO_"] = TIPO_;
		row["NUMERO_"] = NUMERO_;
		// The ?? string.Empty fallback covers a string property that was set to null after
		// construction, so these columns always get text and never null.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["DENOMI_"] = DENOMI_ ?? string.Empty;
		row["CUIT_"] = CUIT_ ?? string.Empty;
		row["DOMICI_"] = DOMICI_ ?? string.Empty;
		row["BARRIO_"] = BARRIO_ ?? string.Empty;
		row["CODPOS_"] = CODPOS_ ?? string.Empty;
		// Numeric, date and bool properties are value types and are written as they are; a
		// never-set date goes in as DateTime.MinValue.
		row["LOCALI_"] = LOCALI_;
		row["LOCENT_"] = LOCENT_;
		row["ZONA_"] = ZONA_;
		row["ACTIVI_"] = ACTIVI_;
		row["CATEGO_"] = CATEGO_;
		row["CONGAN_"] = CONGAN_;
		row["REGIVA_"] = REGIVA_;
		row["REGIBR_"] = REGIBR_;
		row["REGGAN_"] = REGGAN_;
		row["ALIIBR_"] = ALIIBR_;
		row["INGBRU_"] = INGBRU_ ?? string.Empty;
		row["TELEFO_"] = TELEFO_ ?? string.Empty;
		row["MOVIL_"] = MOVIL_ ?? string.Empty;
		row["FAX_"] = FAX_ ?? string.Empty;
		row["MAIL_"] = MAIL_ ?? string.Empty;
		row["WWW_"] = WWW_ ?? string.Empty;
		// CUENTA_ is the one string passed through Left rather than given a ?? fallback. It is
		// trimmed to the same 12 that Nueva sets as MaxLength, because a longer value would be
		// rejected by the column.
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		row["BANCO_"] = BANCO_ ?? string.Empty;
		row["CBU_"] = CBU_ ?? string.Empty;
		row["MONEDA_"] = MONEDA_;
		row["VENDED_"] = VENDED_;
		row["TRANSP_"] = TRANSP_;
		row["IDENTI_"] = IDENTI_;
		row["LIMCTA_"] = LIMCTA_;
		row["MINIMOCOMPRA_"] = MINIMOCOMPRA_;
		row["COSTOFLETE_"] = COSTOFLETE_;
		row["SALDO_"] = SALDO_;
		row["NUMER1_"] = NUMER1_;
		row["NUMER2_"] = NUMER2_;
		row["MONTO1_"] = MONTO1_;
		row["MONTO2_"] = MONTO2_;
		row["TEXTO1_"] = TEXTO1_ ?? string.Empty;
		row["TEXTO2_"] = TEXTO2_ ?? string.Empty;
		row["FECHA1_"] = FECHA1_;
		row["FECHA2_"] = FECHA2_;
		row["BOOLE1_"] = BOOLE1_;
		row["BOOLE2_"] = BOOLE2_;
		row["FECALT_"] = FECALT_;
		row["FECNAC_"] = FECNAC_;
		row["ACTIVO_"] = ACTIVO_;
		row["HABILI_"] = HABILI_;
		row["NOPERC_"] = NOPERC_;
		row["NROCAI_"] = NROCAI_ ?? string.Empty;
		row["FECCAI_"] = FECCAI_;
		row["NROPRO_"] = NROPRO_ ?? string.Empty;
		row["CAUSA_"] = CAUSA_ ?? string.Empty;
		row["OBSERV_"] = OBSERV_ ?? string.Empty;
		row["COMAUX_"] = COMAUX_ ?? string.Empty;
		row["REPRES_"] = REPRES_ ?? string.Empty;
		row["RESPON_"] = RESPON_ ?? string.Empty;
		// PASSWD_ goes through the same empty-string fallback as the other text columns.
		row["PASSWD_"] = PASSWD_ ?? string.Empty;
		row["PERMISO_"] = PERMISO_;
		row["PATH_"] = PATH_ ?? string.Empty;
		row["WOOID_"] = WOOID_;
		// Rows.Add applies the column rules, so a required column holding DBNull or an over-long
		// CUENTA_ would throw here.
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				// An empty table makes this index throw, and the catch then leaves all properties
				// as they were.
				r = base.Rows[0];
			}
			// Properties are filled in column order. If one conversion throws, every property
			// before it has the new value and every one after it keeps the old, so the object can
			// end up mixing two records.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			// String cells go through NNString, while the write side uses ?? string.Empty; the two
			// are meant to give a round trip without nulls.
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DENOMI_ = FuncionesComunes.NNString(r["DENOMI_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			DOMICI_ = FuncionesComunes.NNString(r["DOMICI_"]);
			BARRIO_ = FuncionesComunes.NNString(r["BARRIO_"]);
			CODPOS_ = FuncionesComunes.NNString(r["CODPOS_"]);
			LOCALI_ = FuncionesComunes.NNInt32(r["LOCALI_"]);
			LOCENT_ = FuncionesComunes.NNInt32(r["LOCENT_"]);
			ZONA_ = FuncionesComunes.NNInt16(r["ZONA_"]);
			ACTIVI_ = FuncionesComunes.NNInt16(r["ACTIVI_"]);
			CATEGO_ = FuncionesComunes.NNInt16(r["CATEGO_"]);
			CONGAN_ = FuncionesComunes.NNInt16(r["CONGAN_"]);
			REGIVA_ = FuncionesComunes.NNInt16(r["REGIVA_"]);
			REGIBR_ = FuncionesComunes.NNInt16(r["REGIBR_"]);
			REGGAN_ = FuncionesComunes.NNInt16(r["REGGAN_"]);
			ALIIBR_ = FuncionesComunes.NNDecimal(r["ALIIBR_"]);
			INGBRU_ = FuncionesComunes.NNString(r["INGBRU_"]);
			TELEFO_ = FuncionesComunes.NNString(r["TELEFO_"]);
			MOVIL_ = FuncionesComunes.NNString(r["MOVIL_"]);
			FAX_ = FuncionesComunes.NNString(r["FAX_"]);
			MAIL_ = FuncionesComunes.NNString(r["MAIL_"]);
			WWW_ = FuncionesComunes.NNString(r["WWW_"]);
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			BANCO_ = FuncionesComunes.NNString(r["BANCO_"]);
			CBU_ = FuncionesComunes.NNString(r["CBU_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			VENDED_ = FuncionesComunes.NNInt16(r["VENDED_"]);
			TRANSP_ = FuncionesComunes.NNInt32(r["TRANSP_"]);
			IDENTI_ = FuncionesComunes.NNInt16(r["IDENTI_"]);
			// LIMCTA_, MINIMOCOMPRA_, COSTOFLETE_ and SALDO_ are decimals, so they keep exact
			// amounts with no rounding from floating point.
			LIMCTA_ = FuncionesComunes.NNDecimal(r["LIMCTA_"]);
			MINIMOCOMPRA_ = FuncionesComunes.NNDecimal(r["MINIMOCOMPRA_"]);
			COSTOFLETE_ = FuncionesComunes.NNDecimal(r["COSTOFLETE_"]);
			SALDO_ = FuncionesComunes.NNDecimal(r["SALDO_"]);
			NUMER1_ = FuncionesComunes.NNInt16(r["NUMER1_"]);
			NUMER2_ = FuncionesComunes.NNInt16(r["NUMER2_"]);
			MONTO1_ = FuncionesComunes.NNDecimal(r["MONTO1_"]);
			MONTO2_ = FuncionesComunes.NNDecimal(r["MONTO2_"]);
			TEXTO1_ = FuncionesComunes.NNString(r["TEXTO1_"]);
			TEXTO2_ = FuncionesComunes.NNString(r["TEXTO2_"]);
			FECHA1_ = FuncionesComunes.NNDateTime(r["FECHA1_"]);
			FECHA2_ = FuncionesComunes.NNDateTime(r["FECHA2_"]);
			BOOLE1_ = FuncionesComunes.NNBoolean(r["BOOLE1_"]);
			BOOLE2_ = FuncionesComunes.NNBoolean(r["BOOLE2_"]);
			FECALT_ = FuncionesComunes.NNDateTime(r["FECALT_"]);
			FECNAC_ = FuncionesComunes.NNDateTime(r["FECNAC_"]);
			ACTIVO_ = FuncionesComunes.NNDateTime(r["ACTIVO_"]);
			HABILI_ = FuncionesComunes.NNBoolean(r["HABILI_"]);
			NOPERC_ = FuncionesComunes.NNBoolean(r["NOPERC_"]);
			NROCAI_ = FuncionesComunes.NNString(r["NROCAI_"]);
			FECCAI_ = FuncionesComunes.NNDateTime(r["FECCAI_"]);
			NROPRO_ = FuncionesComunes.NNString(r["NROPRO_"]);
			CAUSA_ = FuncionesComunes.NNString(r["CAUSA_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			COMAUX_ = FuncionesComunes.NNString(r["COMAUX_"]);
			REPRES_ = FuncionesComunes.NNString(r["REPRES_"]);
			RESPON_ = FuncionesComunes.NNString(r["RESPON_"]);
			PASSWD_ = FuncionesComunes.NNString(r["PASSWD_"]);
			PERMISO_ = FuncionesComunes.NNInt16(r["PERMISO_"]);
			PATH_ = FuncionesComunes.NNString(r["PATH_"]);
			// WOOID_ is read last, so a failure on any earlier column leaves it untouched.
			WOOID_ = FuncionesComunes.NNInt32(r["WOOID_"]);
		}
		catch (Exception)
		{
		}
	}

	public CUENTAS(Entorno ENr)
		: base(ENr)
	{
		// Nueva must run before any SetTable or SetProperty call, because both look up these
		// columns by name.
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CUENTAS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		// NUMINT_, TIPO_, REGIVA_, VENDED_ and PERMISO_ are the only columns that refuse DBNull.
		// SetTable always fills them because their properties are value types.
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("TIPO_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NUMERO_", typeof(int));
		DataColumn dataColumn4 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("DENOMI_", typeof(string));
		DENOMI_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("CUIT_", typeof(string));
		CUIT_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("DOMICI_", typeof(string));
		DOMICI_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("BARRIO_", typeof(string));
		BARRIO_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("CODPOS_", typeof(string));
		CODPOS_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("LOCALI_", typeof(int));
		DataColumn dataColumn11 = base.Columns.Add("LOCENT_", typeof(int));
		DataColumn dataColumn12 = base.Columns.Add("ZONA_", typeof(short));
		DataColumn dataColumn13 = base.Columns.Add("ACTIVI_", typeof(short));
		DataColumn dataColumn14 = base.Columns.Add("CATEGO_", typeof(short));
		DataColumn dataColumn15 = base.Columns.Add("CONGAN_", typeof(short));
		DataColumn dataColumn16 = base.Columns.Add("REGIVA_", typeof(short));
		dataColumn16.AllowDBNull = false;
		DataColumn dataColumn17 = base.Columns.Add("REGIBR_", typeof(short));
		DataColumn dataColumn18 = base.Columns.Add("REGGAN_", typeof(short));
		DataColumn dataColumn19 = base.Columns.Add("ALIIBR_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("INGBRU_", typeof(string));
		INGBRU_ = string.Empty;
		DataColumn dataColumn21 = base.Columns.Add("TELEFO_", typeof(string));
		TELEFO_ = string.Empty;
		DataColumn dataColumn22 = base.Columns.Add("MOVIL_", typeof(string));
		MOVIL_ = string.Empty;
		DataColumn dataColumn23 = base.Columns.Add("FAX_", typeof(string));
		FAX_ = string.Empty;
		DataColumn dataColumn24 = base.Columns.Add("MAIL_", typeof(string));
		MAIL_ = string.Empty;
		DataColumn dataColumn25 = base.Columns.Add("WWW_", typeof(string));
		WWW_ = string.Empty;
		DataColumn dataColumn26 = base.Columns.Add("CUENTA_", typeof(string));
		// The 12-character limit set here is the reason SetTable trims CUENTA_.
		dataColumn26.MaxLength = 12;
		CUENTA_ = string.Empty;
		DataColumn dataColumn27 = base.Columns.Add("BANCO_", typeof(string));
		BANCO_ = string.Empty;
		DataColumn dataColumn28 = base.Columns.Add("CBU_", typeof(string));
		CBU_ = string.Empty;
		DataColumn dataColumn29 = base.Columns.Add("MONEDA_", typeof(short));
		DataColumn dataColumn30 = base.Columns.Add("VENDED_", typeof(short));
		dataColumn30.AllowDBNull = false;
		DataColumn dataColumn31 = base.Columns.Add("TRANSP_", typeof(int));
		DataColumn dataColumn32 = base.Columns.Add("IDENTI_", typeof(short));
		DataColumn dataColumn33 = base.Columns.Add("LIMCTA_", typeof(decimal));
		DataColumn dataColumn34 = base.Columns.Add("MINIMOCOMPRA_", typeof(decimal));
		DataColumn dataColumn35 = base.Columns.Add("COSTOFLETE_", typeof(decimal));
		DataColumn dataColumn36 = base.Columns.Add("SALDO_", typeof(decimal));
		DataColumn dataColumn37 = base.Columns.Add("NUMER1_", typeof(short));
		DataColumn dataColumn38 = base.Columns.Add("NUMER2_", typeof(short));
		DataColumn dataColumn39 = base.Columns.Add("MONTO1_", typeof(decimal));
		DataColumn dataColumn40 = base.Columns.Add("MONTO2_", typeof(decimal));
		DataColumn dataColumn41 = base.Columns.Add("TEXTO1_", typeof(string));
		TEXTO1_ = string.Empty;
		DataColumn dataColumn42 = base.Columns.Add("TEXTO2_", typeof(string));
		TEXTO2_ = string.Empty;
		DataColumn dataColumn43 = base.Columns.Add("FECHA1_", typeof(DateTime));
		DataColumn dataColumn44 = base.Columns.Add("FECHA2_", typeof(DateTime));
		DataColumn dataColumn45 = base.Columns.Add("BOOLE1_", typeof(bool));
		DataColumn dataColumn46 = base.Columns.Add("BOOLE2_", typeof(bool));
		DataColumn dataColumn47 = base.Columns.Add("FECALT_", typeof(DateTime));
		DataColumn dataColumn48 = base.Columns.Add("FECNAC_", typeof(DateTime));
		DataColumn dataColumn49 = base.Columns.Add("ACTIVO_", typeof(DateTime));
		DataColumn dataColumn50 = base.Columns.Add("HABILI_", typeof(bool));
		DataColumn dataColumn51 = base.Columns.Add("NOPERC_", typeof(bool));
		DataColumn dataColumn52 = base.Columns.Add("NROCAI_", typeof(string));
		NROCAI_ = string.Empty;
		DataColumn dataColumn53 = base.Columns.Add("FECCAI_", typeof(DateTime));
		DataColumn dataColumn54 = base.Columns.Add("NROPRO_", typeof(string));
		NROPRO_ = string.Empty;
		DataColumn dataColumn55 = base.Columns.Add("CAUSA_", typeof(string));
		CAUSA_ = string.Empty;
		DataColumn dataColumn56 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		DataColumn dataColumn57 = base.Columns.Add("COMAUX_", typeof(string));
		COMAUX_ = string.Empty;
		DataColumn dataColumn58 = base.Columns.Add("REPRES_", typeof(string));
		REPRES_ = string.Empty;
		DataColumn dataColumn59 = base.Columns.Add("RESPON_", typeof(string));
		RESPON_ = string.Empty;
		DataColumn dataColumn60 = base.Columns.Add("PASSWD_", typeof(string));
		PASSWD_ = string.Empty;
		DataColumn dataColumn61 = base.Columns.Add("PERMISO_", typeof(short));
		dataColumn61.AllowDBNull = false;
		DataColumn dataColumn62 = base.Columns.Add("PATH_", typeof(string));
		PATH_ = string.Empty;
		DataColumn dataColumn63 = base.Columns.Add("WOOID_", typeof(int));
		// Zero is already the int default; the explicit assignment only restates it.
		WOOID_ = 0;
		// NUMINT_ as the primary key also becomes unique and non-null, so loading two rows with
		// the same NUMINT_ into this table fails.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
