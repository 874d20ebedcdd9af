/*
 * Represents one TALONARIOS record as twenty-nine typed properties and converts it to and from a
 * single-row table keyed by NUMERO_. The constructor builds the columns, marks NUMERO_, BOCA_,
 * UNINEG_, ESTILO_ and TIPIMP_ non-null, limits LETRA_ to one character, and seeds all text
 * properties with empty strings. SetTable clears the table and adds one row from the properties,
 * and SetProperty copies a row's values back. The text columns other than LETRA_ have no length
 * limit, so they are written through a null check instead of Left.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Document booklet (numbering) table keyed by NUMERO_.
/// </summary>
public class TALONARIOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string COMPRO_ { get; set; }

	public string LETRA_ { get; set; }

	public short BOCA_ { get; set; }

	public short UNINEG_ { get; set; }

	public short ESTILO_ { get; set; }

	public short TIPIMP_ { get; set; }

	public int DESDE_ { get; set; }

	public int HASTA_ { get; set; }

	public int ULTNUM_ { get; set; }

	public int NUMTAL_ { get; set; }

	public int NROREP_ { get; set; }

	public short COPIAS_ { get; set; }

	public short DIACAI_ { get; set; }

	public DateTime FECCAI_ { get; set; }

	public string PUERTO_ { get; set; }

	public string PUEREP_ { get; set; }

	public int ULTIMIT_ { get; set; }

	public bool CONCAE_ { get; set; }

	public bool ESCAEA_ { get; set; }

	public bool ESLOCAL_ { get; set; }

	public bool ELIIMP_ { get; set; }

	public bool IMPRIM_ { get; set; }

	public bool NOPCOP_ { get; set; }

	public bool PREGUN_ { get; set; }

	public bool PREGU_REP_ { get; set; }

	public bool VISPRE_ { get; set; }

	public bool ACTIVOAFIP_ { get; set; }

	public override void SetTable()
	{
		// Clearing keeps exactly one row after each call, so the NUMERO_ key never meets an
		// earlier row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// NOMBRE_, COMPRO_, PUERTO_ and PUEREP_ are written with ?? so that a property set to null
		// stores an empty string; their columns have no MaxLength, so nothing is cut.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["COMPRO_"] = COMPRO_ ?? string.Empty;
		// LETRA_ goes through Left with 1, matching its MaxLength of one character.
		row["LETRA_"] = FuncionesComunes.Left(LETRA_, 1);
		// BOCA_, UNINEG_, ESTILO_ and TIPIMP_ are required columns, which the non-nullable short
		// properties always satisfy, 0 included.
		row["BOCA_"] = BOCA_;
		row["UNINEG_"] = UNINEG_;
		row["ESTILO_"] = ESTILO_;
		row["TIPIMP_"] = TIPIMP_;
		row["DESDE_"] = DESDE_;
		row["HASTA_"] = HASTA_;
		row["ULTNUM_"] = ULTNUM_;
		row["NUMTAL_"] = NUMTAL_;
		row["NROREP_"] = NROREP_;
		row["COPIAS_"] = COPIAS_;
		row["DIACAI_"] = DIACAI_;
		// FECCAI_ is a non-nullable DateTime, so an unset property is stored as default(DateTime),
		// not as an empty cell.
		row["FECCAI_"] = FECCAI_;
		row["PUERTO_"] = PUERTO_ ?? string.Empty;
		row["PUEREP_"] = PUEREP_ ?? string.Empty;
		row["ULTIMIT_"] = ULTIMIT_;
		row["CONCAE_"] = CONCAE_;
		row["ESCAEA_"] = ESCAEA_;
		row["ESLOCAL_"] = ESLOCAL_;
		row["ELIIMP_"] = ELIIMP_;
		row["IMPRIM_"] = IMPRIM_;
		row["NOPCOP_"] = NOPCOP_;
		row["PREGUN_"] = PREGUN_;
		row["PREGU_REP_"] = PREGU_REP_;
		row["VISPRE_"] = VISPRE_;
		row["ACTIVOAFIP_"] = ACTIVOAFIP_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// A null argument selects the first row; with no rows, Rows[0] throws before any
			// property changes.
			if (r == null)
			{
				r = base.Rows[0];
			}
			// The twenty-nine reads run in column order, so a failure at, say, FECCAI_ leaves
			// NUMERO_ through DIACAI_ holding new values and PUERTO_ onward unchanged.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			LETRA_ = FuncionesComunes.NNString(r["LETRA_"]);
			BOCA_ = FuncionesComunes.NNInt16(r["BOCA_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			ESTILO_ = FuncionesComunes.NNInt16(r["ESTILO_"]);
			TIPIMP_ = FuncionesComunes.NNInt16(r["TIPIMP_"]);
			DESDE_ = FuncionesComunes.NNInt32(r["DESDE_"]);
			HASTA_ = FuncionesComunes.NNInt32(r["HASTA_"]);
			ULTNUM_ = FuncionesComunes.NNInt32(r["ULTNUM_"]);
			NUMTAL_ = FuncionesComunes.NNInt32(r["NUMTAL_"]);
			NROREP_ = FuncionesComunes.NNInt32(r["NROREP_"]);
			COPIAS_ = FuncionesComunes.NNInt16(r["COPIAS_"]);
			DIACAI_ = FuncionesComunes.NNInt16(r["DIACAI_"]);
			FECCAI_ = FuncionesComunes.NNDateTime(r["FECCAI_"]);
			PUERTO_ = FuncionesComunes.NNString(r["PUERTO_"]);
			PUEREP_ = FuncionesComunes.NNString(r["PUEREP_"]);
			ULTIMIT_ = FuncionesComunes.NNInt32(r["ULTIMIT_"]);
			CONCAE_ = FuncionesComunes.NNBoolean(r["CONCAE_"]);
			ESCAEA_ = FuncionesComunes.NNBoolean(r["ESCAEA_"]);
			ESLOCAL_ = FuncionesComunes.NNBoolean(r["ESLOCAL_"]);
			ELIIMP_ = FuncionesComunes.NNBoolean(r["ELIIMP_"]);
			IMPRIM_ = FuncionesComunes.NNBoolean(r["IMPRIM_"]);
			NOPCOP_ = FuncionesComunes.NNBoolean(r["NOPCOP_"]);
			PREGUN_ = FuncionesComunes.NNBoolean(r["PREGUN_"]);
			PREGU_REP_ = FuncionesComunes.NNBoolean(r["PREGU_REP_"]);
			VISPRE_ = FuncionesComunes.NNBoolean(r["VISPRE_"]);
			ACTIVOAFIP_ = FuncionesComunes.NNBoolean(r["ACTIVOAFIP_"]);
		}
		catch (Exception)
		{
		}
	}

	public TALONARIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TALONARIOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		// NUMERO_ is marked non-null here and becomes unique when it is made the key at the end of
		// this method.
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("COMPRO_", typeof(string));
		COMPRO_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("LETRA_", typeof(string));
		dataColumn4.MaxLength = 1;
		LETRA_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("BOCA_", typeof(short));
		// BOCA_, UNINEG_, ESTILO_ and TIPIMP_ are required but not part of the key.
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("UNINEG_", typeof(short));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("ESTILO_", typeof(short));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("TIPIMP_", typeof(short));
		dataColumn8.AllowDBNull = false;
		DataColumn dataColumn9 = base.Columns.Add("DESDE_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("HASTA_", typeof(int));
		DataColumn dataColumn11 = base.Columns.Add("ULTNUM_", typeof(int));
		DataColumn dataColumn12 = base.Columns.Add("NUMTAL_", typeof(int));
		DataColumn dataColumn13 = base.Columns.Add("NROREP_", typeof(int));
		DataColumn dataColumn14 = base.Columns.Add("COPIAS_", typeof(short));
		DataColumn dataColumn15 = base.Columns.Add("DIACAI_", typeof(short));
		DataColumn dataColumn16 = base.Columns.Add("FECCAI_", typeof(DateTime));
		// PUERTO_ and PUEREP_, like NOMBRE_ and COMPRO_, get no MaxLength, so the table accepts
		// text of any length.
		DataColumn dataColumn17 = base.Columns.Add("PUERTO_", typeof(string));
		PUERTO_ = string.Empty;
		DataColumn dataColumn18 = base.Columns.Add("PUEREP_", typeof(string));
		PUEREP_ = string.Empty;
		DataColumn dataColumn19 = base.Columns.Add("ULTIMIT_", typeof(int));
		DataColumn dataColumn20 = base.Columns.Add("CONCAE_", typeof(bool));
		DataColumn dataColumn21 = base.Columns.Add("ESCAEA_", typeof(bool));
		DataColumn dataColumn22 = base.Columns.Add("ESLOCAL_", typeof(bool));
		DataColumn dataColumn23 = base.Columns.Add("ELIIMP_", typeof(bool));
		DataColumn dataColumn24 = base.Columns.Add("IMPRIM_", typeof(bool));
		DataColumn dataColumn25 = base.Columns.Add("NOPCOP_", typeof(bool));
		DataColumn dataColumn26 = base.Columns.Add("PREGUN_", typeof(bool));
		DataColumn dataColumn27 = base.Columns.Add("PREGU_REP_", typeof(bool));
		DataColumn dataColumn28 = base.Columns.Add("VISPRE_", typeof(bool));
		DataColumn dataColumn29 = base.Columns.Add("ACTIVOAFIP_", typeof(bool));
		// Setting PrimaryKey makes NUMERO_ unique, so a table holding two rows with the same
		// NUMERO_ is refused.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
