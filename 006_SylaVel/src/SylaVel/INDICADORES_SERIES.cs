/*
 * Holds one record both as properties and as a single-row table built by Nueva from the
 * constructor. The record has an int key, NROKPI_, a NOMBRE_ of up to 250 characters, a decimal
 * VALOR_ and an int ORDEN_. SetTable writes the properties as the table's only row. SetProperty
 * reads a row back into them, or the first row when given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class INDICADORES_SERIES : Tabla
{
	public int NUMINT_ { get; set; }

	public int NROKPI_ { get; set; }

	public string NOMBRE_ { get; set; }

	public decimal VALOR_ { get; set; }

	public int ORDEN_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["NROKPI_"] = NROKPI_;
		// Left gets 250, the MaxLength Nueva sets for NOMBRE_.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 250);
		row["VALOR_"] = VALOR_;
		row["ORDEN_"] = ORDEN_;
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
			NROKPI_ = FuncionesComunes.NNInt32(r["NROKPI_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			VALOR_ = FuncionesComunes.NNDecimal(r["VALOR_"]);
			ORDEN_ = FuncionesComunes.NNInt32(r["ORDEN_"]);
		}
		catch (Exception)
		{
		}
	}

	public INDICADORES_SERIES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "INDICADORES_SERIES";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NROKPI_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn3.MaxLength = 250;
		NOMBRE_ = string.Empty;
		// NOMBRE_ refuses null even though it is not part of the key. Nueva also sets the property
		// to string.Empty, so the property is not null before it is first assigned.
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("VALOR_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("ORDEN_", typeof(int));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
