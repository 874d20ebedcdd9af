/*
 * Links one NROPIC_ to one USUARI_. The constructor's Nueva makes both columns non-null and
 * together the key. SetTable replaces all rows with one row holding the pair, and SetProperty
 * reads the pair back from the given or first row.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NROPIC_, USUARI_.
/// </summary>
public class PICKING_USER : Tabla
{
	public int NROPIC_ { get; set; }

	public short USUARI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NROPIC_"] = NROPIC_;
		row["USUARI_"] = USUARI_;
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
			NROPIC_ = FuncionesComunes.NNInt32(r["NROPIC_"]);
			// USUARI_ is read with NNInt16 to fit its short property and column, while NROPIC_
			// uses NNInt32.
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
		}
		catch (Exception)
		{
		}
	}

	public PICKING_USER(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PICKING_USER";
		DataColumn dataColumn = base.Columns.Add("NROPIC_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("USUARI_", typeof(short));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NROPIC_"], base.Columns["USUARI_"] };
	}
}
