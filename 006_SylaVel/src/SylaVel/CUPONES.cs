/*
 * Maps one CUPONES record between typed properties and a single-row table whose schema Nueva
 * builds in the constructor. SetTable copies the properties into a fresh row that replaces
 * whatever the table held, and SetProperty copies a row's columns back into the properties. Both
 * methods use the column names added in Nueva, so renaming a column there means renaming it in
 * both methods too.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class CUPONES : Tabla
{
	public int NUMINT_ { get; set; }

	public short TARJET_ { get; set; }

	public string NUMTAR_ { get; set; }

	public string AUTORI_ { get; set; }

	public string TITULA_ { get; set; }

	public string TELEFO_ { get; set; }

	public short TIPO_ { get; set; }

	public decimal MONTO_ { get; set; }

	public string COMPRO_ { get; set; }

	public string ID_WEB_ { get; set; }

	public override void SetTable()
	{
		// Clearing first leaves this one row as the table's only row afterwards, so adding it can
		// never clash with an earlier NUMINT_ key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["TARJET_"] = TARJET_;
		row["NUMTAR_"] = NUMTAR_;
		row["AUTORI_"] = AUTORI_;
		row["TITULA_"] = TITULA_;
		row["TELEFO_"] = TELEFO_;
		row["TIPO_"] = TIPO_;
		row["MONTO_"] = MONTO_;
		row["COMPRO_"] = COMPRO_;
		row["ID_WEB_"] = ID_WEB_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// With r null and no rows loaded, Rows[0] throws and the catch leaves every property
			// unchanged.
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Properties are set in column order, so a failure on one column keeps the values
			// already copied from the columns before it; for example, a bad MONTO_ leaves NUMINT_
			// through TIPO_ updated and COMPRO_ onward unchanged.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			TARJET_ = FuncionesComunes.NNInt16(r["TARJET_"]);
			NUMTAR_ = FuncionesComunes.NNString(r["NUMTAR_"]);
			AUTORI_ = FuncionesComunes.NNString(r["AUTORI_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
			TELEFO_ = FuncionesComunes.NNString(r["TELEFO_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			ID_WEB_ = FuncionesComunes.NNString(r["ID_WEB_"]);
		}
		catch (Exception)
		{
		}
	}

	public CUPONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CUPONES";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("TARJET_", typeof(short));
		DataColumn dataColumn3 = base.Columns.Add("NUMTAR_", typeof(string));
		// String properties start as empty strings rather than null, while the numeric ones keep
		// their default of zero.
		NUMTAR_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("AUTORI_", typeof(string));
		AUTORI_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("TITULA_", typeof(string));
		TITULA_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("TELEFO_", typeof(string));
		TELEFO_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("TIPO_", typeof(short));
		DataColumn dataColumn8 = base.Columns.Add("MONTO_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("COMPRO_", typeof(string));
		COMPRO_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("ID_WEB_", typeof(string));
		ID_WEB_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
