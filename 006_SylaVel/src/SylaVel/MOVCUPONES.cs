/*
 * Holds one MOVCUPONES record as typed properties and moves it to and from the single row of the
 * inherited table. The constructor runs Nueva, which adds the columns and the two-column key.
 * SetTable copies the properties into a fresh row, and SetProperty copies a row back. Both methods
 * look up columns by the names fixed in Nueva, so renaming a column there means renaming it in
 * both.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_, ASIENT_.
/// </summary>
public class MOVCUPONES : Tabla
{
	public int NUMINT_ { get; set; }

	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public short ESTADO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public int CAJA_ { get; set; }

	public override void SetTable()
	{
		// The table is cleared first so it keeps exactly one row, and adding a row with the same
		// NUMINT_ and ASIENT_ as before never collides with the primary key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		row["ESTADO_"] = ESTADO_;
		// FECHA_ is the only column left nullable, but the property is a DateTime, so the row
		// always gets a date: DateTime.MinValue if it was never set.
		row["FECHA_"] = FECHA_;
		row["CAJA_"] = CAJA_;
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
				// If the table has no rows, this index throws and the catch leaves every property
				// as it was.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			CAJA_ = FuncionesComunes.NNInt32(r["CAJA_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVCUPONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVCUPONES";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ESTADO_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("CAJA_", typeof(int));
		dataColumn6.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMINT_"], base.Columns["ASIENT_"] };
	}
}
