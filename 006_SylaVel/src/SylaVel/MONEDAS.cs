/*
 * Holds one MONEDAS record, keyed by a short NUMERO_, and copies it between properties and a
 * one-row DataTable. Nueva, run by the constructor, defines the six columns and seeds the five
 * string properties with empty strings. SetTable clears the table and adds a row built from the
 * properties. SetProperty reads a given row, or the first row when passed null, back through
 * FuncionesComunes converters.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Maestro de monedas. Keyed by NUMERO_.
/// </summary>
public class MONEDAS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CODIGO_ { get; set; }

	public string CODIVA_ { get; set; }

	public string MONEDA_ { get; set; }

	public string SIMBOL_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// NUMERO_ is short both in the property and in the column, so the key range is -32768 to
		// 32767.
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = NOMBRE_;
		row["CODIGO_"] = CODIGO_;
		row["CODIVA_"] = CODIVA_;
		row["MONEDA_"] = MONEDA_;
		row["SIMBOL_"] = SIMBOL_;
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
			// NNInt16 matches the short column type. If a row from another table lacks any of
			// these column names, the indexer throws ArgumentException, which the catch absorbs
			// after the earlier properties were already assigned.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			CODIVA_ = FuncionesComunes.NNString(r["CODIVA_"]);
			MONEDA_ = FuncionesComunes.NNString(r["MONEDA_"]);
			SIMBOL_ = FuncionesComunes.NNString(r["SIMBOL_"]);
		}
		catch (Exception)
		{
		}
	}

	public MONEDAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MONEDAS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODIGO_", typeof(string));
		CODIGO_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CODIVA_", typeof(string));
		CODIVA_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("MONEDA_", typeof(string));
		MONEDA_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("SIMBOL_", typeof(string));
		SIMBOL_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
