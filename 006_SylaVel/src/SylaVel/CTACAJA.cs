/*
 * Holds one CTACAJA row keyed by CAJA_ together with the string CTACAJ_: Nueva builds the columns
 * in the constructor, SetTable moves the properties into a single row, and SetProperty moves a row
 * back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CAJA_, CTACAJ_.
/// </summary>
public class CTACAJA : Tabla
{
	public short CAJA_ { get; set; }

	public string CTACAJ_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["CAJA_"] = CAJA_;
		// The 12 matches the MaxLength that Nueva sets on this key column.
		row["CTACAJ_"] = FuncionesComunes.Left(CTACAJ_, 12);
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				// A null argument means the first row the table holds.
				r = base.Rows[0];
			}
			CAJA_ = FuncionesComunes.NNInt16(r["CAJA_"]);
			CTACAJ_ = FuncionesComunes.NNString(r["CTACAJ_"]);
		}
		catch (Exception)
		{
		}
	}

	public CTACAJA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CTACAJA";
		DataColumn dataColumn = base.Columns.Add("CAJA_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CTACAJ_", typeof(string));
		dataColumn2.MaxLength = 12;
		CTACAJ_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["CAJA_"], base.Columns["CTACAJ_"] };
	}
}
