/*
 * Holds one B2B_SESIONES record twice: as typed properties and as a table of exactly one row with
 * a matching column for each property. The constructor runs Nueva once to build the schema. After
 * that, SetTable replaces the table's contents with a row built from the properties, and
 * SetProperty copies a row back into the properties. Both methods and Nueva name columns with the
 * same TextosTablas strings, so a column change has to be made in all three places.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class B2B_SESIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public DateTime INICIO_ { get; set; }

	public DateTime ULTIMO_ { get; set; }

	public short TIPUSU_ { get; set; }

	public int USUARI_ { get; set; }

	public int CTACTE_ { get; set; }

	public short VENDED_ { get; set; }

	public string DISPOS_ { get; set; }

	public string NAVEGA_ { get; set; }

	public string IP_ { get; set; }

	public string ORIGEN_ { get; set; }

	public short PANTAL_ { get; set; }

	public short BUSQUE_ { get; set; }

	public short VISTOS_ { get; set; }

	public short AGREGA_ { get; set; }

	public short PEDIDOS_ { get; set; }

	public decimal TOTAL_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at exactly one row, so the NUMERO_ key cannot collide
		// with a row left by an earlier call, and SetProperty(null) reads back the row written
		// here.
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꾎네_] = NUMERO_;
		row[d.꾙픘_] = INICIO_;
		row[d.꾅펋_] = ULTIMO_;
		row[d.꾅픰_] = TIPUSU_;
		row[d.꾗픱_] = USUARI_;
		row[d.꾅픎_] = CTACTE_;
		row[d.꾅픾_] = VENDED_;
		// Each length given to Left matches the MaxLength that Nueva sets on the same column (3,
		// 60, 45, 80). A string longer than MaxLength makes the row assignment throw
		// ArgumentException, so change both numbers together.
		row[d.꾅핑_] = FuncionesComunes.Left(DISPOS_, 3);
		row[d.꾅픸_] = FuncionesComunes.Left(NAVEGA_, 60);
		row[d.꾅픲_] = FuncionesComunes.Left(IP_, 45);
		row[d.꾅픳_] = FuncionesComunes.Left(ORIGEN_, 80);
		row[d.꾅핖_] = PANTAL_;
		row[d.꾅픹_] = BUSQUE_;
		row[d.꾅픚_] = VISTOS_;
		row[d.꾅픝_] = AGREGA_;
		row[d.꾅픥_] = PEDIDOS_;
		row[d.꾕픷_] = TOTAL_;
		// Rows.Add checks the non-null columns and the primary key. Every column is assigned
		// above, so the non-null columns are satisfied.
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		// Any exception ends the copy with nothing reported. If r is null and the table is empty,
		// Rows[0] throws before any property changes. A failure partway through leaves the earlier
		// properties updated and the later ones as they were.
		try
		{
			// A null argument means "read the table's own first row", which is the row SetTable
			// writes.
			if (r == null)
			{
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r[d.꾎네_]);
			INICIO_ = FuncionesComunes.NNDateTime(r[d.꾙픘_]);
			ULTIMO_ = FuncionesComunes.NNDateTime(r[d.꾅펋_]);
			TIPUSU_ = FuncionesComunes.NNInt16(r[d.꾅픰_]);
			USUARI_ = FuncionesComunes.NNInt32(r[d.꾗픱_]);
			CTACTE_ = FuncionesComunes.NNInt32(r[d.꾅픎_]);
			VENDED_ = FuncionesComunes.NNInt16(r[d.꾅픾_]);
			DISPOS_ = FuncionesComunes.NNString(r[d.꾅핑_]);
			NAVEGA_ = FuncionesComunes.NNString(r[d.꾅픸_]);
			IP_ = FuncionesComunes.NNString(r[d.꾅픲_]);
			ORIGEN_ = FuncionesComunes.NNString(r[d.꾅픳_]);
			PANTAL_ = FuncionesComunes.NNInt16(r[d.꾅핖_]);
			BUSQUE_ = FuncionesComunes.NNInt16(r[d.꾅픹_]);
			VISTOS_ = FuncionesComunes.NNInt16(r[d.꾅픚_]);
			AGREGA_ = FuncionesComunes.NNInt16(r[d.꾅픝_]);
			PEDIDOS_ = FuncionesComunes.NNInt16(r[d.꾅픥_]);
			TOTAL_ = FuncionesComunes.NNDecimal(r[d.꾕픷_]);
		}
		catch (Exception)
		{
		}
	}

	public B2B_SESIONES(Entorno ENr)
		: base(ENr)
	{
		// Nueva runs after the base constructor, so every column exists before SetTable or
		// SetProperty indexes a row by column name.
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = d.꾅픈_;
		DataColumn dataColumn = base.Columns.Add(d.꾎네_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꾊꼪_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾙픘_, Type.GetType(d.꾊꾬_));
		dataColumn2.Caption = d.꾋씆_;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꾅펋_, Type.GetType(d.꾊꾬_));
		dataColumn3.Caption = d.꿌꿡_;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add(d.꾅픰_, Type.GetType(d.꾊꿑_));
		dataColumn4.Caption = d.꾅픻_;
		dataColumn4.AllowDBNull = false;
		// USUARI_, CTACTE_ and VENDED_ are the only non-string columns not marked AllowDBNull
		// false, so a row loaded from elsewhere may hold DBNull in them.
		base.Columns.Add(d.꾗픱_, Type.GetType(d.꾒꿉_)).Caption = d.꾅픯_;
		base.Columns.Add(d.꾅픎_, Type.GetType(d.꾒꿉_)).Caption = d.꾅픮_;
		base.Columns.Add(d.꾅픾_, Type.GetType(d.꾊꿑_)).Caption = d.꾅픧_;
		DataColumn dataColumn5 = base.Columns.Add(d.꾅핑_, Type.GetType(d.꾌꾆_));
		dataColumn5.Caption = d.꾅핏_;
		dataColumn5.MaxLength = 3;
		// Each string property gets its starting value from d.꾌뭊_ at the moment its column is
		// added.
		DISPOS_ = d.꾌뭊_;
		DataColumn dataColumn6 = base.Columns.Add(d.꾅픸_, Type.GetType(d.꾌꾆_));
		dataColumn6.Caption = d.꾅픺_;
		dataColumn6.MaxLength = 60;
		NAVEGA_ = d.꾌뭊_;
		DataColumn dataColumn7 = base.Columns.Add(d.꾅픲_, Type.GetType(d.꾌꾆_));
		// This caption reuses the column's own name string.
		dataColumn7.Caption = d.꾅픲_;
		dataColumn7.MaxLength = 45;
		IP_ = d.꾌뭊_;
		DataColumn dataColumn8 = base.Columns.Add(d.꾅픳_, Type.GetType(d.꾌꾆_));
		dataColumn8.Caption = d.꾅핕_;
		dataColumn8.MaxLength = 80;
		ORIGEN_ = d.꾌뭊_;
		DataColumn dataColumn9 = base.Columns.Add(d.꾅핖_, Type.GetType(d.꾊꿑_));
		dataColumn9.Caption = d.꾅핋_;
		dataColumn9.AllowDBNull = false;
		DataColumn dataColumn10 = base.Columns.Add(d.꾅픹_, Type.GetType(d.꾊꿑_));
		dataColumn10.Caption = d.꾅핔_;
		dataColumn10.AllowDBNull = false;
		DataColumn dataColumn11 = base.Columns.Add(d.꾅픚_, Type.GetType(d.꾊꿑_));
		dataColumn11.Caption = d.꾅핊_;
		dataColumn11.AllowDBNull = false;
		DataColumn dataColumn12 = base.Columns.Add(d.꾅픝_, Type.GetType(d.꾊꿑_));
		dataColumn12.Caption = d.꾅픞_;
		dataColumn12.AllowDBNull = false;
		DataColumn dataColumn13 = base.Columns.Add(d.꾅픥_, Type.GetType(d.꾊꿑_));
		dataColumn13.Caption = d.꾅픤_;
		dataColumn13.AllowDBNull = false;
		DataColumn dataColumn14 = base.Columns.Add(d.꾕픷_, Type.GetType(d.꾉꾖_));
		dataColumn14.Caption = d.꾊꽟_;
		dataColumn14.AllowDBNull = false;
		// The primary key also makes NUMERO_ unique and non-null, so adding a second row with the
		// same number throws ConstraintException.
		base.PrimaryKey = new DataColumn[1] { base.Columns[d.꾎네_] };
	}
}
