/*
 * Mirrors one DETASIENTOSMODELOS line into and out of a one-row table; it has the same first seven
 * columns as DETASIENTOS, without TASA_, ACUENTA_, CODASI_ or TERCERO_. Nueva sets up the columns
 * and the NUMERO_ plus REGLON_ key. SetTable replaces the table's contents with a row built from
 * the properties, and SetProperty loads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_, REGLON_.
/// </summary>
public class DETASIENTOSMODELOS : Tabla
{
	public int NUMERO_ { get; set; }

	public short REGLON_ { get; set; }

	public string CUENTA_ { get; set; }

	public string TIPO_ { get; set; }

	public decimal MONTO_ { get; set; }

	public short CENCOS_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		// Clearing before the add keeps the table to one row, so the key constraint is never hit
		// by a stale line.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["REGLON_"] = REGLON_;
		// The widths 12 and 1 match the MaxLength values set in Nueva and must change with them.
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		row["TIPO_"] = FuncionesComunes.Left(TIPO_, 1);
		row["MONTO_"] = MONTO_;
		row["CENCOS_"] = CENCOS_;
		row["OBSERV_"] = OBSERV_;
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
			// An exception ends the copy at the failing column, keeping the new values read up to
			// that point.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			TIPO_ = FuncionesComunes.NNString(r["TIPO_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			CENCOS_ = FuncionesComunes.NNInt16(r["CENCOS_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETASIENTOSMODELOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETASIENTOSMODELOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CUENTA_", typeof(string));
		dataColumn3.MaxLength = 12;
		CUENTA_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("TIPO_", typeof(string));
		dataColumn4.MaxLength = 1;
		TIPO_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("MONTO_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("CENCOS_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMERO_"], base.Columns["REGLON_"] };
	}
}
