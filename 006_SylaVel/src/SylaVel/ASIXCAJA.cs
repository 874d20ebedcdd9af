/*
 * Maps one ASIENT_ and NROMOV_ pair to and from a single-row ASIXCAJA table whose primary key is
 * both columns together.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ASIENT_, NROMOV_.
/// </summary>
public class ASIXCAJA : Tabla
{
	public int ASIENT_ { get; set; }

	public int NROMOV_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table to exactly one row, built from the current properties.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ASIENT_"] = ASIENT_;
		row["NROMOV_"] = NROMOV_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				// Without a row, the first stored row is read; on an empty table this throws, and
				// the catch leaves both values unchanged.
				r = base.Rows[0];
			}
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			NROMOV_ = FuncionesComunes.NNInt32(r["NROMOV_"]);
		}
		catch (Exception)
		{
		}
	}

	public ASIXCAJA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ASIXCAJA";
		DataColumn dataColumn = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NROMOV_", typeof(int));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["ASIENT_"], base.Columns["NROMOV_"] };
	}
}
