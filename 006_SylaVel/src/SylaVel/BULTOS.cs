/*
 * Stores one record keyed by NUMINT_, holding a date, a TimeSpan, a short, a decimal and a text of
 * up to 100 characters. It lives both as properties and as a one-row table whose schema Nueva
 * builds in the constructor. SetTable replaces the row with the current properties, and
 * SetProperty loads them from a given row, or from row 0 when r is null, swallowing any exception.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class BULTOS : Tabla
{
	public int NUMINT_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public short RESPON_ { get; set; }

	public decimal PESO_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾉비_] = NUMINT_;
		row[d.꿂헕_] = FECHA_;
		// The time of day is a TimeSpan in its own column, separate from the FECHA_ date, and
		// SetProperty reads it back with NNTimeSpan.
		row[d.꾋픝_] = HORA_;
		row[d.꾒픞_] = RESPON_;
		row[d.꾋픗_] = PESO_;
		// The 100 must match OBSERV_'s MaxLength in Nueva, because a longer string stored in the
		// column throws ArgumentException.
		row[d.꿂휵_] = FuncionesComunes.Left(OBSERV_, 100);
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
			NUMINT_ = FuncionesComunes.NNInt32(r[d.꾉비_]);
			FECHA_ = FuncionesComunes.NNDateTime(r[d.꿂헕_]);
			HORA_ = FuncionesComunes.NNTimeSpan(r[d.꾋픝_]);
			RESPON_ = FuncionesComunes.NNInt16(r[d.꾒픞_]);
			PESO_ = FuncionesComunes.NNDecimal(r[d.꾋픗_]);
			OBSERV_ = FuncionesComunes.NNString(r[d.꿂휵_]);
		}
		catch (Exception)
		{
		}
	}

	public BULTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾆풝_;
		DataColumn dataColumn = base.Columns.Add(d.꾉비_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꾗픈_;
		dataColumn.AllowDBNull = false;
		// Only NUMINT_ is non-null, both explicitly and through the primary key. The other five
		// columns accept DBNull in rows from elsewhere, though SetTable always fills them.
		base.Columns.Add(d.꿂헕_, Type.GetType(d.꾊꾬_)).Caption = d.꾗픓_;
		base.Columns.Add(d.꾋픝_, Type.GetType(d.꾒꾔_)).Caption = d.꾗픖_;
		base.Columns.Add(d.꾒픞_, Type.GetType(d.꾊꿑_)).Caption = d.꾅핓_;
		base.Columns.Add(d.꾋픗_, Type.GetType(d.꾉꾖_)).Caption = d.꾕픡_;
		DataColumn dataColumn2 = base.Columns.Add(d.꿂휵_, Type.GetType(d.꾌꾆_));
		dataColumn2.Caption = d.꾗픝_;
		dataColumn2.MaxLength = 100;
		OBSERV_ = d.꾌뭊_;
		base.PrimaryKey = new DataColumn[1] { base.Columns[d.꾉비_] };
		// RESPON_ is tagged with key d.꾗픅_ and the value d.꾎네_, the NUMERO_ column name in other
		// tables here.
		base.Columns[d.꾒픞_].ExtendedProperties.Add(d.꾗픅_, d.꾎네_);
	}
}
