/*
 * Represents one REGGAN record as ten typed properties and converts it to and from a one-row table
 * keyed by NUMERO_. The constructor builds the column layout. NOMBRE_ is the only text column and,
 * apart from the key, the only non-null one; the rest are decimals, a flag and a short. SetTable
 * replaces the table content with a row from the properties, and SetProperty reads a row back into
 * them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class REGGAN : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public decimal MINIMO_ { get; set; }

	public decimal ALIINS_ { get; set; }

	public decimal ALINOI_ { get; set; }

	public decimal FIJO_ { get; set; }

	public bool ESCALA_ { get; set; }

	public short TIPCUE_ { get; set; }

	public decimal ALIPER_ { get; set; }

	public decimal MINPER_ { get; set; }

	public override void SetTable()
	{
		// Clearing before adding keeps the table to one row, so the NUMERO_ key check never meets
		// a stale row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// The 100 here mirrors NOMBRE_'s MaxLength; a longer string would be refused by the
		// column.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		row["MINIMO_"] = MINIMO_;
		row["ALIINS_"] = ALIINS_;
		row["ALINOI_"] = ALINOI_;
		row["FIJO_"] = FIJO_;
		row["ESCALA_"] = ESCALA_;
		row["TIPCUE_"] = TIPCUE_;
		row["ALIPER_"] = ALIPER_;
		row["MINPER_"] = MINPER_;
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
			// Reads happen in column order, so a conversion failure midway leaves earlier
			// properties updated and later ones as they were.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			MINIMO_ = FuncionesComunes.NNDecimal(r["MINIMO_"]);
			ALIINS_ = FuncionesComunes.NNDecimal(r["ALIINS_"]);
			ALINOI_ = FuncionesComunes.NNDecimal(r["ALINOI_"]);
			FIJO_ = FuncionesComunes.NNDecimal(r["FIJO_"]);
			ESCALA_ = FuncionesComunes.NNBoolean(r["ESCALA_"]);
			TIPCUE_ = FuncionesComunes.NNInt16(r["TIPCUE_"]);
			ALIPER_ = FuncionesComunes.NNDecimal(r["ALIPER_"]);
			MINPER_ = FuncionesComunes.NNDecimal(r["MINPER_"]);
		}
		catch (Exception)
		{
		}
	}

	public REGGAN(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "REGGAN";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 100;
		NOMBRE_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("MINIMO_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("ALIINS_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("ALINOI_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("FIJO_", typeof(decimal));
		DataColumn dataColumn7 = base.Columns.Add("ESCALA_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("TIPCUE_", typeof(short));
		DataColumn dataColumn9 = base.Columns.Add("ALIPER_", typeof(decimal));
		DataColumn dataColumn10 = base.Columns.Add("MINPER_", typeof(decimal));
		// Setting PrimaryKey makes NUMERO_ unique as well as non-null.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
