/*
 * Maps one NROSDESPACHOS record between its properties and a one-row table; the key combines
 * NUMINT_ with two strings, CODART_ and NRODES_. Nueva builds the columns in the constructor,
 * SetTable writes a fresh row, and SetProperty reads one back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_, CODART_, NRODES_.
/// </summary>
public class NROSDESPACHOS : Tabla
{
	public int NUMINT_ { get; set; }

	public string CODART_ { get; set; }

	public string NRODES_ { get; set; }

	public short DEPOSI_ { get; set; }

	public int CANTID_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		// CODART_ and NRODES_ are key columns that refuse null. Nueva starts both as string.Empty,
		// so an untouched object can still add its row.
		row["CODART_"] = CODART_;
		row["NRODES_"] = NRODES_;
		row["DEPOSI_"] = DEPOSI_;
		// CANTID_ is an int column here, so only whole quantities are stored.
		row["CANTID_"] = CANTID_;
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
				// If the table is empty this throws, and the catch keeps the previous values.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			CANTID_ = FuncionesComunes.NNInt32(r["CANTID_"]);
		}
		catch (Exception)
		{
		}
	}

	public NROSDESPACHOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "NROSDESPACHOS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODART_", typeof(string));
		CODART_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NRODES_", typeof(string));
		NRODES_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("DEPOSI_", typeof(short));
		DataColumn dataColumn5 = base.Columns.Add("CANTID_", typeof(int));
		base.PrimaryKey = new DataColumn[3] { base.Columns["NUMINT_"], base.Columns["CODART_"], base.Columns["NRODES_"] };
	}
}
