/*
 * Maps one VEHICULOS record between four typed properties and a one-row table. The constructor
 * calls Nueva for the columns and the NUMERO_ key, SetTable replaces the rows with one built from
 * the properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class VEHICULOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string DESCRI_ { get; set; }

	public string PATCHA_ { get; set; }

	public string PATALO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// The three strings are written without Left, and Nueva sets no MaxLength on their
		// columns, so no length limit applies.
		row["DESCRI_"] = DESCRI_;
		row["PATCHA_"] = PATCHA_;
		row["PATALO_"] = PATALO_;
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
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			PATCHA_ = FuncionesComunes.NNString(r["PATCHA_"]);
			PATALO_ = FuncionesComunes.NNString(r["PATALO_"]);
		}
		catch (Exception)
		{
		}
	}

	public VEHICULOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "VEHICULOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESCRI_", typeof(string));
		DESCRI_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("PATCHA_", typeof(string));
		PATCHA_ = string.Empty;
		// Only NUMERO_ is non-null. The three string columns accept DBNull in rows loaded from
		// elsewhere, while SetTable writes the property values.
		base.Columns.Add("PATALO_", typeof(string));
		PATALO_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
