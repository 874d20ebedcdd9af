/*
 * Maps one ARBOL record onto a DataTable keyed by CODIGO_, with five string fields, a short ORDEN_
 * and two flags. Its string columns get no MaxLength and SetTable writes them without Left, so
 * text of any length passes through. SetTable replaces the table's contents with one row built
 * from the properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Nodos del arbol de menues. Keyed by CODIGO_.
/// </summary>
public class ARBOL : Tabla
{
	public string CODIGO_ { get; set; }

	public string PADRE_ { get; set; }

	public string LABEL_ { get; set; }

	public string EDICIO_ { get; set; }

	public string IMAGE1_ { get; set; }

	public short ORDEN_ { get; set; }

	public bool OCULTA_ { get; set; }

	public bool ACTIVO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// Strings are stored untrimmed because Nueva sets no MaxLength on these columns. If a
		// MaxLength is added there, a matching cap is needed here, or a longer value will be
		// rejected on assignment.
		row["CODIGO_"] = CODIGO_;
		row["PADRE_"] = PADRE_;
		row["LABEL_"] = LABEL_;
		row["EDICIO_"] = EDICIO_;
		row["IMAGE1_"] = IMAGE1_;
		row["ORDEN_"] = ORDEN_;
		row["OCULTA_"] = OCULTA_;
		row["ACTIVO_"] = ACTIVO_;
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
				// If the table is empty, this index throws and the catch leaves every property
				// unchanged. A failure further down leaves only the properties read before it
				// updated.
				r = base.Rows[0];
			}
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			PADRE_ = FuncionesComunes.NNString(r["PADRE_"]);
			LABEL_ = FuncionesComunes.NNString(r["LABEL_"]);
			EDICIO_ = FuncionesComunes.NNString(r["EDICIO_"]);
			IMAGE1_ = FuncionesComunes.NNString(r["IMAGE1_"]);
			ORDEN_ = FuncionesComunes.NNInt16(r["ORDEN_"]);
			OCULTA_ = FuncionesComunes.NNBoolean(r["OCULTA_"]);
			ACTIVO_ = FuncionesComunes.NNBoolean(r["ACTIVO_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARBOL(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ARBOL";
		DataColumn dataColumn = base.Columns.Add("CODIGO_", typeof(string));
		CODIGO_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("PADRE_", typeof(string));
		PADRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("LABEL_", typeof(string));
		LABEL_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("EDICIO_", typeof(string));
		EDICIO_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("IMAGE1_", typeof(string));
		IMAGE1_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("ORDEN_", typeof(short));
		// Nueva gives ORDEN_, OCULTA_ and ACTIVO_ no default, so their properties start at 0 and
		// false. SetTable writes these as real values, never DBNull.
		DataColumn dataColumn7 = base.Columns.Add("OCULTA_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("ACTIVO_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["CODIGO_"] };
	}
}
