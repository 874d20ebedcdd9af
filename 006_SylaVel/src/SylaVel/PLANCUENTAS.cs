/*
 * Maps one chart-of-accounts record between fifteen typed properties and a single-row table keyed
 * by the text column CUENTA_. The constructor defines the columns and key, SetTable replaces the
 * table's contents with one row built from the properties, and SetProperty reads a row back into
 * them. Only the two text columns carry length limits and a non-null rule; the flags, short codes
 * and decimal amounts have neither.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Chart of accounts, keyed by a text account code. Currency, account type and business unit Keyed by CUENTA_.
/// </summary>
public class PLANCUENTAS : Tabla
{
	public string CUENTA_ { get; set; }

	public string DESCRI_ { get; set; }

	public bool HABILI_ { get; set; }

	public bool CUECAJ_ { get; set; }

	public bool GENCTA_ { get; set; }

	public bool PRORRA_ { get; set; }

	public short UNINEG_ { get; set; }

	public bool RESUMI_ { get; set; }

	public bool CUEDES_ { get; set; }

	public short TIPCUE_ { get; set; }

	public decimal COSVAR_ { get; set; }

	public decimal COSFIJ_ { get; set; }

	public bool PRESUP_ { get; set; }

	public short MONEDA_ { get; set; }

	public bool PERCEP_ { get; set; }

	public override void SetTable()
	{
		// Rows are cleared before adding, so repeated calls never stack rows that would clash on
		// the CUENTA_ key.
		base.Rows.Clear();
		DataRow row = NewRow();
		// Both text values go through Left with 12 and 40, the same limits given as MaxLength in
		// Nueva, because the columns refuse strings longer than that.
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 40);
		row["HABILI_"] = HABILI_;
		row["CUECAJ_"] = CUECAJ_;
		row["GENCTA_"] = GENCTA_;
		row["PRORRA_"] = PRORRA_;
		row["UNINEG_"] = UNINEG_;
		row["RESUMI_"] = RESUMI_;
		row["CUEDES_"] = CUEDES_;
		row["TIPCUE_"] = TIPCUE_;
		row["COSVAR_"] = COSVAR_;
		row["COSFIJ_"] = COSFIJ_;
		row["PRESUP_"] = PRESUP_;
		row["MONEDA_"] = MONEDA_;
		row["PERCEP_"] = PERCEP_;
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
				r = base.Rows[0];
			}
			// Fields are read in column order; if one conversion throws, the properties before it
			// already hold the new row's values and those after it keep the old ones.
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			HABILI_ = FuncionesComunes.NNBoolean(r["HABILI_"]);
			CUECAJ_ = FuncionesComunes.NNBoolean(r["CUECAJ_"]);
			GENCTA_ = FuncionesComunes.NNBoolean(r["GENCTA_"]);
			PRORRA_ = FuncionesComunes.NNBoolean(r["PRORRA_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			RESUMI_ = FuncionesComunes.NNBoolean(r["RESUMI_"]);
			CUEDES_ = FuncionesComunes.NNBoolean(r["CUEDES_"]);
			TIPCUE_ = FuncionesComunes.NNInt16(r["TIPCUE_"]);
			COSVAR_ = FuncionesComunes.NNDecimal(r["COSVAR_"]);
			COSFIJ_ = FuncionesComunes.NNDecimal(r["COSFIJ_"]);
			PRESUP_ = FuncionesComunes.NNBoolean(r["PRESUP_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			PERCEP_ = FuncionesComunes.NNBoolean(r["PERCEP_"]);
		}
		catch (Exception)
		{
		}
	}

	public PLANCUENTAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	/// <summary>
	/// Besides defining the columns, this seeds CUENTA_ and DESCRI_ with empty strings rather than
	/// leaving them null; the other properties start at 0 or false.
	/// </summary>
	private void Nueva()
	{
		base.TableName = "PLANCUENTAS";
		DataColumn dataColumn = base.Columns.Add("CUENTA_", typeof(string));
		dataColumn.MaxLength = 12;
		CUENTA_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn2.MaxLength = 40;
		DESCRI_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("HABILI_", typeof(bool));
		DataColumn dataColumn4 = base.Columns.Add("CUECAJ_", typeof(bool));
		DataColumn dataColumn5 = base.Columns.Add("GENCTA_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("PRORRA_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("UNINEG_", typeof(short));
		DataColumn dataColumn8 = base.Columns.Add("RESUMI_", typeof(bool));
		DataColumn dataColumn9 = base.Columns.Add("CUEDES_", typeof(bool));
		DataColumn dataColumn10 = base.Columns.Add("TIPCUE_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("COSVAR_", typeof(decimal));
		DataColumn dataColumn12 = base.Columns.Add("COSFIJ_", typeof(decimal));
		DataColumn dataColumn13 = base.Columns.Add("PRESUP_", typeof(bool));
		DataColumn dataColumn14 = base.Columns.Add("MONEDA_", typeof(short));
		DataColumn dataColumn15 = base.Columns.Add("PERCEP_", typeof(bool));
		// Setting PrimaryKey also makes CUENTA_ unique, so only one row per account code can live
		// in this table.
		base.PrimaryKey = new DataColumn[1] { base.Columns["CUENTA_"] };
	}
}
