/*
 * Holds one SERIALES record as eleven properties and moves it to and from a single-row table keyed
 * by NUMINT_. The constructor builds the columns, caps the five text columns at 100, 20 or 40
 * characters, and seeds those properties with empty strings. SetTable rebuilds the only row from
 * the properties, and SetProperty copies a row's values back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class SERIALES : Tabla
{
	public int NUMINT_ { get; set; }

	public string SERIAL_ { get; set; }

	public string CODART_ { get; set; }

	public int PROVEE_ { get; set; }

	public short GTACOM_ { get; set; }

	public short GTAVTA_ { get; set; }

	public bool ESLOTE_ { get; set; }

	public string LOTE_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public string GTIN_ { get; set; }

	public string SERART_ { get; set; }

	public override void SetTable()
	{
		// Without this clear, a second call would add another row, which could clash on the
		// NUMINT_ key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		// Each Left length matches the column's MaxLength: 100 for SERIAL_, 20 for CODART_, and 40
		// for LOTE_, GTIN_ and SERART_.
		row["SERIAL_"] = FuncionesComunes.Left(SERIAL_, 100);
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["PROVEE_"] = PROVEE_;
		row["GTACOM_"] = GTACOM_;
		row["GTAVTA_"] = GTAVTA_;
		row["ESLOTE_"] = ESLOTE_;
		row["LOTE_"] = FuncionesComunes.Left(LOTE_, 40);
		// FECVEN_ allows nulls, but the property is a non-nullable DateTime, so an unset value is
		// written as default(DateTime) rather than left empty.
		row["FECVEN_"] = FECVEN_;
		row["GTIN_"] = FuncionesComunes.Left(GTIN_, 40);
		row["SERART_"] = FuncionesComunes.Left(SERART_, 40);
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
			// Values are read in column order; if any conversion throws, the properties already
			// assigned hold the new row's data and the rest keep the old.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			SERIAL_ = FuncionesComunes.NNString(r["SERIAL_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			PROVEE_ = FuncionesComunes.NNInt32(r["PROVEE_"]);
			GTACOM_ = FuncionesComunes.NNInt16(r["GTACOM_"]);
			GTAVTA_ = FuncionesComunes.NNInt16(r["GTAVTA_"]);
			ESLOTE_ = FuncionesComunes.NNBoolean(r["ESLOTE_"]);
			LOTE_ = FuncionesComunes.NNString(r["LOTE_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			GTIN_ = FuncionesComunes.NNString(r["GTIN_"]);
			SERART_ = FuncionesComunes.NNString(r["SERART_"]);
		}
		catch (Exception)
		{
		}
	}

	public SERIALES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "SERIALES";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("SERIAL_", typeof(string));
		dataColumn2.MaxLength = 100;
		SERIAL_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODART_", typeof(string));
		dataColumn3.MaxLength = 20;
		CODART_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("PROVEE_", typeof(int));
		DataColumn dataColumn5 = base.Columns.Add("GTACOM_", typeof(short));
		DataColumn dataColumn6 = base.Columns.Add("GTAVTA_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("ESLOTE_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("LOTE_", typeof(string));
		dataColumn8.MaxLength = 40;
		LOTE_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn10 = base.Columns.Add("GTIN_", typeof(string));
		dataColumn10.MaxLength = 40;
		GTIN_ = string.Empty;
		DataColumn dataColumn11 = base.Columns.Add("SERART_", typeof(string));
		dataColumn11.MaxLength = 40;
		SERART_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
