/*
 * Holds one parameter record, picked by EMPRES_ and CODIGO_, as typed properties and moves it to
 * and from a one-row table. Each record carries generic slots: two each of text, memo, number,
 * date and boolean, whose meaning is not set here. Nueva builds the columns in the constructor and
 * starts every string as empty. SetTable writes a fresh row, replacing any null string with an
 * empty one, and SetProperty loads from the given row or the first one.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// System parameters per company, keyed by EMPRES_ and CODIGO_.
/// </summary>
public class PARAMETROS : Tabla
{
	public short EMPRES_ { get; set; }

	public string CODIGO_ { get; set; }

	public string DESCRI_ { get; set; }

	public string TIPO_ { get; set; }

	public string CONFIG_ { get; set; }

	public string TEXTO1_ { get; set; }

	public string TEXTO2_ { get; set; }

	public string MEMO1_ { get; set; }

	public string MEMO2_ { get; set; }

	public decimal NUMER1_ { get; set; }

	public decimal NUMER2_ { get; set; }

	public DateTime FECHA1_ { get; set; }

	public DateTime FECHA2_ { get; set; }

	public bool BOOLE1_ { get; set; }

	public bool BOOLE2_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["EMPRES_"] = EMPRES_;
		// The ?? covers a string property set to null after construction, so the row always
		// receives a string. This matters most for CODIGO_, a non-null key column.
		row["CODIGO_"] = CODIGO_ ?? string.Empty;
		row["DESCRI_"] = DESCRI_ ?? string.Empty;
		row["TIPO_"] = TIPO_ ?? string.Empty;
		row["CONFIG_"] = CONFIG_ ?? string.Empty;
		row["TEXTO1_"] = TEXTO1_ ?? string.Empty;
		row["TEXTO2_"] = TEXTO2_ ?? string.Empty;
		row["MEMO1_"] = MEMO1_ ?? string.Empty;
		row["MEMO2_"] = MEMO2_ ?? string.Empty;
		row["NUMER1_"] = NUMER1_;
		row["NUMER2_"] = NUMER2_;
		row["FECHA1_"] = FECHA1_;
		row["FECHA2_"] = FECHA2_;
		// BOOLE1_ and BOOLE2_ always write true or false; their columns allow null but never get
		// it from here.
		row["BOOLE1_"] = BOOLE1_;
		row["BOOLE2_"] = BOOLE2_;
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
				// With an empty table this throws, and every parameter keeps its previous value.
				r = base.Rows[0];
			}
			EMPRES_ = FuncionesComunes.NNInt16(r["EMPRES_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			TIPO_ = FuncionesComunes.NNString(r["TIPO_"]);
			CONFIG_ = FuncionesComunes.NNString(r["CONFIG_"]);
			TEXTO1_ = FuncionesComunes.NNString(r["TEXTO1_"]);
			TEXTO2_ = FuncionesComunes.NNString(r["TEXTO2_"]);
			MEMO1_ = FuncionesComunes.NNString(r["MEMO1_"]);
			MEMO2_ = FuncionesComunes.NNString(r["MEMO2_"]);
			NUMER1_ = FuncionesComunes.NNDecimal(r["NUMER1_"]);
			NUMER2_ = FuncionesComunes.NNDecimal(r["NUMER2_"]);
			FECHA1_ = FuncionesComunes.NNDateTime(r["FECHA1_"]);
			FECHA2_ = FuncionesComunes.NNDateTime(r["FECHA2_"]);
			BOOLE1_ = FuncionesComunes.NNBoolean(r["BOOLE1_"]);
			// If any earlier read throws, the assignments already made stay and the later ones are
			// skipped, so a record can be loaded only in part.
			BOOLE2_ = FuncionesComunes.NNBoolean(r["BOOLE2_"]);
		}
		catch (Exception)
		{
		}
	}

	public PARAMETROS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PARAMETROS";
		DataColumn dataColumn = base.Columns.Add("EMPRES_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODIGO_", typeof(string));
		CODIGO_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("DESCRI_", typeof(string));
		DESCRI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("TIPO_", typeof(string));
		TIPO_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("CONFIG_", typeof(string));
		CONFIG_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("TEXTO1_", typeof(string));
		TEXTO1_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("TEXTO2_", typeof(string));
		TEXTO2_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("MEMO1_", typeof(string));
		MEMO1_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("MEMO2_", typeof(string));
		MEMO2_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("NUMER1_", typeof(decimal));
		DataColumn dataColumn11 = base.Columns.Add("NUMER2_", typeof(decimal));
		DataColumn dataColumn12 = base.Columns.Add("FECHA1_", typeof(DateTime));
		DataColumn dataColumn13 = base.Columns.Add("FECHA2_", typeof(DateTime));
		DataColumn dataColumn14 = base.Columns.Add("BOOLE1_", typeof(bool));
		DataColumn dataColumn15 = base.Columns.Add("BOOLE2_", typeof(bool));
		// The key pairs EMPRES_ with CODIGO_, so the same code may appear once for each EMPRES_
		// value, for example (1, "A") and (2, "A").
		base.PrimaryKey = new DataColumn[2] { base.Columns["EMPRES_"], base.Columns["CODIGO_"] };
	}
}
