/*
 * Maps one ASIENT_/VENDED_ pairing to a one-row DataTable and back. Both columns are required and
 * together form the key, so one ASIENT_ may list several VENDED_ values. SetProperty uses the
 * stored row when given null and swallows any failure.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVVENTAS : Tabla
{
	public int ASIENT_ { get; set; }
	public short VENDED_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.ASIENT_] = ASIENT_;
		newrow[d.VENDED_] = VENDED_;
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
			ASIENT_ = FuncionesComunes.NNInt32(r[d.ASIENT_]);
			// VENDED_ is Int16, matching the System_Int16 column Nueva creates.
			VENDED_ = FuncionesComunes.NNInt16(r[d.VENDED_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVVENTAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVVENTAS;
		DataColumn dataColumn = Columns.Add(d.ASIENT_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.Asiento;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.VENDED_, Type.GetType(d.System_Int16));
		dataColumn2.Caption = d.VENDEDORNUMERO;
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2]
		{
			Columns[d.ASIENT_],
			Columns[d.VENDED_]
		};
		// ClaveForaneaVendedor is recorded on VENDED_ and ClaveAuto on ASIENT_. Both are only
		// stored as metadata here.
		Columns[d.VENDED_].ExtendedProperties.Add(d.ClaveForaneaVendedor, d.NUMERO_);
		Columns[d.ASIENT_].ExtendedProperties.Add(d.ClaveAuto, d.ASIENT_);
	}
}
