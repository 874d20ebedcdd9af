/*
 * Holds one DETCONXNOCONXART record as typed properties and moves it to and from a one-row
 * DataTable whose schema Nueva builds at construction. SetTable copies the properties into a fresh
 * single row, and SetProperty copies a row back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ASIENT_, REGLON_, NUMINT_.
/// </summary>
public class DETCONXNOCONXART : Tabla
{
	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public int NUMINT_ { get; set; }

	public short ORICON_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at one row, so adding it never collides with an earlier
		// row on the three-column key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		row["NUMINT_"] = NUMINT_;
		row["ORICON_"] = ORICON_;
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
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			ORICON_ = FuncionesComunes.NNInt16(r["ORICON_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETCONXNOCONXART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETCONXNOCONXART";
		DataColumn dataColumn = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ORICON_", typeof(short));
		// ORICON_ stays outside the key and still accepts nulls in the table.
		base.PrimaryKey = new DataColumn[3] { base.Columns["ASIENT_"], base.Columns["REGLON_"], base.Columns["NUMINT_"] };
	}
}
