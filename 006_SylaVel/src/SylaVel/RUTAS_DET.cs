/*
 * Holds one detail line of a route. The constructor's Nueva makes NUMRUT_ and ORDEN_ non-null and
 * together the key, so a route number can repeat with different ORDEN_ values, while LOCALI_ stays
 * nullable. SetTable writes the properties as the single row, and SetProperty reads them back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Es el detalle de las rutas. Keyed by NUMRUT_ and ORDEN_.
/// </summary>
public class RUTAS_DET : Tabla
{
	public int NUMRUT_ { get; set; }

	public int ORDEN_ { get; set; }

	public int LOCALI_ { get; set; }

	public override void SetTable()
	{
		// Rows are cleared first so that only this row remains for SetProperty(null) to read.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMRUT_"] = NUMRUT_;
		row["ORDEN_"] = ORDEN_;
		row["LOCALI_"] = LOCALI_;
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
			NUMRUT_ = FuncionesComunes.NNInt32(r["NUMRUT_"]);
			ORDEN_ = FuncionesComunes.NNInt32(r["ORDEN_"]);
			LOCALI_ = FuncionesComunes.NNInt32(r["LOCALI_"]);
		}
		catch (Exception)
		{
		}
	}

	public RUTAS_DET(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "RUTAS_DET";
		DataColumn dataColumn = base.Columns.Add("NUMRUT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("ORDEN_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("LOCALI_", typeof(int));
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMRUT_"], base.Columns["ORDEN_"] };
	}
}
