/*
 * Stores one DETAPLICACIONES line, an ORIGEN_ and DESTIN_ pair with an amount and the NRODES_
 * text, in a single-row table built by Nueva. SetTable writes the properties as the table's only
 * row, and SetProperty copies a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ORIGEN_, DESTIN_.
/// </summary>
public class DETAPLICACIONES : Tabla
{
	public int ORIGEN_ { get; set; }

	public int DESTIN_ { get; set; }

	public decimal MONTO_ { get; set; }

	public string NRODES_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ORIGEN_"] = ORIGEN_;
		row["DESTIN_"] = DESTIN_;
		row["MONTO_"] = MONTO_;
		// NRODES_ is cut with Left to 1024, the MaxLength that Nueva gives this column.
		row["NRODES_"] = FuncionesComunes.Left(NRODES_, 1024);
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
			ORIGEN_ = FuncionesComunes.NNInt32(r["ORIGEN_"]);
			DESTIN_ = FuncionesComunes.NNInt32(r["DESTIN_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETAPLICACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETAPLICACIONES";
		DataColumn dataColumn = base.Columns.Add("ORIGEN_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESTIN_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("MONTO_", typeof(decimal));
		// MONTO_ is declared non-null here, and the decimal property always supplies a value for
		// it.
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("NRODES_", typeof(string));
		dataColumn4.MaxLength = 1024;
		NRODES_ = string.Empty;
		// The key is the ORIGEN_ and DESTIN_ pair, so one origin may appear with many destinations
		// but each pair only once.
		base.PrimaryKey = new DataColumn[2] { base.Columns["ORIGEN_"], base.Columns["DESTIN_"] };
	}
}
