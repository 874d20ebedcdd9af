/*
 * Carries one PRECIOS_X_LISTAPRE entry as properties and converts it to and from a single-row
 * table whose key combines LISTA_, CODART_ and FECVIG_. The constructor lays out the columns and
 * key, SetTable rebuilds the lone row from the properties, and SetProperty copies a row's values
 * back. The three key columns are the only ones marked non-null, and the three text columns are
 * capped at 20 characters.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by LISTA_, CODART_, FECVIG_.
/// </summary>
public class PRECIOS_X_LISTAPRE : Tabla
{
	public short LISTA_ { get; set; }

	public string CODART_ { get; set; }

	public decimal PRECIO_ { get; set; }

	public decimal COMISI_ { get; set; }

	public decimal MAXBON_ { get; set; }

	public DateTime FECVIG_ { get; set; }

	public string STRBON_ { get; set; }

	public decimal BONIFI_ { get; set; }

	public string STRUTI_ { get; set; }

	public decimal PORUTI_ { get; set; }

	public override void SetTable()
	{
		// Clearing means the composite key is only ever checked against the single row this call
		// adds.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["LISTA_"] = LISTA_;
		// CODART_, STRBON_ and STRUTI_ pass through Left with 20, matching each column's
		// MaxLength, because the table refuses longer strings.
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["PRECIO_"] = PRECIO_;
		row["COMISI_"] = COMISI_;
		row["MAXBON_"] = MAXBON_;
		// FECVIG_ is part of the key and non-null; a property that was never set still writes
		// default(DateTime) rather than leaving the column empty.
		row["FECVIG_"] = FECVIG_;
		row["STRBON_"] = FuncionesComunes.Left(STRBON_, 20);
		row["BONIFI_"] = BONIFI_;
		row["STRUTI_"] = FuncionesComunes.Left(STRUTI_, 20);
		row["PORUTI_"] = PORUTI_;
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
			LISTA_ = FuncionesComunes.NNInt16(r["LISTA_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			PRECIO_ = FuncionesComunes.NNDecimal(r["PRECIO_"]);
			COMISI_ = FuncionesComunes.NNDecimal(r["COMISI_"]);
			MAXBON_ = FuncionesComunes.NNDecimal(r["MAXBON_"]);
			FECVIG_ = FuncionesComunes.NNDateTime(r["FECVIG_"]);
			STRBON_ = FuncionesComunes.NNString(r["STRBON_"]);
			BONIFI_ = FuncionesComunes.NNDecimal(r["BONIFI_"]);
			STRUTI_ = FuncionesComunes.NNString(r["STRUTI_"]);
			PORUTI_ = FuncionesComunes.NNDecimal(r["PORUTI_"]);
		}
		catch (Exception)
		{
		}
	}

	public PRECIOS_X_LISTAPRE(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PRECIOS_X_LISTAPRE";
		DataColumn dataColumn = base.Columns.Add("LISTA_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CODART_", typeof(string));
		dataColumn2.MaxLength = 20;
		CODART_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("PRECIO_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("COMISI_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("MAXBON_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("FECVIG_", typeof(DateTime));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("STRBON_", typeof(string));
		dataColumn7.MaxLength = 20;
		STRBON_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("BONIFI_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("STRUTI_", typeof(string));
		dataColumn9.MaxLength = 20;
		STRUTI_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("PORUTI_", typeof(decimal));
		// With a three-column key, the same LISTA_ and CODART_ may appear in several rows as long
		// as FECVIG_ differs. For example, (1, "A", one date) and (1, "A", a later date) are
		// distinct keys.
		base.PrimaryKey = new DataColumn[3] { base.Columns["LISTA_"], base.Columns["CODART_"], base.Columns["FECVIG_"] };
	}
}
