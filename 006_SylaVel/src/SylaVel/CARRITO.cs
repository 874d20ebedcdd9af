/*
 * Keeps one CARRITO line as typed properties and moves it to and from a one-row table that Nueva
 * builds. SetTable replaces whatever row is there with the properties, trimming the two
 * length-limited strings. SetProperty reads a given row, or the first row, back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CLIENTE_, IDSESSION_, CODART_.
/// </summary>
public class CARRITO : Tabla
{
	public int CLIENTE_ { get; set; }

	public string IDSESSION_ { get; set; }

	public string CODART_ { get; set; }

	public decimal CANTID_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["CLIENTE_"] = CLIENTE_;
		// Left is called with 40, the same limit Nueva sets as MaxLength, because a longer string
		// stored directly would be rejected by the column. CODART_ below follows the same rule
		// with 20.
		row["IDSESSION_"] = FuncionesComunes.Left(IDSESSION_, 40);
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["CANTID_"] = CANTID_;
		row["FECHA_"] = FECHA_;
		row["HORA_"] = HORA_;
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
				// An empty table makes this index throw, and the catch then leaves all six
				// properties untouched.
				r = base.Rows[0];
			}
			CLIENTE_ = FuncionesComunes.NNInt32(r["CLIENTE_"]);
			IDSESSION_ = FuncionesComunes.NNString(r["IDSESSION_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			// HORA_ is a separate TimeSpan column, so the time of day is kept apart from the date
			// in FECHA_.
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
		}
		catch (Exception)
		{
		}
	}

	public CARRITO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CARRITO";
		DataColumn dataColumn = base.Columns.Add("CLIENTE_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("IDSESSION_", typeof(string));
		// With MaxLength set, the column refuses longer strings, which is why SetTable trims
		// IDSESSION_ before storing it.
		dataColumn2.MaxLength = 40;
		IDSESSION_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CODART_", typeof(string));
		dataColumn3.MaxLength = 20;
		CODART_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("HORA_", typeof(TimeSpan));
		// All three key columns are non-null. Two rows clash only when CLIENTE_, IDSESSION_ and
		// CODART_ all match, so one client may hold the same article under different sessions.
		base.PrimaryKey = new DataColumn[3] { base.Columns["CLIENTE_"], base.Columns["IDSESSION_"], base.Columns["CODART_"] };
	}
}
