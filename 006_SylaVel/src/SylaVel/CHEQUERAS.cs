/*
 * Mirrors one CHEQUERAS record between six typed properties and a one-row table. Nueva builds the
 * columns and key, SetTable writes the properties as the sole row, and SetProperty reads a row, or
 * the first one, back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class CHEQUERAS : Tabla
{
	public short NUMERO_ { get; set; }

	public short CUENTA_ { get; set; }

	public int DESDE_ { get; set; }

	public int HASTA_ { get; set; }

	public short TIPO_ { get; set; }

	public DateTime ANULAD_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["CUENTA_"] = CUENTA_;
		row["DESDE_"] = DESDE_;
		row["HASTA_"] = HASTA_;
		row["TIPO_"] = TIPO_;
		// ANULAD_ is a plain DateTime property, so a value that was never set is written as
		// DateTime.MinValue, not DBNull.
		row["ANULAD_"] = ANULAD_;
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
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			CUENTA_ = FuncionesComunes.NNInt16(r["CUENTA_"]);
			DESDE_ = FuncionesComunes.NNInt32(r["DESDE_"]);
			// DESDE_ and HASTA_ are read independently, and nothing here relates one to the other.
			HASTA_ = FuncionesComunes.NNInt32(r["HASTA_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			ANULAD_ = FuncionesComunes.NNDateTime(r["ANULAD_"]);
		}
		catch (Exception)
		{
		}
	}

	public CHEQUERAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CHEQUERAS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CUENTA_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("DESDE_", typeof(int));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("HASTA_", typeof(int));
		// Both bounds are required, but the table enforces no ordering between DESDE_ and HASTA_.
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPO_", typeof(short));
		dataColumn5.AllowDBNull = false;
		// ANULAD_ is the only column left nullable, so rows loaded from elsewhere may carry DBNull
		// there.
		DataColumn dataColumn6 = base.Columns.Add("ANULAD_", typeof(DateTime));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
