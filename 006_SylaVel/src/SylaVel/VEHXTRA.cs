using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Link table between TRANSPORTES and VEHICULOS with no columns besides the two keys. The primary key
/// is the pair NUMTRA plus NUMVEH, so the same pair can appear only once. A vehicle can still be linked
/// to several carriers, and a carrier to several vehicles. Both sides must exist in their tables
/// because of the two foreign keys. Keyed by NUMTRA_ and NUMVEH_.
/// </summary>
public class VEHXTRA : Tabla
{
	public int NUMTRA_ { get; set; }

	public short NUMVEH_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMTRA_"] = NUMTRA_;
		row["NUMVEH_"] = NUMVEH_;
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
			NUMTRA_ = FuncionesComunes.NNInt32(r["NUMTRA_"]);
			NUMVEH_ = FuncionesComunes.NNInt16(r["NUMVEH_"]);
		}
		catch (Exception)
		{
		}
	}

	public VEHXTRA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "VEHXTRA";
		DataColumn dataColumn = base.Columns.Add("NUMTRA_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMVEH_", typeof(short));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMTRA_"], base.Columns["NUMVEH_"] };
	}
}
