/*
 * Mirrors one CUEBANCOS record between six typed properties and a one-row table keyed by NUMERO_.
 * SetTable trims CUENTA_ to its column limit before writing the sole row. SetProperty reads a row
 * back and keeps old values for any cells it fails to reach.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class CUEBANCOS : Tabla
{
	public short NUMERO_ { get; set; }

	public short BANCO_ { get; set; }

	public string CTABAN_ { get; set; }

	public string CUENTA_ { get; set; }

	public short MONEDA_ { get; set; }

	public bool DESHAB_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["BANCO_"] = BANCO_;
		row["CTABAN_"] = CTABAN_;
		// Left is called with 12, matching the MaxLength Nueva gives CUENTA_. CTABAN_ has no limit
		// and is stored as it is.
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		row["MONEDA_"] = MONEDA_;
		row["DESHAB_"] = DESHAB_;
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
			BANCO_ = FuncionesComunes.NNInt16(r["BANCO_"]);
			CTABAN_ = FuncionesComunes.NNString(r["CTABAN_"]);
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			// MONEDA_ is read as a short, like the required column it comes from.
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			DESHAB_ = FuncionesComunes.NNBoolean(r["DESHAB_"]);
		}
		catch (Exception)
		{
		}
	}

	public CUEBANCOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CUEBANCOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		// BANCO_ accepts DBNull while MONEDA_, two columns on, does not, although SetTable always
		// fills both from value-type properties.
		DataColumn dataColumn2 = base.Columns.Add("BANCO_", typeof(short));
		DataColumn dataColumn3 = base.Columns.Add("CTABAN_", typeof(string));
		CTABAN_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CUENTA_", typeof(string));
		dataColumn4.MaxLength = 12;
		CUENTA_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("MONEDA_", typeof(short));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("DESHAB_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
