/*
 * Maps one ARCHIVOS_TRANSAC_TIPOS record onto a DataTable that Nueva builds: an int key, a NOMBRE_
 * string capped at 100 characters and an EXPORT_ flag. SetTable writes the properties into one
 * fresh row, and SetProperty reads them back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// ARCHIVOS_TRANSAC_TIPOS table. Keyed by NUMINT_.
/// </summary>
public class ARCHIVOS_TRANSAC_TIPOS : Tabla
{
	public int NUMINT_ { get; set; }

	public string NOMBRE_ { get; set; }

	public bool EXPORT_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		// EXPORT_ is a bool property, so it always writes true or false and never breaks the
		// column's not-null rule.
		row["EXPORT_"] = EXPORT_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// If r is null on an empty table, Rows[0] throws and the catch leaves all three
			// properties unchanged.
			if (r == null)
			{
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			EXPORT_ = FuncionesComunes.NNBoolean(r["EXPORT_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARCHIVOS_TRANSAC_TIPOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ARCHIVOS_TRANSAC_TIPOS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 100;
		NOMBRE_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("EXPORT_", typeof(bool));
		dataColumn3.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
