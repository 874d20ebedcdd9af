/*
 * Maps one PAISES row (NUMERO_, NOMBRE_, CODAFI_) to typed properties and back. The constructor
 * builds the columns and the NUMERO_ key, SetTable replaces every row with one built from the
 * properties, and SetProperty copies a row into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class PAISES : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short CODAFI_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means the table holds exactly the one row after this call.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = NOMBRE_;
		row["CODAFI_"] = CODAFI_;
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
			CODAFI_ = FuncionesComunes.NNInt16(r["CODAFI_"]);
		}
		catch (Exception)
		{
		}
	}

	public PAISES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PAISES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		base.Columns.Add("NOMBRE_", typeof(string));
		// Starts the name as empty rather than null, so a new instance has a non-null NOMBRE_.
		NOMBRE_ = string.Empty;
		base.Columns.Add("CODAFI_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
