/*
 * Maps one NEGO_CONTABLES record, whose three columns together form the key, between its
 * properties and a one-row table. Nueva builds the table in the constructor, SetTable writes the
 * properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NEGOCI_, ASIENT_, REGLON_.
/// </summary>
public class NEGO_CONTABLES : Tabla
{
	public int NEGOCI_ { get; set; }

	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public override void SetTable()
	{
		// Because the table is cleared first, the one added row cannot duplicate the composite key
		// of an earlier row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NEGOCI_"] = NEGOCI_;
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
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
			NEGOCI_ = FuncionesComunes.NNInt32(r["NEGOCI_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
		}
		catch (Exception)
		{
		}
	}

	public NEGO_CONTABLES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "NEGO_CONTABLES";
		DataColumn dataColumn = base.Columns.Add("NEGOCI_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn3.AllowDBNull = false;
		// Since all three columns form the key, two rows may share NEGOCI_ and ASIENT_ as long as
		// REGLON_ differs, for example (5, 12, 1) and (5, 12, 2).
		base.PrimaryKey = new DataColumn[3] { base.Columns["NEGOCI_"], base.Columns["ASIENT_"], base.Columns["REGLON_"] };
	}
}
