using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class CANCELATORIOS : Tabla
{
	public int NUMINT_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NROCOM_ { get; set; }

	public int NUMERO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["COMPRO_"] = COMPRO_;
		row["NROCOM_"] = NROCOM_;
		row["NUMERO_"] = NUMERO_;
		row["FECHA_"] = FECHA_;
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
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
		}
		catch (Exception)
		{
		}
	}

	public CANCELATORIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CANCELATORIOS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("COMPRO_", typeof(string));
		COMPRO_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("NROCOM_", typeof(string));
		NROCOM_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("NUMERO_", typeof(int));
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
