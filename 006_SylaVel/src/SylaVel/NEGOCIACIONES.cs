/*
 * Maps one NEGOCIACIONES record, keyed by NUMERO_, between its properties and a one-row table.
 * Nueva builds the columns in the constructor. SetTable clears the table and writes the properties
 * into a new row. SetProperty reads them back from the given row or, when given null, the first
 * row.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class NEGOCIACIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public string CODART_ { get; set; }

	public decimal CANTID_ { get; set; }

	public decimal PRECIO_ { get; set; }

	public decimal MAXBON_ { get; set; }

	public decimal COMISI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// CODART_ starts as string.Empty from Nueva, so an untouched object writes an empty code
		// rather than null.
		row["CODART_"] = CODART_;
		row["CANTID_"] = CANTID_;
		// The decimals are copied as they are; nothing here relates PRECIO_, MAXBON_ or COMISI_ to
		// CANTID_.
		row["PRECIO_"] = PRECIO_;
		row["MAXBON_"] = MAXBON_;
		row["COMISI_"] = COMISI_;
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
				// With no rows this throws, the catch swallows it, and no property changes.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			PRECIO_ = FuncionesComunes.NNDecimal(r["PRECIO_"]);
			MAXBON_ = FuncionesComunes.NNDecimal(r["MAXBON_"]);
			COMISI_ = FuncionesComunes.NNDecimal(r["COMISI_"]);
		}
		catch (Exception)
		{
		}
	}

	public NEGOCIACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "NEGOCIACIONES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODART_", typeof(string));
		CODART_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("PRECIO_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("MAXBON_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("COMISI_", typeof(decimal));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
