/*
 * Holds one MODELO record as four properties and copies it to and from a one-row DataTable whose
 * schema Nueva builds at construction. SetTable replaces the table's row, and SetProperty reads
 * one back by column name.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class MODELO : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CODMOD_ { get; set; }

	public int MARCA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// NOMBRE_ and CODMOD_ carry no MaxLength in Nueva and are written as they stand, with no
		// Left call or null guard, so no length limit applies at this layer.
		row["NOMBRE_"] = NOMBRE_;
		row["CODMOD_"] = CODMOD_;
		row["MARCA_"] = MARCA_;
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
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODMOD_ = FuncionesComunes.NNString(r["CODMOD_"]);
			MARCA_ = FuncionesComunes.NNInt32(r["MARCA_"]);
		}
		catch (Exception)
		{
		}
	}

	public MODELO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MODELO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODMOD_", typeof(string));
		CODMOD_ = string.Empty;
		// MARCA_ is a plain int column that allows DBNull, but SetTable always gives it a number
		// from the property, 0 when never set.
		DataColumn dataColumn4 = base.Columns.Add("MARCA_", typeof(int));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
