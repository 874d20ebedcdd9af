using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Código de comercio (GUID_) de un artículo en una lista del proveedor, como lo graba la
/// importación de precios. Keyed by CODART_ and LISTA_.
/// </summary>
public class SIND_GUIDARTICULOS_XITEM : Tabla
{
	public string CODART_ { get; set; }

	public string LISTA_ { get; set; }

	public string GUID_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["CODART_"] = CODART_;
		row["LISTA_"] = LISTA_;
		row["GUID_"] = GUID_;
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
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			LISTA_ = FuncionesComunes.NNString(r["LISTA_"]);
			GUID_ = FuncionesComunes.NNString(r["GUID_"]);
		}
		catch (Exception)
		{
		}
	}

	public SIND_GUIDARTICULOS_XITEM(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "SIND_GUIDARTICULOS_XITEM";
		DataColumn dataColumn = base.Columns.Add("CODART_", typeof(string));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("LISTA_", typeof(string));
		dataColumn2.AllowDBNull = false;
		base.Columns.Add("GUID_", typeof(string));
		base.PrimaryKey = new DataColumn[2] { base.Columns["CODART_"], base.Columns["LISTA_"] };
	}
}
