/*
 * Maps one REGIVA record between four properties and a single-row table keyed by NUMERO_. The
 * constructor defines the columns, SetTable writes the properties into a fresh row, and
 * SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class REGIVA : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short CODIVA_ { get; set; }

	public bool DISIVA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// NOMBRE_ is written without Left because its column has no MaxLength set, so text of any
		// length is accepted.
		row["NOMBRE_"] = NOMBRE_;
		row["CODIVA_"] = CODIVA_;
		row["DISIVA_"] = DISIVA_;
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
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODIVA_ = FuncionesComunes.NNInt16(r["CODIVA_"]);
			DISIVA_ = FuncionesComunes.NNBoolean(r["DISIVA_"]);
		}
		catch (Exception)
		{
		}
	}

	public REGIVA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "REGIVA";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		// NOMBRE_ is seeded with an empty string; unlike the key, its column allows nulls.
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODIVA_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("DISIVA_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
