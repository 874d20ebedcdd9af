/*
 * Maps one MOVSERIALESCONTABLES record (ASIENT_, REGLON_, NROSER_ and a decimal CANTID_) to a
 * one-row DataTable and back. The first three columns are required and together form the key,
 * while CANTID_ may be DBNull.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVSERIALESCONTABLES : Tabla
{
	public int ASIENT_ { get; set; }
	public short REGLON_ { get; set; }
	public int NROSER_ { get; set; }
	public decimal CANTID_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.ASIENT_] = ASIENT_;
		newrow[d.REGLON_] = REGLON_;
		newrow[d.NROSER_] = NROSER_;
		newrow[d.CANTID_] = CANTID_;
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
			// REGLON_ is read as Int16 to match the short property and the column's System_Int16
			// type.
			ASIENT_ = FuncionesComunes.NNInt32(r[d.ASIENT_]);
			REGLON_ = FuncionesComunes.NNInt16(r[d.REGLON_]);
			NROSER_ = FuncionesComunes.NNInt32(r[d.NROSER_]);
			CANTID_ = FuncionesComunes.NNDecimal(r[d.CANTID_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVSERIALESCONTABLES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVSERIALESCONTABLES;
		DataColumn dataColumn = Columns.Add(d.ASIENT_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.Asiento;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.REGLON_, Type.GetType(d.System_Int16));
		dataColumn2.Caption = d.RENGLON;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = Columns.Add(d.NROSER_, Type.GetType(d.System_Int32));
		dataColumn3.Caption = d.NUMEROSERIE;
		dataColumn3.AllowDBNull = false;
		// CANTID_ is the only column that takes its type from d.XNumeric_12_2. It is the only one
		// left nullable and is not in the key.
		Columns.Add(d.CANTID_, Type.GetType(d.XNumeric_12_2)).Caption = d.Cantidad;
		// The three-column key means the same serial may appear on several REGLON_ lines of one
		// ASIENT_, but only once per line.
		base.PrimaryKey = new DataColumn[3]
		{
			Columns[d.ASIENT_],
			Columns[d.REGLON_],
			Columns[d.NROSER_]
		};
		// Both ASIENT_ and REGLON_ receive a d.RenglonAuto entry, each naming its own column. This
		// class only stores these entries.
		Columns[d.ASIENT_].ExtendedProperties.Add(d.RenglonAuto, d.ASIENT_);
		Columns[d.REGLON_].ExtendedProperties.Add(d.RenglonAuto, d.REGLON_);
		Columns[d.NROSER_].ExtendedProperties.Add(d.ClaveForanea, d.NUMINT_);
	}
}
