/*
 * Holds one user's enabled flag for one use case. The constructor builds three non-null columns
 * keyed by NUMERO_ and CASOUS_. SetTable writes the properties as the table's only row, and
 * SetProperty reads them back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Permisos de cada usuario sobre los casos de uso. Keyed by the user (column NUMERO_, property USUARI_) and CASOUS_.
/// </summary>
public class PERUSUARIOS : Tabla
{
	public short USUARI_ { get; set; }

	public string CASOUS_ { get; set; }

	public bool HABILI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// The user number is stored in the column named NUMERO_, and SetProperty reads it from
		// there, so renaming either side alone breaks the round trip.
		row["NUMERO_"] = USUARI_;
		row["CASOUS_"] = CASOUS_;
		row["HABILI_"] = HABILI_;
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
			USUARI_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			CASOUS_ = FuncionesComunes.NNString(r["CASOUS_"]);
			HABILI_ = FuncionesComunes.NNBoolean(r["HABILI_"]);
		}
		catch (Exception)
		{
		}
	}

	public PERUSUARIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PERUSUARIOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CASOUS_", typeof(string));
		CASOUS_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("HABILI_", typeof(bool));
		dataColumn3.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMERO_"], base.Columns["CASOUS_"] };
	}
}
