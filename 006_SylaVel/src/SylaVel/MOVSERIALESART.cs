/*
 * Maps one pairing of a MOVART_ number with a NROSER_ number to a one-row DataTable and back. Both
 * columns are required and form a composite key. Nueva, run by the constructor, must define them
 * before SetTable or SetProperty use them.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVSERIALESART : Tabla
{
	public int MOVART_ { get; set; }
	public int NROSER_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.MOVART_] = MOVART_;
		newrow[d.NROSER_] = NROSER_;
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
			MOVART_ = FuncionesComunes.NNInt32(r[d.MOVART_]);
			NROSER_ = FuncionesComunes.NNInt32(r[d.NROSER_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVSERIALESART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVSERIALESART;
		DataColumn dataColumn = Columns.Add(d.MOVART_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.MOVARTNUMERO;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.NROSER_, Type.GetType(d.System_Int32));
		dataColumn2.Caption = d.NUMEROSERIE;
		dataColumn2.AllowDBNull = false;
		// The key is the pair, so one MOVART_ can hold many NROSER_ values, but the same pair
		// cannot appear twice.
		base.PrimaryKey = new DataColumn[2]
		{
			Columns[d.MOVART_],
			Columns[d.NROSER_]
		};
		// These are metadata entries, TablaMaestro on MOVART_ and ClaveForanea on NROSER_. Each
		// one points at a column name, and nothing here reads them.
		Columns[d.MOVART_].ExtendedProperties.Add(d.TablaMaestro, d.NUMERO_);
		Columns[d.NROSER_].ExtendedProperties.Add(d.ClaveForanea, d.NUMINT_);
	}
}
