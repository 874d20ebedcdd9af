/*
 * Maps one ASIENTOS record onto a DataTable keyed by the int NUMERO_, including a date, a TimeSpan
 * HORA_, several short and int codes and two flags. The constructor runs Nueva to define sixteen
 * columns and reset the two string properties. SetTable then clears the table and writes the
 * properties as one row, and SetProperty copies a row back in the same order. Both methods look
 * columns up by name, so a renamed column must be changed in all three places.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Cabecera de los asientos contables. Keyed by NUMERO_.
/// </summary>
public class ASIENTOS : Tabla
{
	public int NUMERO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public DateTime FECING_ { get; set; }

	public string CONCEP_ { get; set; }

	public short TIPO_ { get; set; }

	public short SUBTIP_ { get; set; }

	public short ASIDEP_ { get; set; }

	public int ASINUM_ { get; set; }

	public short DEPOSI_ { get; set; }

	public short RESPON_ { get; set; }

	public short UNINEG_ { get; set; }

	public bool PRESUP_ { get; set; }

	public bool OCULTA_ { get; set; }

	public string COMPRO_ { get; set; }

	public int NROINT_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// NUMERO_ starts at 0, so an instance whose key was never set writes a row with key 0
		// instead of failing the not-null rule.
		row["NUMERO_"] = NUMERO_;
		row["FECHA_"] = FECHA_;
		// HORA_ is stored in its own TimeSpan column and read back with NNTimeSpan. This class
		// never combines it with FECHA_.
		row["HORA_"] = HORA_;
		row["FECING_"] = FECING_;
		// CONCEP_ is capped at 250 to match its MaxLength. COMPRO_ below has no MaxLength in Nueva
		// and is written without Left, so any length passes.
		row["CONCEP_"] = FuncionesComunes.Left(CONCEP_, 250);
		row["TIPO_"] = TIPO_;
		row["SUBTIP_"] = SUBTIP_;
		row["ASIDEP_"] = ASIDEP_;
		row["ASINUM_"] = ASINUM_;
		row["DEPOSI_"] = DEPOSI_;
		row["RESPON_"] = RESPON_;
		row["UNINEG_"] = UNINEG_;
		row["PRESUP_"] = PRESUP_;
		row["OCULTA_"] = OCULTA_;
		row["COMPRO_"] = COMPRO_;
		row["NROINT_"] = NROINT_;
		// Rows.Add checks the not-null rules and the key, and any violation escapes SetTable
		// uncaught.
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
				// If the table is empty, Rows[0] throws and the catch leaves every property
				// unchanged.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			// A failure on any column, such as one missing from the row, stops the copy there. The
			// properties from that column on keep their previous values.
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			FECING_ = FuncionesComunes.NNDateTime(r["FECING_"]);
			CONCEP_ = FuncionesComunes.NNString(r["CONCEP_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			SUBTIP_ = FuncionesComunes.NNInt16(r["SUBTIP_"]);
			ASIDEP_ = FuncionesComunes.NNInt16(r["ASIDEP_"]);
			ASINUM_ = FuncionesComunes.NNInt32(r["ASINUM_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			RESPON_ = FuncionesComunes.NNInt16(r["RESPON_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			PRESUP_ = FuncionesComunes.NNBoolean(r["PRESUP_"]);
			OCULTA_ = FuncionesComunes.NNBoolean(r["OCULTA_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROINT_ = FuncionesComunes.NNInt32(r["NROINT_"]);
		}
		catch (Exception)
		{
		}
	}

	public ASIENTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ASIENTOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("FECHA_", typeof(DateTime));
		// NUMERO_, FECHA_ and ASIDEP_ are required. Being value types, their properties always
		// supply a value, and FECHA_ falls back to DateTime.MinValue when unset.
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("HORA_", typeof(TimeSpan));
		DataColumn dataColumn4 = base.Columns.Add("FECING_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("CONCEP_", typeof(string));
		dataColumn5.MaxLength = 250;
		CONCEP_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("TIPO_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("SUBTIP_", typeof(short));
		DataColumn dataColumn8 = base.Columns.Add("ASIDEP_", typeof(short));
		dataColumn8.AllowDBNull = false;
		DataColumn dataColumn9 = base.Columns.Add("ASINUM_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("DEPOSI_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("RESPON_", typeof(short));
		DataColumn dataColumn12 = base.Columns.Add("UNINEG_", typeof(short));
		DataColumn dataColumn13 = base.Columns.Add("PRESUP_", typeof(bool));
		DataColumn dataColumn14 = base.Columns.Add("OCULTA_", typeof(bool));
		DataColumn dataColumn15 = base.Columns.Add("COMPRO_", typeof(string));
		COMPRO_ = string.Empty;
		DataColumn dataColumn16 = base.Columns.Add("NROINT_", typeof(int));
		// The key is set after all columns exist. It also forces NUMERO_ to be unique, so loading
		// two rows with the same number into this table fails.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
