/*
 * Holds one DET_LIQUIDACIONES_X_MONTO record as properties and copies it to and from a single-row
 * DataTable that Nueva defines. SetTable writes the only row, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by DETREM_, ASIENT_, REGLON_, COMLIQ_.
/// </summary>
public class DET_LIQUIDACIONES_X_MONTO : Tabla
{
	public int DETREM_ { get; set; }

	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public decimal MONTO_ { get; set; }

	public int COMLIQ_ { get; set; }

	public override void SetTable()
	{
		// The clear keeps the table at one row, so the four-column key checked by Rows.Add only
		// ever sees this row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["DETREM_"] = DETREM_;
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		row["MONTO_"] = MONTO_;
		row["COMLIQ_"] = COMLIQ_;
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
			DETREM_ = FuncionesComunes.NNInt32(r["DETREM_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			// A failing read stops the copy at that column. If MONTO_ cannot be read, DETREM_,
			// ASIENT_ and REGLON_ are already updated while MONTO_ and COMLIQ_ keep their old
			// values.
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			COMLIQ_ = FuncionesComunes.NNInt32(r["COMLIQ_"]);
		}
		catch (Exception)
		{
		}
	}

	public DET_LIQUIDACIONES_X_MONTO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DET_LIQUIDACIONES_X_MONTO";
		DataColumn dataColumn = base.Columns.Add("DETREM_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("MONTO_", typeof(decimal));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("COMLIQ_", typeof(int));
		dataColumn5.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[4] { base.Columns["DETREM_"], base.Columns["ASIENT_"], base.Columns["REGLON_"], base.Columns["COMLIQ_"] };
	}
}
