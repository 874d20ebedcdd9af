/*
 * Carries one record between properties and a single-row table. The record has an int key, a
 * second int, a DateTime, a TimeSpan, a short, a text column of up to 1024 characters and three
 * decimals. The constructor lays out the columns through Nueva. SetTable replaces the table with
 * one row built from the properties, and SetProperty copies a row back, or the first row when
 * given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class INDICADORES_KPI : Tabla
{
	public int NUMINT_ { get; set; }

	public int INDICA_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public short ESTAOK_ { get; set; }

	public string OBSERV_ { get; set; }

	public decimal MINIMO_ { get; set; }

	public decimal MAXIMO_ { get; set; }

	public decimal VALOR_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["INDICA_"] = INDICA_;
		// FECHA_ and HORA_ are value types. If never set, they are written as DateTime.MinValue
		// and TimeSpan.Zero rather than null.
		row["FECHA_"] = FECHA_;
		row["HORA_"] = HORA_;
		row["ESTAOK_"] = ESTAOK_;
		// OBSERV_ is the only string column, and Left gets its MaxLength of 1024.
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 1024);
		row["MINIMO_"] = MINIMO_;
		row["MAXIMO_"] = MAXIMO_;
		row["VALOR_"] = VALOR_;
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
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			INDICA_ = FuncionesComunes.NNInt32(r["INDICA_"]);
			// If reading FECHA_ throws, NUMINT_ and INDICA_ are already updated, while FECHA_ and
			// the six properties after it keep their old values.
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			ESTAOK_ = FuncionesComunes.NNInt16(r["ESTAOK_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			MINIMO_ = FuncionesComunes.NNDecimal(r["MINIMO_"]);
			MAXIMO_ = FuncionesComunes.NNDecimal(r["MAXIMO_"]);
			VALOR_ = FuncionesComunes.NNDecimal(r["VALOR_"]);
		}
		catch (Exception)
		{
		}
	}

	public INDICADORES_KPI(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "INDICADORES_KPI";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("INDICA_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn4 = base.Columns.Add("HORA_", typeof(TimeSpan));
		DataColumn dataColumn5 = base.Columns.Add("ESTAOK_", typeof(short));
		DataColumn dataColumn6 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn6.MaxLength = 1024;
		OBSERV_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("MINIMO_", typeof(decimal));
		DataColumn dataColumn8 = base.Columns.Add("MAXIMO_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("VALOR_", typeof(decimal));
		// Only NUMINT_ is declared non-null, and the key also makes it unique.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
