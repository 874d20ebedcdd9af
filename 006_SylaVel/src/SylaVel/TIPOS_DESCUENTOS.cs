/*
 * Holds one TIPOS_DESCUENTOS record as eight typed properties mirrored by a single-row table. The
 * constructor calls Nueva to build the columns, the length limits and the NUMERO_ key. SetTable
 * replaces the table's content with one row built from the properties, and SetProperty fills the
 * properties from a given row or from the first one.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class TIPOS_DESCUENTOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DESCRI_ { get; set; }

	public string COLOR_ { get; set; }

	public bool DESACT_ { get; set; }

	public bool ENGRUPO_ { get; set; }

	public bool CTRVIG_ { get; set; }

	public bool SUMCOB_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		// The Left limits here, 40, 4096 and 10, match the MaxLength values Nueva sets. A string
		// longer than a column's MaxLength would make the row assignment throw.
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 4096);
		row["COLOR_"] = FuncionesComunes.Left(COLOR_, 10);
		row["DESACT_"] = DESACT_;
		row["ENGRUPO_"] = ENGRUPO_;
		row["CTRVIG_"] = CTRVIG_;
		row["SUMCOB_"] = SUMCOB_;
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
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			COLOR_ = FuncionesComunes.NNString(r["COLOR_"]);
			// Assignments run in column order. If r lacks a column, say DESACT_, then NUMERO_
			// through COLOR_ already hold the new row's values when the exception is swallowed,
			// and the four flags keep their old ones.
			DESACT_ = FuncionesComunes.NNBoolean(r["DESACT_"]);
			ENGRUPO_ = FuncionesComunes.NNBoolean(r["ENGRUPO_"]);
			CTRVIG_ = FuncionesComunes.NNBoolean(r["CTRVIG_"]);
			SUMCOB_ = FuncionesComunes.NNBoolean(r["SUMCOB_"]);
		}
		catch (Exception)
		{
		}
	}

	public TIPOS_DESCUENTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TIPOS_DESCUENTOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn3.MaxLength = 4096;
		DESCRI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("COLOR_", typeof(string));
		dataColumn4.MaxLength = 10;
		COLOR_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("DESACT_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("ENGRUPO_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("CTRVIG_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("SUMCOB_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
