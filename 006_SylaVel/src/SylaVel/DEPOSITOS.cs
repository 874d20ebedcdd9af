/*
 * Holds one DEPOSITOS record as short and string properties, mirrored to a single-row table keyed
 * by NUMERO_. The constructor builds the columns through Nueva. SetTable then writes the
 * properties into a new sole row, and SetProperty reads a row back into them, or the first row
 * when given null. Column names are repeated in all three methods and must stay in step.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class DEPOSITOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CODIGO_ { get; set; }

	public short NUMSUC_ { get; set; }

	public short DEPOSI_ { get; set; }

	public short BOCA_ { get; set; }

	public short BOCFAC_ { get; set; }

	public short CENCOS_ { get; set; }

	public short MONEDA_ { get; set; }

	public override void SetTable()
	{
		// Rows are cleared before the add, so the table never holds more than the current record.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = NOMBRE_;
		row["CODIGO_"] = CODIGO_;
		row["NUMSUC_"] = NUMSUC_;
		row["DEPOSI_"] = DEPOSI_;
		row["BOCA_"] = BOCA_;
		row["BOCFAC_"] = BOCFAC_;
		row["CENCOS_"] = CENCOS_;
		row["MONEDA_"] = MONEDA_;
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
			// A failing column stops the copy there: properties before it take the new values and
			// those after it keep the old ones.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			NUMSUC_ = FuncionesComunes.NNInt16(r["NUMSUC_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			BOCA_ = FuncionesComunes.NNInt16(r["BOCA_"]);
			BOCFAC_ = FuncionesComunes.NNInt16(r["BOCFAC_"]);
			CENCOS_ = FuncionesComunes.NNInt16(r["CENCOS_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
		}
		catch (Exception)
		{
		}
	}

	public DEPOSITOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DEPOSITOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODIGO_", typeof(string));
		CODIGO_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("NUMSUC_", typeof(short));
		// NUMSUC_ and DEPOSI_ reject null like the key, but SetTable always fills them, with zero
		// when the short property was never set.
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("DEPOSI_", typeof(short));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("BOCA_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("BOCFAC_", typeof(short));
		DataColumn dataColumn8 = base.Columns.Add("CENCOS_", typeof(short));
		DataColumn dataColumn9 = base.Columns.Add("MONEDA_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
