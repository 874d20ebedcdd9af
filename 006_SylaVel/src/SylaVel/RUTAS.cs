/*
 * Keeps one RUTAS record as properties and transfers it to and from a single-row table keyed by
 * the integer NUMERO_. The constructor builds the columns, SetTable replaces the table content
 * with a row from the properties, and SetProperty copies a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Delivery route table keyed by NUMERO_.
/// </summary>
public class RUTAS : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DESCRI_ { get; set; }

	public bool DESACT_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// The limits 100 and 1024 passed to Left for NOMBRE_ and DESCRI_ equal the MaxLength
		// values set in Nueva.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 1024);
		row["DESACT_"] = DESACT_;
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
			// NUMERO_ is read with NNInt32 because this table's key column is an int, not a short.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			DESACT_ = FuncionesComunes.NNBoolean(r["DESACT_"]);
		}
		catch (Exception)
		{
		}
	}

	public RUTAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "RUTAS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 100;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn3.MaxLength = 1024;
		DESCRI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("DESACT_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
