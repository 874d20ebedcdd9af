/*
 * Holds one MOVCHEQUESPRO record as seven properties and copies it between them and a one-row
 * DataTable. The constructor calls Nueva to define the schema. SetTable drops any rows and adds
 * one built from the properties, and SetProperty reads a row back, the first one when passed null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_, CHEQUE_, ASIENT_, REGLON_.
/// </summary>
public class MOVCHEQUESPRO : Tabla
{
	public int NUMERO_ { get; set; }

	/// <summary>
	/// CHEQUE_ is a short and part of the key, so it ranges only up to 32767.
	/// </summary>
	public short CHEQUE_ { get; set; }

	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public int CAJA_ { get; set; }

	public short ESTADO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["CHEQUE_"] = CHEQUE_;
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		// FECHA_, CAJA_ and ESTADO_ accept DBNull in the schema, but they are always written from
		// value-typed properties: DateTime.MinValue or 0 when never set.
		row["FECHA_"] = FECHA_;
		row["CAJA_"] = CAJA_;
		row["ESTADO_"] = ESTADO_;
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
			// Assignments run in key order first. A failure at FECHA_ therefore leaves all four
			// key properties already changed while FECHA_, CAJA_ and ESTADO_ keep their old
			// values.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			CHEQUE_ = FuncionesComunes.NNInt16(r["CHEQUE_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			CAJA_ = FuncionesComunes.NNInt32(r["CAJA_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVCHEQUESPRO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVCHEQUESPRO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CHEQUE_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("CAJA_", typeof(int));
		DataColumn dataColumn7 = base.Columns.Add("ESTADO_", typeof(short));
		// Four columns form the key. (7, 1, 200, 3) and (7, 2, 200, 3) differ only in CHEQUE_ and
		// may coexist, while repeating all four values breaks the constraint.
		base.PrimaryKey = new DataColumn[4] { base.Columns["NUMERO_"], base.Columns["CHEQUE_"], base.Columns["ASIENT_"], base.Columns["REGLON_"] };
	}
}
