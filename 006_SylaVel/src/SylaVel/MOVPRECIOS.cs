/*
 * Holds one record of the MOVPRECIOS table as typed properties and moves it to and from a one-row
 * DataTable. The constructor runs Nueva, which defines each column, caption, length limit,
 * nullability and the primary key. That must happen before SetTable or SetProperty, which find
 * cells by column name. SetTable writes the properties into a fresh row, and SetProperty reads a
 * row back, using the table's first row when given null.
 */
using System;
using System.Data;
using Comunes;
using UtilData;
using d = SylaVel.Enumeracion;

namespace SylaVel;
public class MOVPRECIOS : Tabla
{
	public int NUMERO_ { get; set; }
	public DateTime FECHA_ { get; set; }
	public string HORA_ { get; set; }
	public short USUARI_ { get; set; }
	public string ACCION_ { get; set; }
	public int REVIERTE_ { get; set; }
	public int REVERTIDO_ { get; set; }
	public int NUMIMP_ { get; set; }
	public short RUBRO_ { get; set; }
	public string CAMPO_ { get; set; }
	public string PROVEED_ { get; set; }
	public string PEDIDO_ { get; set; }
	public string BORRADOR_ { get; set; }
	public string ORIGEN_ { get; set; }
	public int CANTID_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at one row, so a second SetTable replaces the record
		// instead of adding a row whose NUMERO_ would clash with the primary key.
		Rows.Clear();
		DataRow newrow = NewRow();
		newrow[d.NUMERO_] = NUMERO_;
		newrow[d.FECHA_] = FECHA_;
		// Each string goes through FuncionesComunes.Left with the same limit as the MaxLength
		// Nueva gives its column (16 here, 10 for ACCION_, 10000 for PEDIDO_). DataColumn throws
		// on a string longer than MaxLength, so the two numbers must change together.
		newrow[d.HORA_] = FuncionesComunes.Left(HORA_, 16);
		newrow[d.USUARI_] = USUARI_;
		newrow[d.ACCION_] = FuncionesComunes.Left(ACCION_, 10);
		newrow[d.REVIERTE_] = REVIERTE_;
		newrow[d.REVERTIDO_] = REVERTIDO_;
		newrow[d.NUMIMP_] = NUMIMP_;
		newrow[d.RUBRO_] = RUBRO_;
		newrow[d.CAMPO_] = FuncionesComunes.Left(CAMPO_, 10);
		newrow[d.PROVEED_] = FuncionesComunes.Left(PROVEED_, 40);
		newrow[d.PEDIDO_] = FuncionesComunes.Left(PEDIDO_, 10000);
		newrow[d.BORRADOR_] = FuncionesComunes.Left(BORRADOR_, 40);
		newrow[d.ORIGEN_] = FuncionesComunes.Left(ORIGEN_, 10);
		newrow[d.CANTID_] = CANTID_;
		Rows.Add(newrow);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			// A null row means reading back the row SetTable stored. On an empty table Rows[0]
			// throws, and the empty catch leaves every property unchanged.
			if (r == null)
			{
				r = Rows[0];
			}
			// If a conversion throws partway, the properties assigned above keep their new values
			// and those below keep their old ones, because the exception is swallowed.
			NUMERO_ = FuncionesComunes.NNInt32(r[d.NUMERO_]);
			FECHA_ = FuncionesComunes.NNDateTime(r[d.FECHA_]);
			HORA_ = FuncionesComunes.NNString(r[d.HORA_]);
			USUARI_ = FuncionesComunes.NNInt16(r[d.USUARI_]);
			ACCION_ = FuncionesComunes.NNString(r[d.ACCION_]);
			REVIERTE_ = FuncionesComunes.NNInt32(r[d.REVIERTE_]);
			REVERTIDO_ = FuncionesComunes.NNInt32(r[d.REVERTIDO_]);
			NUMIMP_ = FuncionesComunes.NNInt32(r[d.NUMIMP_]);
			RUBRO_ = FuncionesComunes.NNInt16(r[d.RUBRO_]);
			CAMPO_ = FuncionesComunes.NNString(r[d.CAMPO_]);
			PROVEED_ = FuncionesComunes.NNString(r[d.PROVEED_]);
			PEDIDO_ = FuncionesComunes.NNString(r[d.PEDIDO_]);
			BORRADOR_ = FuncionesComunes.NNString(r[d.BORRADOR_]);
			ORIGEN_ = FuncionesComunes.NNString(r[d.ORIGEN_]);
			CANTID_ = FuncionesComunes.NNInt32(r[d.CANTID_]);
		}
		catch (Exception)
		{
		}
	}

	public MOVPRECIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		TableName = d.MOVPRECIOS;
		// NUMERO_, FECHA_, USUARI_, ACCION_, ORIGEN_ and CANTID_ refuse DBNull. The integer
		// columns REVIERTE_, REVERTIDO_, NUMIMP_ and RUBRO_, and the other strings, accept it.
		DataColumn dataColumn = Columns.Add(d.NUMERO_, Type.GetType(d.System_Int32));
		dataColumn.Caption = d.Numero;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = Columns.Add(d.FECHA_, Type.GetType(d.System_DateTime));
		dataColumn2.Caption = d.FechaMensagge;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = Columns.Add(d.HORA_, Type.GetType(d.System_String));
		dataColumn3.Caption = d.HoraMensaje;
		dataColumn3.MaxLength = 16;
		HORA_ = d.Empty;
		DataColumn dataColumn4 = Columns.Add(d.USUARI_, Type.GetType(d.System_Int16));
		dataColumn4.Caption = d.Usuario;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = Columns.Add(d.ACCION_, Type.GetType(d.System_String));
		dataColumn5.Caption = d.AccionMensaje;
		dataColumn5.MaxLength = 10;
		ACCION_ = d.Empty;
		dataColumn5.AllowDBNull = false;
		Columns.Add(d.REVIERTE_, Type.GetType(d.System_Int32)).Caption = d.Revierte;
		Columns.Add(d.REVERTIDO_, Type.GetType(d.System_Int32)).Caption = d.Revertido;
		Columns.Add(d.NUMIMP_, Type.GetType(d.System_Int32)).Caption = d.Numimp;
		Columns.Add(d.RUBRO_, Type.GetType(d.System_Int16)).Caption = d.Rubro;
		DataColumn dataColumn6 = Columns.Add(d.CAMPO_, Type.GetType(d.System_String));
		dataColumn6.Caption = d.Campo;
		dataColumn6.MaxLength = 10;
		CAMPO_ = d.Empty;
		DataColumn dataColumn7 = Columns.Add(d.PROVEED_, Type.GetType(d.System_String));
		dataColumn7.Caption = d.Proveed;
		dataColumn7.MaxLength = 40;
		PROVEED_ = d.Empty;
		DataColumn dataColumn8 = Columns.Add(d.PEDIDO_, Type.GetType(d.System_String));
		dataColumn8.Caption = d.PEDIDONUMERO;
		dataColumn8.MaxLength = 10000;
		PEDIDO_ = d.Empty;
		DataColumn dataColumn9 = Columns.Add(d.BORRADOR_, Type.GetType(d.System_String));
		dataColumn9.Caption = d.Borrador;
		dataColumn9.MaxLength = 40;
		BORRADOR_ = d.Empty;
		DataColumn dataColumn10 = Columns.Add(d.ORIGEN_, Type.GetType(d.System_String));
		dataColumn10.Caption = d.Origen;
		dataColumn10.MaxLength = 10;
		ORIGEN_ = d.Empty;
		dataColumn10.AllowDBNull = false;
		DataColumn dataColumn11 = Columns.Add(d.CANTID_, Type.GetType(d.System_Int32));
		dataColumn11.Caption = d.Cantidad;
		dataColumn11.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { Columns[d.NUMERO_] };
		// This records d.NUMERO_ under key d.TablaAssoc as metadata on the USUARI_ column. Nothing
		// in this class reads the entry back.
		Columns[d.USUARI_].ExtendedProperties.Add(d.TablaAssoc, d.NUMERO_);
	}
}
