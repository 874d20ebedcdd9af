/*
 * Keeps one ESTADOSNOCON row, a short NUMERO_ key with a NOMBRE_ of up to 40 characters, moving
 * values from properties to row in SetTable and back in SetProperty.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class ESTADOSNOCON : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				// Passing null reads the first row the table holds.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
		}
		catch (Exception)
		{
		}
	}

	public ESTADOSNOCON(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ESTADOSNOCON";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		// Unlike NUMERO_, this column is not set to refuse DBNull, so a row may carry a null name.
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
