/*
 * Keeps one CANTID_ value per CAJA_/TIPO_ pair, both as properties and as a one-row table keyed on
 * that pair. The constructor runs Nueva to build the columns. SetTable then writes the properties
 * as the only row, and SetProperty reads a row back, or row 0 when r is null; any exception in
 * SetProperty is absorbed.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class BILLETES : Tabla
{
	public int CAJA_ { get; set; }

	public short TIPO_ { get; set; }

	public short CANTID_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// All three columns are non-null, so each one has to be assigned before Rows.Add or the
		// add fails.
		row[d.꾏평_] = CAJA_;
		row[d.꾉픩_] = TIPO_;
		row[d.꾋픪_] = CANTID_;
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
			CAJA_ = FuncionesComunes.NNInt32(r[d.꾏평_]);
			TIPO_ = FuncionesComunes.NNInt16(r[d.꾉픩_]);
			CANTID_ = FuncionesComunes.NNInt16(r[d.꾋픪_]);
		}
		catch (Exception)
		{
		}
	}

	public BILLETES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾏픳_;
		DataColumn dataColumn = base.Columns.Add(d.꾏평_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꾏픟_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾉픩_, Type.GetType(d.꾊꿑_));
		dataColumn2.Caption = d.꾏픿_;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꾋픪_, Type.GetType(d.꾊꿑_));
		dataColumn3.Caption = d.꾏씀_;
		dataColumn3.AllowDBNull = false;
		// CAJA_ and TIPO_ form the key; CANTID_ is the only column outside it.
		base.PrimaryKey = new DataColumn[2] { base.Columns[d.꾏평_], base.Columns[d.꾉픩_] };
		// CAJA_ gets the pair d.꾗프_ / d.꾗픔_. TIPO_ gets d.꾏픻_ mapped to d.꾎네_, which is the
		// NUMERO_ column name in CAJAS.
		base.Columns[d.꾏평_].ExtendedProperties.Add(d.꾗프_, d.꾗픔_);
		base.Columns[d.꾉픩_].ExtendedProperties.Add(d.꾏픻_, d.꾎네_);
	}
}
