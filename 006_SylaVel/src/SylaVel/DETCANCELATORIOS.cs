/*
 * Keeps one DETCANCELATORIOS link of three integers, NUMINT_, ORIGEN_ and DESTIN_, which together
 * form the key, in step with a one-row table. SetTable writes the properties as the sole row, and
 * SetProperty reads a row back, or the first row when given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_, ORIGEN_, DESTIN_.
/// </summary>
public class DETCANCELATORIOS : Tabla
{
	public int NUMINT_ { get; set; }

	public int ORIGEN_ { get; set; }

	public int DESTIN_ { get; set; }

	public override void SetTable()
	{
		// Clearing first leaves a single row, so the three-part key cannot collide with an earlier
		// one.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["ORIGEN_"] = ORIGEN_;
		row["DESTIN_"] = DESTIN_;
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
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			ORIGEN_ = FuncionesComunes.NNInt32(r["ORIGEN_"]);
			DESTIN_ = FuncionesComunes.NNInt32(r["DESTIN_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETCANCELATORIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETCANCELATORIOS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ORIGEN_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("DESTIN_", typeof(int));
		dataColumn3.AllowDBNull = false;
		// Since every column is in the key, two rows are distinct only if at least one of the
		// three numbers differs.
		base.PrimaryKey = new DataColumn[3] { base.Columns["NUMINT_"], base.Columns["ORIGEN_"], base.Columns["DESTIN_"] };
	}
}
