/*
 * Mirrors one BANCOS record between three properties and a one-row table. The constructor builds
 * the columns through Nueva. SetTable rebuilds the single row from the properties, and SetProperty
 * copies a row back, using row 0 when given null; any exception stops that copy silently.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class BANCOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public int CUENTA_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾎네_] = NUMERO_;
		// The 40 here must equal the MaxLength of 40 set in Nueva, because a longer string in that
		// column throws ArgumentException.
		row[d.꾉븬_] = FuncionesComunes.Left(NOMBRE_, 40);
		row[d.꾆븮_] = CUENTA_;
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
			CUENTA_ = FuncionesComunes.NNInt32(r[d.꾆븮_]);
		}
		catch (Exception)
		{
		}
	}

	public BANCOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾆븨_;
		DataColumn dataColumn = base.Columns.Add(d.꾎네_, Type.GetType(d.꾊꿑_));
		dataColumn.Caption = d.꾊꼪_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾉븬_, Type.GetType(d.꾌꾆_));
		dataColumn2.Caption = d.꾊씅_;
		dataColumn2.MaxLength = 40;
		NOMBRE_ = d.꾌뭊_;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꾆븮_, Type.GetType(d.꾒꿉_));
		dataColumn3.Caption = d.꾆븤_;
		dataColumn3.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns[d.꾎네_] };
		// Tags CUENTA_ with the pair d.꾆븯_ / d.꾉븦_; both BENEFICIO tables put the same pair on
		// their CUENTA_ columns. Add throws if the key is already on the column, which is why
		// Nueva runs only once, from the constructor.
		base.Columns[d.꾆븮_].ExtendedProperties.Add(d.꾆븯_, d.꾉븦_);
	}
}
