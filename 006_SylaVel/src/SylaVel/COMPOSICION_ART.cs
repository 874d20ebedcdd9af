/*
 * Mirrors one COMPOSICION_ART record between four typed properties and a one-row table keyed by
 * two strings. Nueva builds the columns, and SetTable and SetProperty copy the values in each
 * direction.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CODART_, CODINS_.
/// </summary>
public class COMPOSICION_ART : Tabla
{
	public string CODART_ { get; set; }

	public string CODINS_ { get; set; }

	public short NUMPRO_ { get; set; }

	public decimal CANTID_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// Neither key string is trimmed. Nueva starts both as empty strings, so the non-null key
		// columns get a value even before any assignment.
		row["CODART_"] = CODART_;
		row["CODINS_"] = CODINS_;
		row["NUMPRO_"] = NUMPRO_;
		row["CANTID_"] = CANTID_;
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
			// The two key strings are read first, so a failure later in the row still leaves the
			// key updated.
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			CODINS_ = FuncionesComunes.NNString(r["CODINS_"]);
			NUMPRO_ = FuncionesComunes.NNInt16(r["NUMPRO_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
		}
		catch (Exception)
		{
		}
	}

	public COMPOSICION_ART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "COMPOSICION_ART";
		DataColumn dataColumn = base.Columns.Add("CODART_", typeof(string));
		CODART_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODINS_", typeof(string));
		CODINS_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NUMPRO_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("CANTID_", typeof(decimal));
		// Composite key: one CODART_ may list many CODINS_ values, and only a repeated pair is
		// rejected.
		base.PrimaryKey = new DataColumn[2] { base.Columns["CODART_"], base.Columns["CODINS_"] };
	}
}
