/*
 * Maps one MOTIVOS_VISITAS row onto properties. The constructor builds the columns through Nueva.
 * SetTable replaces the table's rows with a single row taken from the properties. SetProperty
 * copies a row back into the properties, and uses the first row when it is given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Motivos de las visitas. COMPOR_ (comportamiento) and LETRAS_ (prefix of the visit codes) come from their caller, BEVentas. Keyed by NUMERO_.
/// </summary>
public class MOTIVOS_VISITAS : Tabla
{
	public int NUMERO_ { get; set; }

	public string COMPOR_ { get; set; }

	public string LETRAS_ { get; set; }

	public override void SetTable()
	{
		// Clearing first leaves the table with only the row added below, so a later
		// SetProperty(null) reads exactly this row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["COMPOR_"] = COMPOR_;
		row["LETRAS_"] = LETRAS_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			COMPOR_ = FuncionesComunes.NNString(r["COMPOR_"]);
			LETRAS_ = FuncionesComunes.NNString(r["LETRAS_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOTIVOS_VISITAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOTIVOS_VISITAS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("COMPOR_", typeof(string));
		COMPOR_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("LETRAS_", typeof(string));
		LETRAS_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
