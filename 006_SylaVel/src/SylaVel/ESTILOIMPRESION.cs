/*
 * Carries one print-style record as properties: numeric settings for document, sheet, print type
 * and orientation, four float margins and a report XML text. It also holds a one-row DataTable
 * built by Nueva. SetTable writes the properties into a single fresh row. SetProperty reads them
 * back from a given row, or from the first row when given null, converting each value with the
 * FuncionesComunes NN helpers.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Estilos de impresion de los comprobantes. Keyed by NUMERO_.
/// </summary>
public class ESTILOIMPRESION : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string TABLA_ { get; set; }

	public short TIPCOM_ { get; set; }

	public short TIPHOJ_ { get; set; }

	public short TIPIMP_ { get; set; }

	public short ORIENT_ { get; set; }

	public short GENRET_ { get; set; }

	public float HTOP_ { get; set; }

	public float HLEFT_ { get; set; }

	public float HRIGHT_ { get; set; }

	public float HBOTTO_ { get; set; }

	public string RPTXML_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Strings are written as they stand, with no length cut and no null substitute. None of
		// these columns sets a MaxLength, and Nueva starts each string property empty.
		row["NOMBRE_"] = NOMBRE_;
		row["TABLA_"] = TABLA_;
		row["TIPCOM_"] = TIPCOM_;
		row["TIPHOJ_"] = TIPHOJ_;
		row["TIPIMP_"] = TIPIMP_;
		row["ORIENT_"] = ORIENT_;
		row["GENRET_"] = GENRET_;
		// The margins are float properties stored in float columns and read back through NNSingle.
		row["HTOP_"] = HTOP_;
		row["HLEFT_"] = HLEFT_;
		row["HRIGHT_"] = HRIGHT_;
		row["HBOTTO_"] = HBOTTO_;
		row["RPTXML_"] = RPTXML_;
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
			TABLA_ = FuncionesComunes.NNString(r["TABLA_"]);
			TIPCOM_ = FuncionesComunes.NNInt16(r["TIPCOM_"]);
			TIPHOJ_ = FuncionesComunes.NNInt16(r["TIPHOJ_"]);
			TIPIMP_ = FuncionesComunes.NNInt16(r["TIPIMP_"]);
			ORIENT_ = FuncionesComunes.NNInt16(r["ORIENT_"]);
			GENRET_ = FuncionesComunes.NNInt16(r["GENRET_"]);
			HTOP_ = FuncionesComunes.NNSingle(r["HTOP_"]);
			HLEFT_ = FuncionesComunes.NNSingle(r["HLEFT_"]);
			HRIGHT_ = FuncionesComunes.NNSingle(r["HRIGHT_"]);
			HBOTTO_ = FuncionesComunes.NNSingle(r["HBOTTO_"]);
			RPTXML_ = FuncionesComunes.NNString(r["RPTXML_"]);
		}
		catch (Exception)
		{
		}
	}

	public ESTILOIMPRESION(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ESTILOIMPRESION";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("TABLA_", typeof(string));
		TABLA_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("TIPCOM_", typeof(short));
		// TIPCOM_, TIPHOJ_, TIPIMP_ and ORIENT_ reject DBNull. SetTable always meets this, because
		// their short properties always hold a value, zero by default.
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPHOJ_", typeof(short));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("TIPIMP_", typeof(short));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("ORIENT_", typeof(short));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("GENRET_", typeof(short));
		// GENRET_ and the four margin columns accept DBNull.
		DataColumn dataColumn9 = base.Columns.Add("HTOP_", typeof(float));
		DataColumn dataColumn10 = base.Columns.Add("HLEFT_", typeof(float));
		DataColumn dataColumn11 = base.Columns.Add("HRIGHT_", typeof(float));
		DataColumn dataColumn12 = base.Columns.Add("HBOTTO_", typeof(float));
		DataColumn dataColumn13 = base.Columns.Add("RPTXML_", typeof(string));
		RPTXML_ = string.Empty;
		// NUMERO_ alone is the key, so two styles in this table cannot share a number.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
