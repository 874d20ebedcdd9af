/*
 * Moves one record between properties and a single-row table. The record holds an int key, two
 * short columns, a flag and three text columns whose MaxLength values are 100, 1024 and 10240.
 * Nueva, called from the constructor, builds the columns with those lengths. SetTable writes the
 * properties as the only row, and SetProperty reads them back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class INDICADORES : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short TIPO_ { get; set; }

	public string DESCRI_ { get; set; }

	public short FRECUE_ { get; set; }

	public bool PARADO_ { get; set; }

	public string QUERY_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		row["TIPO_"] = TIPO_;
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 1024);
		row["FRECUE_"] = FRECUE_;
		row["PARADO_"] = PARADO_;
		// QUERY_ gets 10240, the same as its MaxLength. Left's length and the column's MaxLength
		// must stay equal, or a longer value makes the assignment throw.
		row["QUERY_"] = FuncionesComunes.Left(QUERY_, 10240);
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
				// A null argument with no rows makes Rows[0] throw, and the catch then leaves
				// every property unchanged.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			FRECUE_ = FuncionesComunes.NNInt16(r["FRECUE_"]);
			PARADO_ = FuncionesComunes.NNBoolean(r["PARADO_"]);
			QUERY_ = FuncionesComunes.NNString(r["QUERY_"]);
		}
		catch (Exception)
		{
		}
	}

	public INDICADORES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "INDICADORES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 100;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("TIPO_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn4.MaxLength = 1024;
		DESCRI_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("FRECUE_", typeof(short));
		DataColumn dataColumn6 = base.Columns.Add("PARADO_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("QUERY_", typeof(string));
		dataColumn7.MaxLength = 10240;
		QUERY_ = string.Empty;
		// Only NUMERO_ refuses null, and the key makes it unique as well.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
