/*
 * Keeps one CAEA record, keyed by PERIODO_ and ORDEN_, as properties and as a one-row table. The
 * record holds a code string of up to 40 characters, four dates, a text of up to 4096 characters
 * and a bool. The constructor runs Nueva to build the schema. SetTable replaces the table's
 * contents with the properties. SetProperty copies a row, or row 0 when given null, back into the
 * properties, with any exception silently ending the copy.
 */
using System;
using System.Data;
using Comunes;
using d = SylaVel.TextosTablas;

namespace SylaVel;

public class CAEA : Tabla
{
	public int PERIODO_ { get; set; }

	public short ORDEN_ { get; set; }

	public string CAEA_ { get; set; }

	public DateTime FECDESDE_ { get; set; }

	public DateTime FECHASTA_ { get; set; }

	public DateTime FECTOPE_ { get; set; }

	public DateTime FECPROCESO_ { get; set; }

	public string OBSERVA_ { get; set; }

	public bool SINMOV_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row[d.꿒퀥_] = PERIODO_;
		row[d.꾉휺_] = ORDEN_;
		// The Left lengths for CAEA_ and OBSERVA_ (40 and 4096) equal their MaxLength values in
		// Nueva. Exceeding MaxLength on assignment throws ArgumentException.
		row[d.꿒퀒_] = FuncionesComunes.Left(CAEA_, 40);
		row[d.꿒퀻_] = FECDESDE_;
		row[d.꿒퀋_] = FECHASTA_;
		row[d.꿒퀑_] = FECTOPE_;
		row[d.꿒퀆_] = FECPROCESO_;
		row[d.꿒퀔_] = FuncionesComunes.Left(OBSERVA_, 4096);
		// SINMOV_ is stored as a bool and read back with NNBoolean.
		row[d.꿒퀹_] = SINMOV_;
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
			CAEA_ = FuncionesComunes.NNString(r[d.꿒퀒_]);
			FECDESDE_ = FuncionesComunes.NNDateTime(r[d.꿒퀻_]);
			FECHASTA_ = FuncionesComunes.NNDateTime(r[d.꿒퀋_]);
			FECTOPE_ = FuncionesComunes.NNDateTime(r[d.꿒퀑_]);
			FECPROCESO_ = FuncionesComunes.NNDateTime(r[d.꿒퀆_]);
			OBSERVA_ = FuncionesComunes.NNString(r[d.꿒퀔_]);
			SINMOV_ = FuncionesComunes.NNBoolean(r[d.꿒퀹_]);
		}
		catch (Exception)
		{
		}
	}

	public CAEA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		// The table name reuses d.꿒퀒_, the same string that names the CAEA_ column, so the table
		// and that column share a name.
		base.TableName = d.꿒퀒_;
		DataColumn dataColumn = base.Columns.Add(d.꿒퀥_, Type.GetType(d.꾒꿉_));
		dataColumn.Caption = d.꿒퀠_;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add(d.꾉휺_, Type.GetType(d.꾊꿑_));
		dataColumn2.Caption = d.꾋히_;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add(d.꿒퀒_, Type.GetType(d.꾌꾆_));
		dataColumn3.Caption = d.꿒퀴_;
		dataColumn3.MaxLength = 40;
		CAEA_ = d.꾌뭊_;
		// The four date columns, the text column and the bool column all accept DBNull. Only
		// PERIODO_, ORDEN_ and, through the key, nothing else are non-null.
		base.Columns.Add(d.꿒퀻_, Type.GetType(d.꾊꾬_)).Caption = d.꿒푁_;
		base.Columns.Add(d.꿒퀋_, Type.GetType(d.꾊꾬_)).Caption = d.꿒퀳_;
		base.Columns.Add(d.꿒퀑_, Type.GetType(d.꾊꾬_)).Caption = d.꿒퀱_;
		base.Columns.Add(d.꿒퀆_, Type.GetType(d.꾊꾬_)).Caption = d.꿒퀽_;
		DataColumn dataColumn4 = base.Columns.Add(d.꿒퀔_, Type.GetType(d.꾌꾆_));
		dataColumn4.Caption = d.꿒퀛_;
		dataColumn4.MaxLength = 4096;
		OBSERVA_ = d.꾌뭊_;
		base.Columns.Add(d.꿒퀹_, Type.GetType(d.꾋픲_)).Caption = d.꿒퀷_;
		// One PERIODO_ can hold several rows that differ in ORDEN_. CAEA_X_MOVCONTABLES opens its
		// own key with these same two column names.
		base.PrimaryKey = new DataColumn[2] { base.Columns[d.꿒퀥_], base.Columns[d.꾉휺_] };
	}
}
