/*
 * Keeps a PADRE_/HIJO_ pair with a decimal CANTID_ both as properties and as a one-row table keyed
 * on the pair. The constructor builds the columns through Nueva before any SetTable or SetProperty
 * call can use them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by PADRE_, HIJO_.
/// </summary>
public class GRUPO_ART : Tabla
{
	public string PADRE_ { get; set; }

	public string HIJO_ { get; set; }

	public decimal CANTID_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["PADRE_"] = FuncionesComunes.Left(PADRE_, 20);
		row["HIJO_"] = FuncionesComunes.Left(HIJO_, 20);
		row["CANTID_"] = CANTID_;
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
			PADRE_ = FuncionesComunes.NNString(r["PADRE_"]);
			HIJO_ = FuncionesComunes.NNString(r["HIJO_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
		}
		catch (Exception)
		{
		}
	}

	public GRUPO_ART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "GRUPO_ART";
		DataColumn dataColumn = base.Columns.Add("PADRE_", typeof(string));
		dataColumn.MaxLength = 20;
		PADRE_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("HIJO_", typeof(string));
		dataColumn2.MaxLength = 20;
		HIJO_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CANTID_", typeof(decimal));
		// The two-column key makes the table reject a second row with the same PADRE_ and HIJO_,
		// and rows with either one null. This matters only for rows added other than through
		// SetTable, which always leaves a single row.
		base.PrimaryKey = new DataColumn[2] { base.Columns["PADRE_"], base.Columns["HIJO_"] };
	}
}
