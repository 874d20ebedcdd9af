/*
 * Maps one company record between typed properties and a one-row DataTable whose schema the
 * constructor builds. SetTable copies the properties into a single fresh row. SetProperty copies a
 * row back, or the first row when given null. A caller either fills the properties and then calls
 * SetTable, or loads rows and then calls SetProperty.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Company table keyed by NUMERO_.
/// </summary>
public class EMPRESAS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DENOMI_ { get; set; }

	public string CUIT_ { get; set; }

	public string CODPOS_ { get; set; }

	public string LOCALI_ { get; set; }

	public short REGIVA_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at exactly one row. Without it, writing the same NUMERO_
		// twice would add a second row and break the primary key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Null strings become empty, so an unset name is written as "" rather than DBNull.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["DENOMI_"] = DENOMI_ ?? string.Empty;
		row["CUIT_"] = CUIT_ ?? string.Empty;
		row["CODPOS_"] = CODPOS_ ?? string.Empty;
		row["LOCALI_"] = LOCALI_ ?? string.Empty;
		row["REGIVA_"] = REGIVA_;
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
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DENOMI_ = FuncionesComunes.NNString(r["DENOMI_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			CODPOS_ = FuncionesComunes.NNString(r["CODPOS_"]);
			LOCALI_ = FuncionesComunes.NNString(r["LOCALI_"]);
			REGIVA_ = FuncionesComunes.NNInt16(r["REGIVA_"]);
		}
		catch (Exception)
		{
		}
	}

	public EMPRESAS(Entorno ENr)
		: base(ENr)
	{
		// The columns must exist before SetTable or SetProperty run, because both index them by
		// name.
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "EMPRESAS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("DENOMI_", typeof(string));
		DENOMI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CUIT_", typeof(string));
		CUIT_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("CODPOS_", typeof(string));
		CODPOS_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("LOCALI_", typeof(string));
		LOCALI_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("REGIVA_", typeof(short));
		// NUMERO_ is the only non-nullable column; REGIVA_ and the text columns accept DBNull.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
