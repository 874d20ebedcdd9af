/*
 * Holds one DETIMPUESTOS record as typed properties and moves it between them and a one-row
 * DataTable built by Nueva. SetTable replaces the table contents with the property values, and
 * SetProperty reads a given row back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ASIENTO_, NUMIMP_.
/// </summary>
public class DETIMPUESTOS : Tabla
{
	public int ASIENTO_ { get; set; }

	public int NUMIMP_ { get; set; }

	public decimal BASEIM_ { get; set; }

	public decimal ALICUO_ { get; set; }

	public decimal MONTO_ { get; set; }

	public int LIQPRO_ { get; set; }

	public override void SetTable()
	{
		// Rows are cleared before the add, so each call leaves exactly one row and the key on
		// ASIENTO_ and NUMIMP_ cannot see a duplicate.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ASIENTO_"] = ASIENTO_;
		row["NUMIMP_"] = NUMIMP_;
		row["BASEIM_"] = BASEIM_;
		row["ALICUO_"] = ALICUO_;
		row["MONTO_"] = MONTO_;
		row["LIQPRO_"] = LIQPRO_;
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
			ASIENTO_ = FuncionesComunes.NNInt32(r["ASIENTO_"]);
			NUMIMP_ = FuncionesComunes.NNInt32(r["NUMIMP_"]);
			BASEIM_ = FuncionesComunes.NNDecimal(r["BASEIM_"]);
			ALICUO_ = FuncionesComunes.NNDecimal(r["ALICUO_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			LIQPRO_ = FuncionesComunes.NNInt32(r["LIQPRO_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETIMPUESTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETIMPUESTOS";
		DataColumn dataColumn = base.Columns.Add("ASIENTO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMIMP_", typeof(int));
		dataColumn2.AllowDBNull = false;
		// The decimal columns and LIQPRO_ keep AllowDBNull at its default and are outside the key.
		DataColumn dataColumn3 = base.Columns.Add("BASEIM_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("ALICUO_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("MONTO_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("LIQPRO_", typeof(int));
		base.PrimaryKey = new DataColumn[2] { base.Columns["ASIENTO_"], base.Columns["NUMIMP_"] };
	}
}
