/*
 * Holds one CHOXTRA row whose key is the pair NUMTRA_ plus NUMCHO_: Nueva sets the schema,
 * SetTable turns the properties into the only row, and SetProperty loads them back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Choferes por empresas de transporte. Keyed by NUMTRA_ and NUMCHO_.
/// </summary>
public class CHOXTRA : Tabla
{
	public int NUMTRA_ { get; set; }

	public short NUMCHO_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at exactly one row, so a pair built earlier never
		// lingers.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMTRA_"] = NUMTRA_;
		row["NUMCHO_"] = NUMCHO_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			// Any failure here, such as no rows when r is null, is swallowed by the empty catch,
			// and properties not yet read keep their old values.
			if (r == null)
			{
				r = base.Rows[0];
			}
			NUMTRA_ = FuncionesComunes.NNInt32(r["NUMTRA_"]);
			NUMCHO_ = FuncionesComunes.NNInt16(r["NUMCHO_"]);
		}
		catch (Exception)
		{
		}
	}

	public CHOXTRA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CHOXTRA";
		DataColumn dataColumn = base.Columns.Add("NUMTRA_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMCHO_", typeof(short));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMTRA_"], base.Columns["NUMCHO_"] };
	}
}
