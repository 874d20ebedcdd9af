/*
 * Keeps one record both as properties and as a single-row table. The record has a short key, a
 * 40-character DESCRI_, a short, a decimal, an int, two DateTime columns and three flags. The
 * constructor runs Nueva to define the columns and the key. SetTable replaces the rows with one
 * built from the properties. SetProperty reads a row back and stops silently at the first column
 * it cannot read.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class LISTAPRECIOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string DESCRI_ { get; set; }

	public short CATEGO_ { get; set; }

	public decimal FACTOR_ { get; set; }

	public int DIAVEN_ { get; set; }

	public bool FACSUB_ { get; set; }

	public DateTime VALDES_ { get; set; }

	public DateTime VALHAS_ { get; set; }

	public bool EXCLUS_ { get; set; }

	public bool SOLOPRE_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// DESCRI_ is the only string column, and Left gets its MaxLength of 40.
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 40);
		row["CATEGO_"] = CATEGO_;
		row["FACTOR_"] = FACTOR_;
		row["DIAVEN_"] = DIAVEN_;
		row["FACSUB_"] = FACSUB_;
		// VALDES_ and VALHAS_ default to DateTime.MinValue and are written here exactly as they
		// are; nothing here compares the two.
		row["VALDES_"] = VALDES_;
		row["VALHAS_"] = VALHAS_;
		row["EXCLUS_"] = EXCLUS_;
		row["SOLOPRE_"] = SOLOPRE_;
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
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			CATEGO_ = FuncionesComunes.NNInt16(r["CATEGO_"]);
			FACTOR_ = FuncionesComunes.NNDecimal(r["FACTOR_"]);
			DIAVEN_ = FuncionesComunes.NNInt32(r["DIAVEN_"]);
			FACSUB_ = FuncionesComunes.NNBoolean(r["FACSUB_"]);
			// If VALDES_ cannot be read, the six properties before it already hold the new row's
			// values. VALDES_ and the three after it keep their old ones.
			VALDES_ = FuncionesComunes.NNDateTime(r["VALDES_"]);
			VALHAS_ = FuncionesComunes.NNDateTime(r["VALHAS_"]);
			EXCLUS_ = FuncionesComunes.NNBoolean(r["EXCLUS_"]);
			SOLOPRE_ = FuncionesComunes.NNBoolean(r["SOLOPRE_"]);
		}
		catch (Exception)
		{
		}
	}

	public LISTAPRECIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "LISTAPRECIOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn2.MaxLength = 40;
		DESCRI_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CATEGO_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("FACTOR_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("DIAVEN_", typeof(int));
		DataColumn dataColumn6 = base.Columns.Add("FACSUB_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("VALDES_", typeof(DateTime));
		DataColumn dataColumn8 = base.Columns.Add("VALHAS_", typeof(DateTime));
		DataColumn dataColumn9 = base.Columns.Add("EXCLUS_", typeof(bool));
		DataColumn dataColumn10 = base.Columns.Add("SOLOPRE_", typeof(bool));
		// Only NUMERO_ refuses null, both through its own setting and through the key, which also
		// keeps it unique.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
