/*
 * Maps one MOVTRANSPORTE record to a one-row DataTable and back. NUMINT_ is its key, and it links
 * a transport number, vehicle, driver and movement, plus an HORCAR_ time. The constructor runs
 * Nueva first so the named columns exist. SetTable always leaves exactly one row, and SetProperty
 * reads either a given row or that stored one.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVTRANSPORTE : Tabla
{
	public int NUMINT_ { get; set; }
	public int NUMTRA_ { get; set; }
	/// <summary>
	/// NUMVEH_ and NUMCHO_ are short to match their System_Int16 colums, while the other numbers
	/// are Int32.
	/// </summary>
	public short NUMVEH_ { get; set; }
	public short NUMCHO_ { get; set; }
	public int NUMMOV_ { get; set; }
	public TimeSpan HORCAR_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.NUMINT_] = NUMINT_;
		newrow[d.NUMTRA_] = NUMTRA_;
		newrow[d.NUMVEH_] = NUMVEH_;
		newrow[d.NUMCHO_] = NUMCHO_;
		newrow[d.NUMMOV_] = NUMMOV_;
		newrow[d.HORCAR_] = HORCAR_;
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
			NUMINT_ = FuncionesComunes.NNInt32(r[d.NUMINT_]);
			NUMTRA_ = FuncionesComunes.NNInt32(r[d.NUMTRA_]);
			NUMVEH_ = FuncionesComunes.NNInt16(r[d.NUMVEH_]);
			NUMCHO_ = FuncionesComunes.NNInt16(r[d.NUMCHO_]);
			NUMMOV_ = FuncionesComunes.NNInt32(r[d.NUMMOV_]);
			// HORCAR_ is read with NNTimeSpan. A failure here or earlier is swallowed, leaving the
			// remaining properties as they were.
			HORCAR_ = FuncionesComunes.NNTimeSpan(r[d.HORCAR_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVTRANSPORTE(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVTRANSPORTE;
		DataColumn dataColumn = Columns.Add(d.NUMINT_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.NumintNumero;
		dataColumn.AllowDBNull = false;
		// The NUMINT_ metadata entry is added as soon as its column exists. It pairs
		// d.ClaveAutoTransporte with d.NUMINTAUTO.
		Columns[d.NUMINT_].ExtendedProperties.Add(d.ClaveAutoTransporte, d.NUMINTAUTO);
		DataColumn dataColumn2 = Columns.Add(d.NUMTRA_, Type.GetType(d.System_Int32));
		dataColumn2.Caption = d.MOVTRANSPORTENUMERO;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = Columns.Add(d.NUMVEH_, Type.GetType(d.System_Int16));
		dataColumn3.Caption = d.MOVVEHICULOSNUMERO;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = Columns.Add(d.NUMCHO_, Type.GetType(d.System_Int16));
		dataColumn4.Caption = d.CHOFERCHOFERNUMERO;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = Columns.Add(d.NUMMOV_, Type.GetType(d.System_Int32));
		dataColumn5.Caption = d.MovimientoMOVIMIENTONUMERO;
		dataColumn5.AllowDBNull = false;
		// HORCAR_ is the only column left nullable. Its type comes from d.DateTimeGMT, not from a
		// System_ name like the others.
		Columns.Add(d.HORCAR_, Type.GetType(d.DateTimeGMT)).Caption = d.HORACALIBRADO;
		base.PrimaryKey = new DataColumn[1] { Columns[d.NUMINT_] };
		// Four columns record metadata entries for movement, driver, transport and vehicle, each
		// pointing at a column name. This class never reads them.
		Columns[d.NUMMOV_].ExtendedProperties.Add(d.ClaveForaneaMovimiento, d.NUMINT_);
		Columns[d.NUMCHO_].ExtendedProperties.Add(d.ClaveForaneaChofer, d.NUMERO_);
		Columns[d.NUMTRA_].ExtendedProperties.Add(d.ClaveForaneaTransporte, d.MOVIMIENTOSNUMERODIRECT);
		Columns[d.NUMVEH_].ExtendedProperties.Add(d.ClaveForaneaVehiculo, d.NUMERO_);
	}
}
