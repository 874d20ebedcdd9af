/*
 * Holds one AFIP_CORTES_REMITOS record in two string properties and moves it to and from a
 * DataTable whose schema the constructor builds through Nueva. SetTable writes the properties as a
 * single fresh row, and SetProperty copies a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CODIGO_.
/// </summary>
public class AFIP_CORTES_REMITOS : Tabla
{
	public string CODIGO_ { get; set; }

	public string DESCRI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// The limits passed to Left, 20 here and 250 below, match the MaxLength values set in
		// Nueva. The DataTable rejects a longer string on assignment, so each limit and its
		// MaxLength must change together.
		row["CODIGO_"] = FuncionesComunes.Left(CODIGO_, 20);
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
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
		}
		catch (Exception)
		{
		}
	}

	public AFIP_CORTES_REMITOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "AFIP_CORTES_REMITOS";
		DataColumn dataColumn = base.Columns.Add("CODIGO_", typeof(string));
		dataColumn.MaxLength = 20;
		CODIGO_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn2.MaxLength = 250;
		DESCRI_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["CODIGO_"] };
	}
}
