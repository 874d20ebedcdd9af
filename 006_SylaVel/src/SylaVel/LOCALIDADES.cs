/*
 * Keeps one record with an int key, a NOMBRE_, a CODPOS_ of up to 10 characters and two shorts,
 * both as properties and as a single-row table. Nueva, run from the constructor, builds the
 * columns. SetTable writes the properties as the only row. SetProperty reads a row back, or the
 * first row when given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class LOCALIDADES : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CODPOS_ { get; set; }

	public short PROVIN_ { get; set; }

	public short PAIS_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// NOMBRE_ and CODPOS_ get 40 and 10 here, matching their MaxLength values in Nueva. A
		// longer string makes the assignment throw.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["CODPOS_"] = FuncionesComunes.Left(CODPOS_, 10);
		row["PROVIN_"] = PROVIN_;
		row["PAIS_"] = PAIS_;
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
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODPOS_ = FuncionesComunes.NNString(r["CODPOS_"]);
			PROVIN_ = FuncionesComunes.NNInt16(r["PROVIN_"]);
			PAIS_ = FuncionesComunes.NNInt16(r["PAIS_"]);
		}
		catch (Exception)
		{
		}
	}

	public LOCALIDADES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "LOCALIDADES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		// Besides the key, NOMBRE_, PROVIN_ and PAIS_ refuse null. SetTable always supplies them,
		// so this rule only takes effect for rows added some other way.
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CODPOS_", typeof(string));
		dataColumn3.MaxLength = 10;
		CODPOS_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("PROVIN_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("PAIS_", typeof(short));
		dataColumn5.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
