/*
 * Holds one BENEFI_ decimal for a CUENTA_/MARCA_ pair, both as properties and as a one-row table
 * keyed on that pair. The constructor runs Nueva to build the schema, and SetTable writes the
 * properties as the only row. SetProperty reads a row back, falling back to row 0 on null and
 * ending silently on any exception.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class BENEFICIO_X_MARCA : Tabla
{
	public int CUENTA_ { get; set; }

	public int MARCA_ { get; set; }

	public decimal BENEFI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾆븮_] = CUENTA_;
		row[d.꾊픺_] = MARCA_;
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
			MARCA_ = FuncionesComunes.NNInt32(r[d.꾊픺_]);
			BENEFI_ = FuncionesComunes.NNDecimal(r[d.꾆픴_]);
		}
		catch (Exception)
		{
		}
	}

	public BENEFICIO_X_MARCA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾔핆_;
		DataColumn dataColumn = base.Columns.Add(d.꾆븮_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꾆븤_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾊픺_, Type.GetType(d.꾒꿉_));
		dataColumn2.Caption = d.꾊픰_;
		dataColumn2.AllowDBNull = false;
		// BENEFI_ accepts DBNull, unlike the two key columns.
		base.Columns.Add(d.꾆픴_, Type.GetType(d.꾉꾖_)).Caption = d.꾔핁_;
		// Composite key: a CUENTA_ may appear with many MARCA_ values, but each pair may appear
		// only once.
		base.PrimaryKey = new DataColumn[2] { base.Columns[d.꾆븮_], base.Columns[d.꾊픺_] };
		base.Columns[d.꾆븮_].ExtendedProperties.Add(d.꾆븯_, d.꾉븦_);
		// The value d.꾎네_ is the string that BANCOS and CAJAS use as the name of their NUMERO_
		// column.
		base.Columns[d.꾊픺_].ExtendedProperties.Add(d.꾔핉_, d.꾎네_);
	}
}
