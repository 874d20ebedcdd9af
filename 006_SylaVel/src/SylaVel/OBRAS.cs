/*
 * Maps one OBRAS record, keyed by NUMINT_, between its properties and a one-row table that Nueva
 * builds in the constructor. SetTable writes the properties into a fresh row. SetProperty reads
 * them back from the given row or, when given null, the first row.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class OBRAS : Tabla
{
	public int NUMINT_ { get; set; }

	public int CUENTA_ { get; set; }

	public string DESCRI_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public short LISPRE_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["CUENTA_"] = CUENTA_;
		row["DESCRI_"] = DESCRI_;
		// FECVEN_ always gets a date, DateTime.MinValue when never set, even though its column
		// allows null.
		row["FECVEN_"] = FECVEN_;
		row["LISPRE_"] = LISPRE_;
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
				// If the table is empty this throws, and the catch leaves all five properties
				// unchanged.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			CUENTA_ = FuncionesComunes.NNInt32(r["CUENTA_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			LISPRE_ = FuncionesComunes.NNInt16(r["LISPRE_"]);
		}
		catch (Exception)
		{
		}
	}

	public OBRAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "OBRAS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CUENTA_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("DESCRI_", typeof(string));
		DESCRI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("LISPRE_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
