/*
 * Holds one DETBULTOS line, a CANTID_ quantity for a NUMBUL_ and NUMDET_ pair, as properties kept
 * in step with a one-row table. Nueva builds the columns and the two-column key, SetTable writes
 * the row and SetProperty reads it back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMBUL_, NUMDET_.
/// </summary>
public class DETBULTOS : Tabla
{
	public int NUMBUL_ { get; set; }

	public int NUMDET_ { get; set; }

	public decimal CANTID_ { get; set; }

	public override void SetTable()
	{
		// Rows are cleared first, so the new row is always the only one.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMBUL_"] = NUMBUL_;
		row["NUMDET_"] = NUMDET_;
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
				r = base.Rows[0];
			}
			NUMBUL_ = FuncionesComunes.NNInt32(r["NUMBUL_"]);
			NUMDET_ = FuncionesComunes.NNInt32(r["NUMDET_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETBULTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETBULTOS";
		DataColumn dataColumn = base.Columns.Add("NUMBUL_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMDET_", typeof(int));
		dataColumn2.AllowDBNull = false;
		// CANTID_ allows null in the table, but SetTable always writes the decimal property, which
		// is zero if it was never set.
		DataColumn dataColumn3 = base.Columns.Add("CANTID_", typeof(decimal));
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMBUL_"], base.Columns["NUMDET_"] };
	}
}
