/*
 * Maps one record keyed by four columns between typed properties and a single-row table. The
 * constructor runs Nueva to lay out the five columns and the composite key. SetTable then replaces
 * the table contents with one row built from the properties, and SetProperty copies a row back
 * into them. The schema must therefore exist before either method is used.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by TIPO_, ORIGEN_, DESTINO_, ORDEN_.
/// </summary>
public class FAMILIAS_ARTICULOS : Tabla
{
	public short TIPO_ { get; set; }

	public string ORIGEN_ { get; set; }

	public string DESTINO_ { get; set; }

	public short ORDEN_ { get; set; }

	public string DESCRI_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means the table never holds more than the row added below, so repeated
		// calls replace that row rather than append to it.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["TIPO_"] = TIPO_;
		// Left gets 20, the same figure as this column's MaxLength. A value longer than MaxLength
		// makes the row assignment throw, so the two numbers must change together.
		row["ORIGEN_"] = FuncionesComunes.Left(ORIGEN_, 20);
		row["DESTINO_"] = FuncionesComunes.Left(DESTINO_, 20);
		row["ORDEN_"] = ORDEN_;
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 250);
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
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			ORIGEN_ = FuncionesComunes.NNString(r["ORIGEN_"]);
			DESTINO_ = FuncionesComunes.NNString(r["DESTINO_"]);
			ORDEN_ = FuncionesComunes.NNInt16(r["ORDEN_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
		}
		catch (Exception)
		{
		}
	}

	public FAMILIAS_ARTICULOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "FAMILIAS_ARTICULOS";
		DataColumn dataColumn = base.Columns.Add("TIPO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ORIGEN_", typeof(string));
		dataColumn2.MaxLength = 20;
		ORIGEN_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("DESTINO_", typeof(string));
		dataColumn3.MaxLength = 20;
		DESTINO_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ORDEN_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn5.MaxLength = 250;
		DESCRI_ = string.Empty;
		base.PrimaryKey = new DataColumn[4] { base.Columns["TIPO_"], base.Columns["ORIGEN_"], base.Columns["DESTINO_"], base.Columns["ORDEN_"] };
	}
}
