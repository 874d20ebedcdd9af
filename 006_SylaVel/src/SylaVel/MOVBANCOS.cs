/*
 * Holds one MOVBANCOS line as properties and moves it to and from a one-row DataTable whose schema
 * Nueva builds at construction. SetTable clears the table and adds a single row from the
 * properties, so anything loaded earlier is discarded. SetProperty walks a row's columns in order,
 * converting each through a FuncionesComunes NN helper. The three-part key identifies a line by
 * NUMERO_, ASIENT_ and REGLON_ together, not by any one of them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_, ASIENT_, REGLON_.
/// </summary>
public class MOVBANCOS : Tabla
{
	public short NUMERO_ { get; set; }

	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public short TIPMOV_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public decimal MONTO_ { get; set; }

	public string NROCOM_ { get; set; }

	public string OBSERV_ { get; set; }

	public decimal ALICUO_ { get; set; }

	public DateTime FECCON_ { get; set; }

	public short MESCON_ { get; set; }

	public short ANICON_ { get; set; }

	public string EXTCON_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// NROCOM_, OBSERV_ and EXTCON_ go into the row as they stand, with nothing truncated or
		// null-guarded. DateTime properties left unset are written as DateTime.MinValue rather
		// than DBNull.
		row["NUMERO_"] = NUMERO_;
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		row["TIPMOV_"] = TIPMOV_;
		row["FECHA_"] = FECHA_;
		row["FECVEN_"] = FECVEN_;
		row["MONTO_"] = MONTO_;
		row["NROCOM_"] = NROCOM_;
		row["OBSERV_"] = OBSERV_;
		row["ALICUO_"] = ALICUO_;
		row["FECCON_"] = FECCON_;
		row["MESCON_"] = MESCON_;
		row["ANICON_"] = ANICON_;
		row["EXTCON_"] = EXTCON_;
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
			// Assignments run top to bottom. If a column is missing or a conversion throws at,
			// say, FECVEN_, then the key fields, TIPMOV_ and FECHA_ already hold the new row's
			// values while FECVEN_ onward keep the old ones.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			TIPMOV_ = FuncionesComunes.NNInt16(r["TIPMOV_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			ALICUO_ = FuncionesComunes.NNDecimal(r["ALICUO_"]);
			FECCON_ = FuncionesComunes.NNDateTime(r["FECCON_"]);
			MESCON_ = FuncionesComunes.NNInt16(r["MESCON_"]);
			ANICON_ = FuncionesComunes.NNInt16(r["ANICON_"]);
			EXTCON_ = FuncionesComunes.NNString(r["EXTCON_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVBANCOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVBANCOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("TIPMOV_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("FECVEN_", typeof(DateTime));
		// MONTO_ refuses DBNull, but as a decimal property it always supplies a value, 0 when
		// never set. No precision or scale is set on the column, so the amount is kept with all
		// its digits.
		DataColumn dataColumn7 = base.Columns.Add("MONTO_", typeof(decimal));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("NROCOM_", typeof(string));
		NROCOM_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("ALICUO_", typeof(decimal));
		DataColumn dataColumn11 = base.Columns.Add("FECCON_", typeof(DateTime));
		DataColumn dataColumn12 = base.Columns.Add("MESCON_", typeof(short));
		DataColumn dataColumn13 = base.Columns.Add("ANICON_", typeof(short));
		DataColumn dataColumn14 = base.Columns.Add("EXTCON_", typeof(string));
		EXTCON_ = string.Empty;
		// Example: rows (1, 10, 1) and (1, 10, 2) have distinct keys, while a second (1, 10, 1)
		// would fail the constraint. Right after SetTable the table holds one row, so no such pair
		// can exist then.
		base.PrimaryKey = new DataColumn[3] { base.Columns["NUMERO_"], base.Columns["ASIENT_"], base.Columns["REGLON_"] };
	}
}
