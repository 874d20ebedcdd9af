/*
 * Maps one NUMCAN_ and NUMASI_ pair between properties and a one-row ASIXCANCELATORIOS table.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMCAN_, NUMASI_.
/// </summary>
public class ASIXCANCELATORIOS : Tabla
{
	public int NUMCAN_ { get; set; }

	public int NUMASI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMCAN_"] = NUMCAN_;
		row["NUMASI_"] = NUMASI_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Errors here are swallowed, so a failure on NUMASI_ leaves NUMCAN_ already updated.
			NUMCAN_ = FuncionesComunes.NNInt32(r["NUMCAN_"]);
			NUMASI_ = FuncionesComunes.NNInt32(r["NUMASI_"]);
		}
		catch (Exception)
		{
		}
	}

	public ASIXCANCELATORIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ASIXCANCELATORIOS";
		DataColumn dataColumn = base.Columns.Add("NUMCAN_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMASI_", typeof(int));
		dataColumn2.AllowDBNull = false;
		// The key spans both columns, so a NUMCAN_ may repeat with different NUMASI_ values, but
		// the same pair cannot appear twice.
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMCAN_"], base.Columns["NUMASI_"] };
	}
}
