/*
 * Same pattern as the per-MARCA_ table, but keyed on CUENTA_ and a short RUBRO_. The constructor
 * runs Nueva, SetTable rebuilds the single row from the three properties, and SetProperty reads a
 * row back, or row 0 when passed null. Any exception in SetProperty is absorbed.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class BENEFICIO_X_RUBRO : Tabla
{
	public int CUENTA_ { get; set; }

	public short RUBRO_ { get; set; }

	public decimal BENEFI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾆븮_] = CUENTA_;
		// RUBRO_ is a short here, where MARCA_ in the sibling table is an int, so SetProperty
		// reads it with NNInt16.
		row[d.꾆픽_] = RUBRO_;
		row[d.꾆픴_] = BENEFI_;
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
			CUENTA_ = FuncionesComunes.NNInt32(r[d.꾆븮_]);
			RUBRO_ = FuncionesComunes.NNInt16(r[d.꾆픽_]);
			BENEFI_ = FuncionesComunes.NNDecimal(r[d.꾆픴_]);
		}
		catch (Exception)
		{
		}
	}

	public BENEFICIO_X_RUBRO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾔핂_;
		DataColumn dataColumn = base.Columns.Add(d.꾆븮_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꾆븤_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾆픽_, Type.GetType(d.꾊꿑_));
		dataColumn2.Caption = d.꾆픯_;
		dataColumn2.AllowDBNull = false;
		base.Columns.Add(d.꾆픴_, Type.GetType(d.꾉꾖_)).Caption = d.꾔핁_;
		// Each CUENTA_/RUBRO_ pair may appear only once; repeating one in this table throws
		// ConstraintException.
		base.PrimaryKey = new DataColumn[2] { base.Columns[d.꾆븮_], base.Columns[d.꾆픽_] };
		base.Columns[d.꾆븮_].ExtendedProperties.Add(d.꾆븯_, d.꾉븦_);
		// RUBRO_ carries key d.꾔핀_ with the value d.꾎네_, the NUMERO_ column name used by other
		// tables here.
		base.Columns[d.꾆픽_].ExtendedProperties.Add(d.꾔핀_, d.꾎네_);
	}
}
