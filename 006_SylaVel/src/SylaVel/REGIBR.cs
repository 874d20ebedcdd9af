/*
 * Holds one REGIBR record as seven properties and maps it to and from a single-row table keyed by
 * NUMERO_. Nueva sets up the columns, SetTable rebuilds the only row from the properties, and
 * SetProperty copies a row back. NOMBRE_ is the one text column, and it is required.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class REGIBR : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public decimal MINIMO_ { get; set; }

	public decimal ALICUO_ { get; set; }

	public bool CALNET_ { get; set; }

	public decimal ALIPER_ { get; set; }

	public decimal MINPER_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Left with 100 matches the MaxLength on NOMBRE_, since the column rejects longer text.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		row["MINIMO_"] = MINIMO_;
		row["ALICUO_"] = ALICUO_;
		row["CALNET_"] = CALNET_;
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
			// If the row lacks one of these columns, the indexer throws and the catch ends the
			// copy; the properties already assigned keep their new values.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			MINIMO_ = FuncionesComunes.NNDecimal(r["MINIMO_"]);
			ALICUO_ = FuncionesComunes.NNDecimal(r["ALICUO_"]);
			CALNET_ = FuncionesComunes.NNBoolean(r["CALNET_"]);
			ALIPER_ = FuncionesComunes.NNDecimal(r["ALIPER_"]);
			MINPER_ = FuncionesComunes.NNDecimal(r["MINPER_"]);
		}
		catch (Exception)
		{
		}
	}

	public REGIBR(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "REGIBR";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 100;
		NOMBRE_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("MINIMO_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("ALICUO_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("CALNET_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("ALIPER_", typeof(decimal));
		DataColumn dataColumn7 = base.Columns.Add("MINPER_", typeof(decimal));
		// Only NUMERO_ is unique; MINIMO_, ALICUO_ and the other amounts may repeat across rows.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
