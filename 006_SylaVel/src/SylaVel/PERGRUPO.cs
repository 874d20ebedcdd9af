/*
 * Holds one pair of a group and a use-case permission. Nueva, called by the constructor, creates
 * both key columns as non-null. SetTable writes the pair as the only row, and SetProperty loads it
 * back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Permisos de cada grupo de usuarios sobre los casos de uso. Keyed by GRUPO_ and CASOUS_.
/// </summary>
public class PERGRUPO : Tabla
{
	public short GRUPO_ { get; set; }

	public string CASOUS_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["GRUPO_"] = GRUPO_;
		row["CASOUS_"] = CASOUS_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			GRUPO_ = FuncionesComunes.NNInt16(r["GRUPO_"]);
			CASOUS_ = FuncionesComunes.NNString(r["CASOUS_"]);
		}
		catch (Exception)
		{
		}
	}

	public PERGRUPO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PERGRUPO";
		DataColumn dataColumn = base.Columns.Add("GRUPO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CASOUS_", typeof(string));
		// CASOUS_ starts as an empty string, which gives a non-null value to a column that rejects
		// nulls and is half of the key.
		CASOUS_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["GRUPO_"], base.Columns["CASOUS_"] };
	}
}
