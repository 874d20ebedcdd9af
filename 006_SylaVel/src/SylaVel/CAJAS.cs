/*
 * Holds one CAJAS record, keyed by a short NUMERO_ and carrying a name, a UNINEG_ short and an
 * IDMEPA_ text. It exists as properties and as a one-row table. The constructor builds the columns
 * with Nueva, SetTable rebuilds the only row from the properties, and SetProperty copies a row
 * back, using row 0 when r is null and ending silently on any exception.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class CAJAS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short UNINEG_ { get; set; }

	public string IDMEPA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾎네_] = NUMERO_;
		row[d.꾉븬_] = FuncionesComunes.Left(NOMBRE_, 40);
		row[d.꾅품_] = UNINEG_;
		// IDMEPA_ is cut with 100 and NOMBRE_ with 40, each equal to the MaxLength set in Nueva,
		// since a longer value throws ArgumentException.
		row[d.꿒톹_] = FuncionesComunes.Left(IDMEPA_, 100);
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
			NUMERO_ = FuncionesComunes.NNInt16(r[d.꾎네_]);
			NOMBRE_ = FuncionesComunes.NNString(r[d.꾉븬_]);
			UNINEG_ = FuncionesComunes.NNInt16(r[d.꾅품_]);
			IDMEPA_ = FuncionesComunes.NNString(r[d.꿒톹_]);
		}
		catch (Exception)
		{
		}
	}

	public CAJAS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾏퓔_;
		DataColumn dataColumn = base.Columns.Add(d.꾎네_, Type.GetType(d.꾊꿑_));
		dataColumn.Caption = d.꾊꼪_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾉븬_, Type.GetType(d.꾌꾆_));
		dataColumn2.Caption = d.꾊씅_;
		dataColumn2.MaxLength = 40;
		NOMBRE_ = d.꾌뭊_;
		// NOMBRE_ must be non-null, while IDMEPA_ further down accepts DBNull.
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꾅품_, Type.GetType(d.꾊꿑_));
		dataColumn3.Caption = d.꾆픻_;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add(d.꿒톹_, Type.GetType(d.꾌꾆_));
		dataColumn4.Caption = d.꾏퓸_;
		dataColumn4.MaxLength = 100;
		IDMEPA_ = d.꾌뭊_;
		base.PrimaryKey = new DataColumn[1] { base.Columns[d.꾎네_] };
		// UNINEG_ is tagged with key d.꾆퓨_ and the value d.꾎네_, the string that names this table's
		// own NUMERO_ column.
		base.Columns[d.꾅품_].ExtendedProperties.Add(d.꾆퓨_, d.꾎네_);
	}
}
