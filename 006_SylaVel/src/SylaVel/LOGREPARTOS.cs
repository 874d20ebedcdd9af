/*
 * Stores one record both as properties and as a single-row table. The record has an int key, a
 * DateTime, a TimeSpan, a 255-character OBSERV_ and six numeric columns. Nueva, run by the
 * constructor, makes every column except OBSERV_ and REPARTIDOR_ refuse null. SetTable writes the
 * properties as the table's only row. SetProperty copies a row back into them and swallows any
 * failure.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class LOGREPARTOS : Tabla
{
	public int NUMERO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public short USUARI_ { get; set; }

	public string OBSERV_ { get; set; }

	public short ESTADO_ { get; set; }

	public short VEHICULO_ { get; set; }

	public short CHOFER_ { get; set; }

	public int TRANSPORTE_ { get; set; }

	public short REPARTIDOR_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// FECHA_ and HORA_ refuse null, but as value types they are never null here. An object
		// whose values were never set writes DateTime.MinValue and TimeSpan.Zero.
		row["FECHA_"] = FECHA_;
		row["HORA_"] = HORA_;
		row["USUARI_"] = USUARI_;
		// OBSERV_ is the only string column, and Left gets its MaxLength of 255.
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 255);
		row["ESTADO_"] = ESTADO_;
		row["VEHICULO_"] = VEHICULO_;
		row["CHOFER_"] = CHOFER_;
		row["TRANSPORTE_"] = TRANSPORTE_;
		row["REPARTIDOR_"] = REPARTIDOR_;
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
				// With no rows, Rows[0] throws and the catch leaves all ten properties as they
				// were.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
			VEHICULO_ = FuncionesComunes.NNInt16(r["VEHICULO_"]);
			CHOFER_ = FuncionesComunes.NNInt16(r["CHOFER_"]);
			// TRANSPORTE_ is read as 32-bit, matching its int column in Nueva, unlike the 16-bit
			// VEHICULO_, CHOFER_ and REPARTIDOR_.
			TRANSPORTE_ = FuncionesComunes.NNInt32(r["TRANSPORTE_"]);
			REPARTIDOR_ = FuncionesComunes.NNInt16(r["REPARTIDOR_"]);
		}
		catch (Exception)
		{
		}
	}

	public LOGREPARTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "LOGREPARTOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("FECHA_", typeof(DateTime));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("HORA_", typeof(TimeSpan));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("USUARI_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn5.MaxLength = 255;
		OBSERV_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("ESTADO_", typeof(short));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("VEHICULO_", typeof(short));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("CHOFER_", typeof(short));
		dataColumn8.AllowDBNull = false;
		DataColumn dataColumn9 = base.Columns.Add("TRANSPORTE_", typeof(int));
		dataColumn9.AllowDBNull = false;
		// REPARTIDOR_ is the only numeric column that accepts null.
		DataColumn dataColumn10 = base.Columns.Add("REPARTIDOR_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
