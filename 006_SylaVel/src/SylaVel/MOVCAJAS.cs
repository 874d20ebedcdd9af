/*
 * Holds one MOVCAJAS movement, keyed by NROMOV_, as 23 typed properties and moves it to and from a
 * single-row DataTable. The constructor runs Nueva, which names the table, adds each column with
 * its CLR type and seeds the three string properties with empty strings. SetTable discards
 * whatever rows the table holds and writes one row from the properties. SetProperty copies a row
 * back, taking each value through the FuncionesComunes helper whose name matches the property's
 * type. Nothing here computes one amount from another: IMPORTE_, IMPORTEPESOS_ and the CMONE and
 * COTRAS values are stored exactly as set.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NROMOV_.
/// </summary>
public class MOVCAJAS : Tabla
{
	public int NROMOV_ { get; set; }

	public short NROCAJ_ { get; set; }

	public short TIPCAJ_ { get; set; }

	public short USUARI_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public DateTime FECAPE_ { get; set; }

	/// <summary>
	/// Times are kept apart from dates. HORAPE_ and HORCIE_ are TimeSpan columns beside the
	/// DateTime columns FECAPE_ and FECCIE_, so any combined moment must be formed by the caller.
	/// </summary>
	public TimeSpan HORAPE_ { get; set; }

	public DateTime FECCIE_ { get; set; }

	public TimeSpan HORCIE_ { get; set; }

	public int ARQUEO_ { get; set; }

	public short CRITARIO_ { get; set; }

	public decimal IMPORTE_ { get; set; }

	public decimal IMPORTEPESOS_ { get; set; }

	public int MONEDACAJ_ { get; set; }

	public string CODCAJA_ { get; set; }

	public string DETALLE_ { get; set; }

	public string REFAUXILIAR1_ { get; set; }

	public decimal CMONE1_ { get; set; }

	public decimal CMONE2_ { get; set; }

	public decimal CMONE1X2_ { get; set; }

	public decimal CMONE2X2_ { get; set; }

	public decimal COTRAS_ { get; set; }

	public decimal COTRASX2_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// Only NROMOV_ refuses DBNull in the schema. Every other value column still receives a
		// concrete value here because the properties are non-nullable: 0 for numbers,
		// TimeSpan.Zero for the times and DateTime.MinValue for unset dates.
		row["NROMOV_"] = NROMOV_;
		row["NROCAJ_"] = NROCAJ_;
		row["TIPCAJ_"] = TIPCAJ_;
		row["USUARI_"] = USUARI_;
		row["FECHA_"] = FECHA_;
		row["FECAPE_"] = FECAPE_;
		row["HORAPE_"] = HORAPE_;
		row["FECCIE_"] = FECCIE_;
		row["HORCIE_"] = HORCIE_;
		row["ARQUEO_"] = ARQUEO_;
		row["CRITARIO_"] = CRITARIO_;
		row["IMPORTE_"] = IMPORTE_;
		row["IMPORTEPESOS_"] = IMPORTEPESOS_;
		row["MONEDACAJ_"] = MONEDACAJ_;
		// The string properties are written without a null guard or length cut. Nueva gives them
		// empty strings, and their columns set no MaxLength, so any length is accepted.
		row["CODCAJA_"] = CODCAJA_;
		row["DETALLE_"] = DETALLE_;
		row["REFAUXILIAR1_"] = REFAUXILIAR1_;
		row["CMONE1_"] = CMONE1_;
		row["CMONE2_"] = CMONE2_;
		row["CMONE1X2_"] = CMONE1X2_;
		row["CMONE2X2_"] = CMONE2X2_;
		row["COTRAS_"] = COTRAS_;
		row["COTRASX2_"] = COTRASX2_;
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
			// The catch stops the sequence midway. For example, a missing HORAPE_ column leaves
			// NROMOV_ through FECAPE_ updated from the new row and HORAPE_ onward still holding
			// their old values, a mix of two records.
			NROMOV_ = FuncionesComunes.NNInt32(r["NROMOV_"]);
			NROCAJ_ = FuncionesComunes.NNInt16(r["NROCAJ_"]);
			TIPCAJ_ = FuncionesComunes.NNInt16(r["TIPCAJ_"]);
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			FECAPE_ = FuncionesComunes.NNDateTime(r["FECAPE_"]);
			// HORAPE_ and HORCIE_ go through NNTimeSpan, matching their TimeSpan columns, while
			// the four dates next to them use NNDateTime.
			HORAPE_ = FuncionesComunes.NNTimeSpan(r["HORAPE_"]);
			FECCIE_ = FuncionesComunes.NNDateTime(r["FECCIE_"]);
			HORCIE_ = FuncionesComunes.NNTimeSpan(r["HORCIE_"]);
			ARQUEO_ = FuncionesComunes.NNInt32(r["ARQUEO_"]);
			CRITARIO_ = FuncionesComunes.NNInt16(r["CRITARIO_"]);
			IMPORTE_ = FuncionesComunes.NNDecimal(r["IMPORTE_"]);
			IMPORTEPESOS_ = FuncionesComunes.NNDecimal(r["IMPORTEPESOS_"]);
			MONEDACAJ_ = FuncionesComunes.NNInt32(r["MONEDACAJ_"]);
			CODCAJA_ = FuncionesComunes.NNString(r["CODCAJA_"]);
			DETALLE_ = FuncionesComunes.NNString(r["DETALLE_"]);
			REFAUXILIAR1_ = FuncionesComunes.NNString(r["REFAUXILIAR1_"]);
			CMONE1_ = FuncionesComunes.NNDecimal(r["CMONE1_"]);
			CMONE2_ = FuncionesComunes.NNDecimal(r["CMONE2_"]);
			CMONE1X2_ = FuncionesComunes.NNDecimal(r["CMONE1X2_"]);
			CMONE2X2_ = FuncionesComunes.NNDecimal(r["CMONE2X2_"]);
			COTRAS_ = FuncionesComunes.NNDecimal(r["COTRAS_"]);
			COTRASX2_ = FuncionesComunes.NNDecimal(r["COTRASX2_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVCAJAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVCAJAS";
		DataColumn dataColumn = base.Columns.Add("NROMOV_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NROCAJ_", typeof(short));
		DataColumn dataColumn3 = base.Columns.Add("TIPCAJ_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("USUARI_", typeof(short));
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("FECAPE_", typeof(DateTime));
		DataColumn dataColumn7 = base.Columns.Add("HORAPE_", typeof(TimeSpan));
		DataColumn dataColumn8 = base.Columns.Add("FECCIE_", typeof(DateTime));
		DataColumn dataColumn9 = base.Columns.Add("HORCIE_", typeof(TimeSpan));
		DataColumn dataColumn10 = base.Columns.Add("ARQUEO_", typeof(int));
		DataColumn dataColumn11 = base.Columns.Add("CRITARIO_", typeof(short));
		// The amount columns set no precision or scale, so each decimal is stored with whatever
		// digits the property holds.
		DataColumn dataColumn12 = base.Columns.Add("IMPORTE_", typeof(decimal));
		DataColumn dataColumn13 = base.Columns.Add("IMPORTEPESOS_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("MONEDACAJ_", typeof(int));
		DataColumn dataColumn15 = base.Columns.Add("CODCAJA_", typeof(string));
		CODCAJA_ = string.Empty;
		DataColumn dataColumn16 = base.Columns.Add("DETALLE_", typeof(string));
		DETALLE_ = string.Empty;
		DataColumn dataColumn17 = base.Columns.Add("REFAUXILIAR1_", typeof(string));
		REFAUXILIAR1_ = string.Empty;
		DataColumn dataColumn18 = base.Columns.Add("CMONE1_", typeof(decimal));
		DataColumn dataColumn19 = base.Columns.Add("CMONE2_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("CMONE1X2_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("CMONE2X2_", typeof(decimal));
		DataColumn dataColumn22 = base.Columns.Add("COTRAS_", typeof(decimal));
		DataColumn dataColumn23 = base.Columns.Add("COTRASX2_", typeof(decimal));
		// Only NROMOV_ must be unique; NROCAJ_, USUARI_ and every other column may repeat across
		// rows.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NROMOV_"] };
	}
}
