/*
 * Maps one MOVSERIALESNOCON record to a one-row DataTable and back. NOCONT_ and NROSER_ are
 * required and form the key, and CANTID_ is a decimal quantity that may be DBNull. SetProperty
 * falls back to the stored row when passed null and ignores any failure.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVSERIALESNOCON : Tabla
{
	public int NOCONT_ { get; set; }
	public int NROSER_ { get; set; }
	public decimal CANTID_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.NOCONT_] = NOCONT_;
		newrow[d.NROSER_] = NROSER_;
		newrow[d.CANTID_] = CANTID_;
		Rows.Add(newrow);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			// On an empty table Rows[0] throws, and the catch leaves NOCONT_, NROSER_ and CANTID_
			// unchanged.
			if (r == null)
			{
				r = Rows[0];
			}
			NOCONT_ = FuncionesComunes.NNInt32(r[d.NOCONT_]);
			NROSER_ = FuncionesComunes.NNInt32(r[d.NROSER_]);
			CANTID_ = FuncionesComunes.NNDecimal(r[d.CANTID_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVSERIALESNOCON(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVSERIALESNOCON;
		DataColumn dataColumn = Columns.Add(d.NOCONT_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.NUMERONOCONT;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.NROSER_, Type.GetType(d.System_Int32));
		dataColumn2.Caption = d.NUMEROSERIE;
		dataColumn2.AllowDBNull = false;
		Columns.Add(d.CANTID_, Type.GetType(d.XNumeric_12_2)).Caption = d.Cantidad;
		// The key is the pair, so each serial appears at most once per NOCONT_.
		base.PrimaryKey = new DataColumn[2]
		{
			Columns[d.NOCONT_],
			Columns[d.NROSER_]
		};
		// The metadata keys are TablaMaestroNoCon on NOCONT_ and ClaveForanea on NROSER_, and both
		// name d.NUMINT_. Nothing in this class reads them.
		Columns[d.NOCONT_].ExtendedProperties.Add(d.TablaMaestroNoCon, d.NUMINT_);
		Columns[d.NROSER_].ExtendedProperties.Add(d.ClaveForanea, d.NUMINT_);
	}
}
