/*
 * Maps one ARTICULOS_APLICACIONES record onto a DataTable: a CODART_ string and an int MODELO_
 * that together form the key, plus a short ORDEN_. SetTable replaces the table's contents with one
 * row built from the properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CODART_, MODELO_.
/// </summary>
public class ARTICULOS_APLICACIONES : Tabla
{
	public string CODART_ { get; set; }

	public int MODELO_ { get; set; }

	public short ORDEN_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["MODELO_"] = MODELO_;
		row["ORDEN_"] = ORDEN_;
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
				// If the table is empty, this index throws and the catch leaves CODART_, MODELO_
				// and ORDEN_ as they were.
				r = base.Rows[0];
			}
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			MODELO_ = FuncionesComunes.NNInt32(r["MODELO_"]);
			ORDEN_ = FuncionesComunes.NNInt16(r["ORDEN_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARTICULOS_APLICACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ARTICULOS_APLICACIONES";
		DataColumn dataColumn = base.Columns.Add("CODART_", typeof(string));
		dataColumn.MaxLength = 20;
		CODART_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("MODELO_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("ORDEN_", typeof(short));
		// The key is the pair CODART_ and MODELO_, so one CODART_ may appear in several rows as
		// long as MODELO_ differs. For example, ("A1", 1) and ("A1", 2) can coexist, but a second
		// ("A1", 1) is rejected.
		base.PrimaryKey = new DataColumn[2] { base.Columns["CODART_"], base.Columns["MODELO_"] };
	}
}
