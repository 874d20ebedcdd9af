/*
 * Holds one MOVPRECIOS_ARC record, a numbered binary payload with a name and a type, and moves it
 * to and from a one-row DataTable in the same way as the other table classes. Nueva runs from the
 * constructor, so the columns exist before SetTable or SetProperty index them by name.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVPRECIOS_ARC : Tabla
{
	public int NUMERO_ { get; set; }
	public int NUMMOV_ { get; set; }
	public short ORDEN_ { get; set; }
	public string NOMBRE_ { get; set; }
	public string TIPO_ { get; set; }
	public byte[] DATA_ { get; set; }

	public override void SetTable()
	{
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.NUMERO_] = NUMERO_;
		newrow[d.NUMMOV_] = NUMMOV_;
		newrow[d.ORDEN_] = ORDEN_;
		// The limits 250 and 20 match the MaxLength values Nueva sets on NOMBRE_ and TIPO_. They
		// must change together, or DataColumn throws on longer text.
		newrow[d.NOMBRE_] = FuncionesComunes.Left(NOMBRE_, 250);
		newrow[d.TIPO_] = FuncionesComunes.Left(TIPO_, 20);
		// DATA_ is stored as the byte array itself, with no length limit applied.
		newrow[d.DATA_] = DATA_;
		Rows.Add(newrow);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				// If no row was stored, Rows[0] throws and the catch leaves all properties as they
				// were.
				r = Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r[d.NUMERO_]);
			NUMMOV_ = FuncionesComunes.NNInt32(r[d.NUMMOV_]);
			ORDEN_ = FuncionesComunes.NNInt16(r[d.ORDEN_]);
			NOMBRE_ = FuncionesComunes.NNString(r[d.NOMBRE_]);
			TIPO_ = FuncionesComunes.NNString(r[d.TIPO_]);
			DATA_ = FuncionesComunes.NNByte(r[d.DATA_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVPRECIOS_ARC(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVPRECIOS_ARC;
		DataColumn dataColumn = Columns.Add(d.NUMERO_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.Numero;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.NUMMOV_, Type.GetType(d.System_Int32));
		dataColumn2.Caption = d.NUMEROMOV;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = Columns.Add(d.ORDEN_, Type.GetType(d.System_Int16));
		dataColumn3.Caption = d.Orden;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = Columns.Add(d.NOMBRE_, Type.GetType(d.System_String));
		dataColumn4.Caption = d.Nombre;
		dataColumn4.MaxLength = 250;
		NOMBRE_ = d.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = Columns.Add(d.TIPO_, Type.GetType(d.System_String));
		dataColumn5.Caption = d.TipoMensaje;
		dataColumn5.MaxLength = 20;
		TIPO_ = d.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = Columns.Add(d.DATA_, Type.GetType(d.byteArray));
		dataColumn6.Caption = d.Data;
		dataColumn6.AllowDBNull = false;
		// NUMERO_ alone identifies a row. NUMMOV_ and ORDEN_ are required but not part of the key.
		base.PrimaryKey = new DataColumn[1] { Columns[d.NUMERO_] };
		// The NUMMOV_ column records d.NUMERO_ under key d.TablaDetJoin as metadata, which this
		// class never reads.
		Columns[d.NUMMOV_].ExtendedProperties.Add(d.TablaDetJoin, d.NUMERO_);
	}
}
