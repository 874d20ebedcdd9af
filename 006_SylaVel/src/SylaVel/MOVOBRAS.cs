/*
 * Maps one MOVOBRAS record, three integers keyed by NUMINT_, between its properties and a one-row
 * table that Nueva builds in the constructor. SetTable writes the properties into a fresh row, and
 * SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class MOVOBRAS : Tabla
{
	public int NUMINT_ { get; set; }

	public int NUMMOV_ { get; set; }

	public int NUMOBR_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means a repeated NUMINT_ never trips the key when the row is added.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["NUMMOV_"] = NUMMOV_;
		row["NUMOBR_"] = NUMOBR_;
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
				// An empty table makes this index throw, and the catch keeps the old values.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			NUMMOV_ = FuncionesComunes.NNInt32(r["NUMMOV_"]);
			NUMOBR_ = FuncionesComunes.NNInt32(r["NUMOBR_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVOBRAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVOBRAS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMMOV_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NUMOBR_", typeof(int));
		dataColumn3.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
