/*
 * Carries one TRANSACCIONES record as eleven typed properties and a single-row table. The
 * constructor's call to Nueva defines the columns, SetTable writes the properties as the only row,
 * and SetProperty reads a row back. Unlike the neighbouring table classes, its schema sets no
 * primary key, no non-null rule and no length limit, and SetTable writes its strings without Left.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Unlike the type tables, Numero here is drawn from the GEN_TRANSACCIONES generator. Estado and Numpla
/// must match rows in ESTADOS_TRAN and PLANTRAN. PKDEST and PKNUME are indexed for lookups.
/// </summary>
public class TRANSACCIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public short NUMPLA_ { get; set; }

	public string ACCION_ { get; set; }

	public short SUCURS_ { get; set; }

	public int PKNUME_ { get; set; }

	public short ESTADO_ { get; set; }

	public int PKDEST_ { get; set; }

	public int EVENTO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public string OBSERV_ { get; set; }

	/// <summary>
	/// Value-type properties that were never set are written as their defaults: zero for the
	/// numbers, default(DateTime), which is DateTime.MinValue, for FECHA_, and TimeSpan.Zero for
	/// HORA_.
	/// </summary>
	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NUMPLA_"] = NUMPLA_;
		row["ACCION_"] = ACCION_;
		row["SUCURS_"] = SUCURS_;
		row["PKNUME_"] = PKNUME_;
		row["ESTADO_"] = ESTADO_;
		row["PKDEST_"] = PKDEST_;
		row["EVENTO_"] = EVENTO_;
		row["FECHA_"] = FECHA_;
		row["HORA_"] = HORA_;
		row["OBSERV_"] = OBSERV_;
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
			// Each helper matches the column type from Nueva: NNInt32 for the int columns NUMERO_,
			// PKNUME_, PKDEST_ and EVENTO_, NNInt16 for the short ones, and NNDateTime and
			// NNTimeSpan for FECHA_ and HORA_.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NUMPLA_ = FuncionesComunes.NNInt16(r["NUMPLA_"]);
			ACCION_ = FuncionesComunes.NNString(r["ACCION_"]);
			SUCURS_ = FuncionesComunes.NNInt16(r["SUCURS_"]);
			PKNUME_ = FuncionesComunes.NNInt32(r["PKNUME_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
			PKDEST_ = FuncionesComunes.NNInt32(r["PKDEST_"]);
			EVENTO_ = FuncionesComunes.NNInt32(r["EVENTO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
		}
		catch (Exception)
		{
		}
	}

	public TRANSACCIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TRANSACCIONES";
		// With no PrimaryKey, Rows.Find cannot be used on this table. Nothing stops two rows with
		// the same NUMERO_ when rows are added outside SetTable.
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		DataColumn dataColumn2 = base.Columns.Add("NUMPLA_", typeof(short));
		DataColumn dataColumn3 = base.Columns.Add("ACCION_", typeof(string));
		ACCION_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("SUCURS_", typeof(short));
		DataColumn dataColumn5 = base.Columns.Add("PKNUME_", typeof(int));
		DataColumn dataColumn6 = base.Columns.Add("ESTADO_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("PKDEST_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("EVENTO_", typeof(int));
		DataColumn dataColumn9 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn10 = base.Columns.Add("HORA_", typeof(TimeSpan));
		DataColumn dataColumn11 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
	}
}
