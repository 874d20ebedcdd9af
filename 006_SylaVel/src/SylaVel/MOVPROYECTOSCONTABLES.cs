/*
 * Maps one link between a PROYEC_ and an ASIENT_ number to a one-row DataTable and back. Both
 * columns are required and together form the key.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVPROYECTOSCONTABLES : Tabla
{
	public int PROYEC_ { get; set; }
	public int ASIENT_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.PROYEC_] = PROYEC_;
		newrow[d.ASIENT_] = ASIENT_;
		Rows.Add(newrow);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = Rows[0];
			}
			PROYEC_ = FuncionesComunes.NNInt32(r[d.PROYEC_]);
			ASIENT_ = FuncionesComunes.NNInt32(r[d.ASIENT_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVPROYECTOSCONTABLES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVPROYECTOSCONTABLES;
		DataColumn dataColumn = Columns.Add(d.PROYEC_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.CodigoProyec;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.ASIENT_, Type.GetType(d.System_Int32));
		dataColumn2.Caption = d.Asiento;
		dataColumn2.AllowDBNull = false;
		// The key is the pair, so one PROYEC_ may appear with many ASIENT_ values. Because
		// SetTable clears first, a duplicate pair can only arise from rows added elsewhere.
		base.PrimaryKey = new DataColumn[2]
		{
			Columns[d.PROYEC_],
			Columns[d.ASIENT_]
		};
		// Both columns carry metadata entries, ClaveAuto on ASIENT_ and ClaveForaneaProyecto on
		// PROYEC_, that this class records but never reads.
		Columns[d.ASIENT_].ExtendedProperties.Add(d.ClaveAuto, d.ASIENT_);
		Columns[d.PROYEC_].ExtendedProperties.Add(d.ClaveForaneaProyecto, d.NUMERO_);
	}
}
