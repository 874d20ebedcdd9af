/*
 * Wraps one DTOS_X_NOCON row, two integers NOCONT_ and DESCUE_ that together form the key;
 * SetTable builds the single row from the properties and SetProperty reads a row back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NOCONT_, DESCUE_.
/// </summary>
public class DTOS_X_NOCON : Tabla
{
	public int NOCONT_ { get; set; }

	public int DESCUE_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means the table always ends with exactly this one row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NOCONT_"] = NOCONT_;
		row["DESCUE_"] = DESCUE_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			// Null means the first held row; on an empty table that lookup throws, and the empty
			// catch absorbs it.
			if (r == null)
			{
				r = base.Rows[0];
			}
			NOCONT_ = FuncionesComunes.NNInt32(r["NOCONT_"]);
			DESCUE_ = FuncionesComunes.NNInt32(r["DESCUE_"]);
		}
		catch (Exception)
		{
		}
	}

	public DTOS_X_NOCON(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DTOS_X_NOCON";
		DataColumn dataColumn = base.Columns.Add("NOCONT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESCUE_", typeof(int));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NOCONT_"], base.Columns["DESCUE_"] };
	}
}
