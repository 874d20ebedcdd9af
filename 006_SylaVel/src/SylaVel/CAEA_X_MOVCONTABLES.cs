/*
 * Links a PERIODO_/ORDEN_ pair, which is the same pair of column names that keys CAEA, to an
 * ASIENT_ value, with an ESTADO_ short and a text of up to 4096 characters. Data moves between
 * properties and a one-row table. The constructor builds the schema through Nueva, SetTable writes
 * the single row, and SetProperty reads a row back, or row 0 on null, absorbing any exception.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class CAEA_X_MOVCONTABLES : Tabla
{
	public int PERIODO_ { get; set; }

	public short ORDEN_ { get; set; }

	public int ASIENT_ { get; set; }

	public short ESTADO_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꿒퀥_] = PERIODO_;
		row[d.꾉휺_] = ORDEN_;
		row[d.꾆픟_] = ASIENT_;
		row[d.꾒퀁_] = ESTADO_;
		// OBSERV_ shares its column name with BULTOS but allows 4096 characters here instead of
		// 100; this length matches the MaxLength set in Nueva.
		row[d.꿂휵_] = FuncionesComunes.Left(OBSERV_, 4096);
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
			PERIODO_ = FuncionesComunes.NNInt32(r[d.꿒퀥_]);
			ORDEN_ = FuncionesComunes.NNInt16(r[d.꾉휺_]);
			ASIENT_ = FuncionesComunes.NNInt32(r[d.꾆픟_]);
			ESTADO_ = FuncionesComunes.NNInt16(r[d.꾒퀁_]);
			OBSERV_ = FuncionesComunes.NNString(r[d.꿂휵_]);
		}
		catch (Exception)
		{
		}
	}

	public CAEA_X_MOVCONTABLES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꿒퀇_;
		DataColumn dataColumn = base.Columns.Add(d.꿒퀥_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꿒퀠_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾉휺_, Type.GetType(d.꾊꿑_));
		dataColumn2.Caption = d.꾋히_;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꾆픟_, Type.GetType(d.꾒꿉_));
		dataColumn3.Caption = d.꾋위_;
		dataColumn3.AllowDBNull = false;
		base.Columns.Add(d.꾒퀁_, Type.GetType(d.꾊꿑_)).Caption = d.꾕픳_;
		DataColumn dataColumn4 = base.Columns.Add(d.꿂휵_, Type.GetType(d.꾌꾆_));
		dataColumn4.Caption = d.꾗픝_;
		dataColumn4.MaxLength = 4096;
		OBSERV_ = d.꾌뭊_;
		// Three-column key: the same ASIENT_ may sit under several PERIODO_/ORDEN_ pairs, but each
		// full triple may appear only once.
		base.PrimaryKey = new DataColumn[3]
		{
			base.Columns[d.꿒퀥_],
			base.Columns[d.꾉휺_],
			base.Columns[d.꾆픟_]
		};
		// ASIENT_ gets key d.꿒큅_, while PERIODO_ and ORDEN_ both get key d.꿒큂_; each value is the
		// column's own name. The repeated key is allowed because each column has its own
		// ExtendedProperties.
		base.Columns[d.꾆픟_].ExtendedProperties.Add(d.꿒큅_, d.꾆픟_);
		base.Columns[d.꿒퀥_].ExtendedProperties.Add(d.꿒큂_, d.꿒퀥_);
		base.Columns[d.꾉휺_].ExtendedProperties.Add(d.꿒큂_, d.꾉휺_);
	}
}
