/*
 * Maps one ARTICULOS record of about sixty strings, shorts, ints, decimals, dates and flags onto a
 * DataTable keyed by CODIGO_. The constructor runs Nueva, which defines every column with its
 * type, length limit and null rule and sets only the string properties to empty. SetTable discards
 * any rows and writes the current properties as one new row, and SetProperty copies a row back
 * into the properties in the same column order. All three methods must agree on column names,
 * types and length caps, so a new column needs a property plus a line in each.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Entity for the ARTICULOS table. The constraint and index attributes name the database objects, so
/// renaming one here must match the existing schema. The UPPER(CODIGO) index has no column list and
/// relies on its expression, which lets case-insensitive code lookups use it. Keyed by CODIGO_.
/// </summary>
public class ARTICULOS : Tabla
{
	/// <summary>
	/// CODIGO_ is the primary key and a required column capped at 20 characters, so rows in this
	/// table cannot share a code.
	/// </summary>
	public string CODIGO_ { get; set; }

	public string CODBAR_ { get; set; }

	public string CODABR_ { get; set; }

	/// <summary>
	/// SUBRUB_, TIPMOV_ and PRESEN_ are the required shorts. As value types they start at 0 and are
	/// always written, so SetTable never leaves them null.
	/// </summary>
	public short SUBRUB_ { get; set; }

	public short TIPPRO_ { get; set; }

	public string DESCRI_ { get; set; }

	public string OBSERV_ { get; set; }

	public bool MUESTK_ { get; set; }

	public int MODELO_ { get; set; }

	public short PERFIL_ { get; set; }

	public short UNIDAD_ { get; set; }

	/// <summary>
	/// Nueva does not reset FECALT_, FECMOD_ and FECWEB_, so they start at DateTime.MinValue.
	/// SetTable writes that value unless the caller sets a date.
	/// </summary>
	public DateTime FECALT_ { get; set; }

	public short TIPMOV_ { get; set; }

	/// <summary>
	/// Decimal properties such as COSREP_ start at 0. Their columns accept any decimal, and this
	/// class checks no scale or range.
	/// </summary>
	public decimal COSREP_ { get; set; }

	public decimal PRELIS_ { get; set; }

	public decimal PORUTI_ { get; set; }

	public decimal IVA_ { get; set; }

	public short MONEDA_ { get; set; }

	public decimal NIVMIN_ { get; set; }

	public decimal NIVREP_ { get; set; }

	public decimal NIVOPT_ { get; set; }

	public string STRUTI_ { get; set; }

	public int UBICAC_ { get; set; }

	public decimal COMISI_ { get; set; }

	public bool ESCOMP_ { get; set; }

	public short TIPCOM_ { get; set; }

	public bool CONSER_ { get; set; }

	public short GTACOM_ { get; set; }

	public short GTAVTA_ { get; set; }

	public short PRESEN_ { get; set; }

	public decimal CANTID_ { get; set; }

	public decimal IMPINT_ { get; set; }

	public bool CALCAN_ { get; set; }

	public bool MUELIS_ { get; set; }

	public DateTime FECMOD_ { get; set; }

	public decimal BONIFI_ { get; set; }

	public decimal MERMAS_ { get; set; }

	public string CODMTX_ { get; set; }

	public string CODAFI_ { get; set; }

	public DateTime FECWEB_ { get; set; }

	public string STRBON_ { get; set; }

	public string REMCAR_ { get; set; }

	public decimal PESO_ { get; set; }

	public int WOOID_ { get; set; }

	public string PERCEP_ { get; set; }

	public bool SINDTO_ { get; set; }

	public bool SINPRE_ { get; set; }

	public bool SINIVA_ { get; set; }

	public bool CONAUT_ { get; set; }

	public bool CONLOTE_ { get; set; }

	public bool VTAWEB_ { get; set; }

	/// <summary>
	/// Each NROPACKn_ string, capped at 20, pairs with the CANTXPACKn_ int after it. All three
	/// pairs are handled alike in every method, so a fourth pair would need additions in SetTable,
	/// SetProperty and Nueva.
	/// </summary>
	public string NROPACK1_ { get; set; }

	public int CANTXPACK1_ { get; set; }

	public string NROPACK2_ { get; set; }

	public int CANTXPACK2_ { get; set; }

	public string NROPACK3_ { get; set; }

	public int CANTXPACK3_ { get; set; }

	public string CODPRO_ { get; set; }

	public bool CONPIC_ { get; set; }

	public bool ESLIQUI_ { get; set; }

	public int NIVEL_DESTACADO_ { get; set; }

	public decimal VOLUMEN_ { get; set; }

	public int UNIVTA_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means SetTable leaves at most one row, built from the properties, and
		// drops any rows loaded before. If a loaded row is still needed, call SetProperty on it
		// first.
		base.Rows.Clear();
		DataRow row = NewRow();
		// Each Left cap matches the MaxLength of the same column in Nueva: 20 for most codes, 250
		// for DESCRI_, 10240 for OBSERV_, 11 for CODAFI_ and 30 for PERCEP_. A longer string is
		// rejected on assignment, so a cap and its MaxLength must change together.
		row["CODIGO_"] = FuncionesComunes.Left(CODIGO_, 20);
		row["CODBAR_"] = FuncionesComunes.Left(CODBAR_, 20);
		row["CODABR_"] = FuncionesComunes.Left(CODABR_, 20);
		// Non-string values are stored as they are. Each property type matches its column type
		// from Nueva, so assignment needs no conversion.
		row["SUBRUB_"] = SUBRUB_;
		row["TIPPRO_"] = TIPPRO_;
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 250);
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 10240);
		row["MUESTK_"] = MUESTK_;
		row["MODELO_"] = MODELO_;
		row["PERFIL_"] = PERFIL_;
		row["UNIDAD_"] = UNIDAD_;
		row["FECALT_"] = FECALT_;
		row["TIPMOV_"] = TIPMOV_;
		row["COSREP_"] = COSREP_;
		row["PRELIS_"] = PRELIS_;
		row["PORUTI_"] = PORUTI_;
		row["IVA_"] = IVA_;
		row["MONEDA_"] = MONEDA_;
		row["NIVMIN_"] = NIVMIN_;
		row["NIVREP_"] = NIVREP_;
		row["NIVOPT_"] = NIVOPT_;
		row["STRUTI_"] = FuncionesComunes.Left(STRUTI_, 20);
		row["UBICAC_"] = UBICAC_;
		row["COMISI_"] = COMISI_;
		row["ESCOMP_"] = ESCOMP_;
		row["TIPCOM_"] = TIPCOM_;
		row["CONSER_"] = CONSER_;
		row["GTACOM_"] = GTACOM_;
		row["GTAVTA_"] = GTAVTA_;
		row["PRESEN_"] = PRESEN_;
		row["CANTID_"] = CANTID_;
		row["IMPINT_"] = IMPINT_;
		row["CALCAN_"] = CALCAN_;
		row["MUELIS_"] = MUELIS_;
		row["FECMOD_"] = FECMOD_;
		row["BONIFI_"] = BONIFI_;
		row["MERMAS_"] = MERMAS_;
		row["CODMTX_"] = FuncionesComunes.Left(CODMTX_, 20);
		row["CODAFI_"] = FuncionesComunes.Left(CODAFI_, 11);
		row["FECWEB_"] = FECWEB_;
		row["STRBON_"] = FuncionesComunes.Left(STRBON_, 20);
		row["REMCAR_"] = FuncionesComunes.Left(REMCAR_, 20);
		row["PESO_"] = PESO_;
		row["WOOID_"] = WOOID_;
		row["PERCEP_"] = FuncionesComunes.Left(PERCEP_, 30);
		row["SINDTO_"] = SINDTO_;
		row["SINPRE_"] = SINPRE_;
		row["SINIVA_"] = SINIVA_;
		row["CONAUT_"] = CONAUT_;
		row["CONLOTE_"] = CONLOTE_;
		row["VTAWEB_"] = VTAWEB_;
		row["NROPACK1_"] = FuncionesComunes.Left(NROPACK1_, 20);
		row["CANTXPACK1_"] = CANTXPACK1_;
		row["NROPACK2_"] = FuncionesComunes.Left(NROPACK2_, 20);
		row["CANTXPACK2_"] = CANTXPACK2_;
		row["NROPACK3_"] = FuncionesComunes.Left(NROPACK3_, 20);
		row["CANTXPACK3_"] = CANTXPACK3_;
		row["CODPRO_"] = FuncionesComunes.Left(CODPRO_, 20);
		row["CONPIC_"] = CONPIC_;
		row["ESLIQUI_"] = ESLIQUI_;
		row["NIVEL_DESTACADO_"] = NIVEL_DESTACADO_;
		row["VOLUMEN_"] = VOLUMEN_;
		row["UNIVTA_"] = UNIVTA_;
		// Rows.Add checks the not-null rules and the primary key. A violation surfaces here as an
		// exception, which SetTable does not catch.
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// With null, this reads the row SetTable wrote or the first row loaded. On an empty
			// table Rows[0] throws and the catch leaves every property untouched.
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Properties are filled top to bottom. If a later column is missing or its value fails
			// to convert, the fields above keep the new values and the rest keep old ones, leaving
			// a mix of two records.
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			CODBAR_ = FuncionesComunes.NNString(r["CODBAR_"]);
			CODABR_ = FuncionesComunes.NNString(r["CODABR_"]);
			// Each converter follows its property type, NNInt16 for shorts and NNInt32 for ints.
			// Changing a column type in Nueva therefore means changing the converter and the
			// property here too.
			SUBRUB_ = FuncionesComunes.NNInt16(r["SUBRUB_"]);
			TIPPRO_ = FuncionesComunes.NNInt16(r["TIPPRO_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			MUESTK_ = FuncionesComunes.NNBoolean(r["MUESTK_"]);
			MODELO_ = FuncionesComunes.NNInt32(r["MODELO_"]);
			PERFIL_ = FuncionesComunes.NNInt16(r["PERFIL_"]);
			UNIDAD_ = FuncionesComunes.NNInt16(r["UNIDAD_"]);
			FECALT_ = FuncionesComunes.NNDateTime(r["FECALT_"]);
			TIPMOV_ = FuncionesComunes.NNInt16(r["TIPMOV_"]);
			COSREP_ = FuncionesComunes.NNDecimal(r["COSREP_"]);
			PRELIS_ = FuncionesComunes.NNDecimal(r["PRELIS_"]);
			PORUTI_ = FuncionesComunes.NNDecimal(r["PORUTI_"]);
			IVA_ = FuncionesComunes.NNDecimal(r["IVA_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			NIVMIN_ = FuncionesComunes.NNDecimal(r["NIVMIN_"]);
			NIVREP_ = FuncionesComunes.NNDecimal(r["NIVREP_"]);
			NIVOPT_ = FuncionesComunes.NNDecimal(r["NIVOPT_"]);
			STRUTI_ = FuncionesComunes.NNString(r["STRUTI_"]);
			UBICAC_ = FuncionesComunes.NNInt32(r["UBICAC_"]);
			COMISI_ = FuncionesComunes.NNDecimal(r["COMISI_"]);
			ESCOMP_ = FuncionesComunes.NNBoolean(r["ESCOMP_"]);
			TIPCOM_ = FuncionesComunes.NNInt16(r["TIPCOM_"]);
			CONSER_ = FuncionesComunes.NNBoolean(r["CONSER_"]);
			GTACOM_ = FuncionesComunes.NNInt16(r["GTACOM_"]);
			GTAVTA_ = FuncionesComunes.NNInt16(r["GTAVTA_"]);
			PRESEN_ = FuncionesComunes.NNInt16(r["PRESEN_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			IMPINT_ = FuncionesComunes.NNDecimal(r["IMPINT_"]);
			CALCAN_ = FuncionesComunes.NNBoolean(r["CALCAN_"]);
			MUELIS_ = FuncionesComunes.NNBoolean(r["MUELIS_"]);
			FECMOD_ = FuncionesComunes.NNDateTime(r["FECMOD_"]);
			BONIFI_ = FuncionesComunes.NNDecimal(r["BONIFI_"]);
			MERMAS_ = FuncionesComunes.NNDecimal(r["MERMAS_"]);
			CODMTX_ = FuncionesComunes.NNString(r["CODMTX_"]);
			CODAFI_ = FuncionesComunes.NNString(r["CODAFI_"]);
			FECWEB_ = FuncionesComunes.NNDateTime(r["FECWEB_"]);
			STRBON_ = FuncionesComunes.NNString(r["STRBON_"]);
			REMCAR_ = FuncionesComunes.NNString(r["REMCAR_"]);
			PESO_ = FuncionesComunes.NNDecimal(r["PESO_"]);
			WOOID_ = FuncionesComunes.NNInt32(r["WOOID_"]);
			PERCEP_ = FuncionesComunes.NNString(r["PERCEP_"]);
			SINDTO_ = FuncionesComunes.NNBoolean(r["SINDTO_"]);
			SINPRE_ = FuncionesComunes.NNBoolean(r["SINPRE_"]);
			SINIVA_ = FuncionesComunes.NNBoolean(r["SINIVA_"]);
			CONAUT_ = FuncionesComunes.NNBoolean(r["CONAUT_"]);
			CONLOTE_ = FuncionesComunes.NNBoolean(r["CONLOTE_"]);
			VTAWEB_ = FuncionesComunes.NNBoolean(r["VTAWEB_"]);
			NROPACK1_ = FuncionesComunes.NNString(r["NROPACK1_"]);
			CANTXPACK1_ = FuncionesComunes.NNInt32(r["CANTXPACK1_"]);
			NROPACK2_ = FuncionesComunes.NNString(r["NROPACK2_"]);
			CANTXPACK2_ = FuncionesComunes.NNInt32(r["CANTXPACK2_"]);
			NROPACK3_ = FuncionesComunes.NNString(r["NROPACK3_"]);
			CANTXPACK3_ = FuncionesComunes.NNInt32(r["CANTXPACK3_"]);
			CODPRO_ = FuncionesComunes.NNString(r["CODPRO_"]);
			CONPIC_ = FuncionesComunes.NNBoolean(r["CONPIC_"]);
			ESLIQUI_ = FuncionesComunes.NNBoolean(r["ESLIQUI_"]);
			NIVEL_DESTACADO_ = FuncionesComunes.NNInt32(r["NIVEL_DESTACADO_"]);
			VOLUMEN_ = FuncionesComunes.NNDecimal(r["VOLUMEN_"]);
			UNIVTA_ = FuncionesComunes.NNInt32(r["UNIVTA_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARTICULOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		// TableName is set before the columns are added. The columns are added in the order
		// SetTable and SetProperty use, which fixes their positions in each row's ItemArray.
		base.TableName = "ARTICULOS";
		DataColumn dataColumn = base.Columns.Add("CODIGO_", typeof(string));
		dataColumn.MaxLength = 20;
		CODIGO_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODBAR_", typeof(string));
		dataColumn2.MaxLength = 20;
		CODBAR_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODABR_", typeof(string));
		dataColumn3.MaxLength = 20;
		CODABR_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("SUBRUB_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPPRO_", typeof(short));
		DataColumn dataColumn6 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn6.MaxLength = 250;
		DESCRI_ = string.Empty;
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("OBSERV_", typeof(string));
		// OBSERV_ allows 10240 characters, far more than the other strings, and SetTable trims to
		// the same number.
		dataColumn7.MaxLength = 10240;
		OBSERV_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("MUESTK_", typeof(bool));
		DataColumn dataColumn9 = base.Columns.Add("MODELO_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("PERFIL_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("UNIDAD_", typeof(short));
		// Value-type columns with no further setting accept DBNull, but SetTable always writes a
		// value to them. DBNull can appear there only in rows filled by other means.
		DataColumn dataColumn12 = base.Columns.Add("FECALT_", typeof(DateTime));
		DataColumn dataColumn13 = base.Columns.Add("TIPMOV_", typeof(short));
		dataColumn13.AllowDBNull = false;
		DataColumn dataColumn14 = base.Columns.Add("COSREP_", typeof(decimal));
		DataColumn dataColumn15 = base.Columns.Add("PRELIS_", typeof(decimal));
		DataColumn dataColumn16 = base.Columns.Add("PORUTI_", typeof(decimal));
		DataColumn dataColumn17 = base.Columns.Add("IVA_", typeof(decimal));
		DataColumn dataColumn18 = base.Columns.Add("MONEDA_", typeof(short));
		DataColumn dataColumn19 = base.Columns.Add("NIVMIN_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("NIVREP_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("NIVOPT_", typeof(decimal));
		DataColumn dataColumn22 = base.Columns.Add("STRUTI_", typeof(string));
		dataColumn22.MaxLength = 20;
		STRUTI_ = string.Empty;
		DataColumn dataColumn23 = base.Columns.Add("UBICAC_", typeof(int));
		DataColumn dataColumn24 = base.Columns.Add("COMISI_", typeof(decimal));
		DataColumn dataColumn25 = base.Columns.Add("ESCOMP_", typeof(bool));
		DataColumn dataColumn26 = base.Columns.Add("TIPCOM_", typeof(short));
		DataColumn dataColumn27 = base.Columns.Add("CONSER_", typeof(bool));
		DataColumn dataColumn28 = base.Columns.Add("GTACOM_", typeof(short));
		DataColumn dataColumn29 = base.Columns.Add("GTAVTA_", typeof(short));
		DataColumn dataColumn30 = base.Columns.Add("PRESEN_", typeof(short));
		dataColumn30.AllowDBNull = false;
		DataColumn dataColumn31 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn32 = base.Columns.Add("IMPINT_", typeof(decimal));
		DataColumn dataColumn33 = base.Columns.Add("CALCAN_", typeof(bool));
		DataColumn dataColumn34 = base.Columns.Add("MUELIS_", typeof(bool));
		DataColumn dataColumn35 = base.Columns.Add("FECMOD_", typeof(DateTime));
		DataColumn dataColumn36 = base.Columns.Add("BONIFI_", typeof(decimal));
		DataColumn dataColumn37 = base.Columns.Add("MERMAS_", typeof(decimal));
		DataColumn dataColumn38 = base.Columns.Add("CODMTX_", typeof(string));
		dataColumn38.MaxLength = 20;
		CODMTX_ = string.Empty;
		DataColumn dataColumn39 = base.Columns.Add("CODAFI_", typeof(string));
		dataColumn39.MaxLength = 11;
		CODAFI_ = string.Empty;
		DataColumn dataColumn40 = base.Columns.Add("FECWEB_", typeof(DateTime));
		DataColumn dataColumn41 = base.Columns.Add("STRBON_", typeof(string));
		dataColumn41.MaxLength = 20;
		STRBON_ = string.Empty;
		DataColumn dataColumn42 = base.Columns.Add("REMCAR_", typeof(string));
		dataColumn42.MaxLength = 20;
		REMCAR_ = string.Empty;
		DataColumn dataColumn43 = base.Columns.Add("PESO_", typeof(decimal));
		DataColumn dataColumn44 = base.Columns.Add("WOOID_", typeof(int));
		DataColumn dataColumn45 = base.Columns.Add("PERCEP_", typeof(string));
		dataColumn45.MaxLength = 30;
		PERCEP_ = string.Empty;
		DataColumn dataColumn46 = base.Columns.Add("SINDTO_", typeof(bool));
		DataColumn dataColumn47 = base.Columns.Add("SINPRE_", typeof(bool));
		DataColumn dataColumn48 = base.Columns.Add("SINIVA_", typeof(bool));
		DataColumn dataColumn49 = base.Columns.Add("CONAUT_", typeof(bool));
		DataColumn dataColumn50 = base.Columns.Add("CONLOTE_", typeof(bool));
		DataColumn dataColumn51 = base.Columns.Add("VTAWEB_", typeof(bool));
		DataColumn dataColumn52 = base.Columns.Add("NROPACK1_", typeof(string));
		dataColumn52.MaxLength = 20;
		NROPACK1_ = string.Empty;
		DataColumn dataColumn53 = base.Columns.Add("CANTXPACK1_", typeof(int));
		DataColumn dataColumn54 = base.Columns.Add("NROPACK2_", typeof(string));
		dataColumn54.MaxLength = 20;
		NROPACK2_ = string.Empty;
		DataColumn dataColumn55 = base.Columns.Add("CANTXPACK2_", typeof(int));
		DataColumn dataColumn56 = base.Columns.Add("NROPACK3_", typeof(string));
		dataColumn56.MaxLength = 20;
		NROPACK3_ = string.Empty;
		DataColumn dataColumn57 = base.Columns.Add("CANTXPACK3_", typeof(int));
		DataColumn dataColumn58 = base.Columns.Add("CODPRO_", typeof(string));
		dataColumn58.MaxLength = 20;
		CODPRO_ = string.Empty;
		DataColumn dataColumn59 = base.Columns.Add("CONPIC_", typeof(bool));
		DataColumn dataColumn60 = base.Columns.Add("ESLIQUI_", typeof(bool));
		DataColumn dataColumn61 = base.Columns.Add("NIVEL_DESTACADO_", typeof(int));
		DataColumn dataColumn62 = base.Columns.Add("VOLUMEN_", typeof(decimal));
		DataColumn dataColumn63 = base.Columns.Add("UNIVTA_", typeof(int));
		// The key is set last so that CODIGO_ already exists. Setting PrimaryKey also makes the
		// column unique and not-null.
		base.PrimaryKey = new DataColumn[1] { base.Columns["CODIGO_"] };
	}
}
