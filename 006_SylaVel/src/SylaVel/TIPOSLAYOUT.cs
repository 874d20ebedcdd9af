/*
 * Holds one layout type with its name, table and query text. The constructor's Nueva defines four
 * columns keyed by NUMERO_. SetTable writes the properties as the table's only row, and
 * SetProperty copies a row, or the first row when given null, back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Layout type table keyed by NUMERO_; its lines are in DETTIPOSLAYOUT. SENSQL_ holds the layout's query
/// (Sistema reads and writes it).
/// </summary>
public class TIPOSLAYOUT : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string TABLA_ { get; set; }

	public string SENSQL_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// The ?? fallbacks store an empty string when a property was set to null, so the three
		// string columns never receive null from here.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["TABLA_"] = TABLA_ ?? string.Empty;
		row["SENSQL_"] = SENSQL_ ?? string.Empty;
		base.Rows.Add(row);
	}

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
			TABLA_ = FuncionesComunes.NNString(r["TABLA_"]);
			// An exception here is swallowed, leaving SENSQL_ with its previous query text.
			SENSQL_ = FuncionesComunes.NNString(r["SENSQL_"]);
		}
		catch (Exception)
		{
		}
	}

	public TIPOSLAYOUT(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TIPOSLAYOUT";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("TABLA_", typeof(string));
		TABLA_ = string.Empty;
		base.Columns.Add("SENSQL_", typeof(string));
		SENSQL_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
