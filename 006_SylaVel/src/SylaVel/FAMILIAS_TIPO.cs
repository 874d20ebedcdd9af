/*
 * Moves one record with a short key, a 40-character NOMBRE_ and two flags between properties and
 * the inherited table. Nueva, run by the constructor, defines the columns. SetTable writes the
 * properties as the table's only row, and SetProperty reads one back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class FAMILIAS_TIPO : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public bool BIDIRE_ { get; set; }

	public bool SINDES_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["BIDIRE_"] = BIDIRE_;
		row["SINDES_"] = SINDES_;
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
			// Assignments run in order. If reading BIDIRE_ throws, NUMERO_ and NOMBRE_ already
			// hold the new row's values while BIDIRE_ and SINDES_ keep their old ones.
			BIDIRE_ = FuncionesComunes.NNBoolean(r["BIDIRE_"]);
			SINDES_ = FuncionesComunes.NNBoolean(r["SINDES_"]);
		}
		catch (Exception)
		{
		}
	}

	public FAMILIAS_TIPO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "FAMILIAS_TIPO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("BIDIRE_", typeof(bool));
		DataColumn dataColumn4 = base.Columns.Add("SINDES_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
