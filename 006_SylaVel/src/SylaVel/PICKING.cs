/*
 * Holds one PICKING record as typed properties and mirrors it into a single-row table whose
 * columns and key the constructor builds. SetTable copies the properties into a fresh row,
 * replacing any rows already present. SetProperty copies a row's values back into the properties,
 * so the two move data in opposite directions between the object and its row form.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class PICKING : Tabla
{
	public int NUMINT_ { get; set; }

	public int ORDEN_ { get; set; }

	public int ESTADO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps at most one row, so the NUMINT_ key is only ever checked against
		// the row this call adds.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["ORDEN_"] = ORDEN_;
		row["ESTADO_"] = ESTADO_;
		row["FECHA_"] = FECHA_;
		row["HORA_"] = HORA_;
		// The limit 100 matches the MaxLength set on this column in Nueva; a longer string written
		// straight in would be refused by the column.
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 100);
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
				// With no rows, Rows[0] throws before any property is assigned, so every property
				// keeps its earlier value.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			ORDEN_ = FuncionesComunes.NNInt32(r["ORDEN_"]);
			ESTADO_ = FuncionesComunes.NNInt32(r["ESTADO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
		}
		catch (Exception)
		{
		}
	}

	public PICKING(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PICKING";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ORDEN_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("ESTADO_", typeof(int));
		DataColumn dataColumn4 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("HORA_", typeof(TimeSpan));
		DataColumn dataColumn6 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn6.MaxLength = 100;
		OBSERV_ = string.Empty;
		// On a data table, setting PrimaryKey also makes NUMINT_ unique, so no two rows may share
		// it.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
