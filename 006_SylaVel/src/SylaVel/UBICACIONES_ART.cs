/*
 * Represents one UBICACIONES_ART record as eighteen typed properties and a single-row table. The
 * constructor runs Nueva, which creates the columns in order, sets length limits on the five
 * string columns and keys the table on the int NUMERO_. SetTable discards any rows and writes one
 * from the properties, and SetProperty copies a row's columns back, reading the first row when
 * given null. Both methods touch every column by name, so a column added in Nueva needs matching
 * lines in each.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class UBICACIONES_ART : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CODIGO_ { get; set; }

	public short DEPOSI_ { get; set; }

	public short ORDEN_ { get; set; }

	public decimal CAPACI_ { get; set; }

	public bool PICKING_ { get; set; }

	public bool ROBOT_ { get; set; }

	public string FILA_ { get; set; }

	public string COLUMNA_ { get; set; }

	public string ALTURA_ { get; set; }

	public int HILO_ { get; set; }

	public decimal ANCHO_ { get; set; }

	public decimal ALTO_ { get; set; }

	public decimal FONDO_ { get; set; }

	public bool SINCTRL_ { get; set; }

	public bool SINUSO_ { get; set; }

	public bool MANUAL_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Each Left limit equals its column's MaxLength from Nueva: 40 for NOMBRE_, 20 for
		// CODIGO_, and 10 for FILA_, COLUMNA_ and ALTURA_. For example, a 25-character CODIGO_
		// assigned directly would exceed the 20 allowed, and the row assignment would throw.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["CODIGO_"] = FuncionesComunes.Left(CODIGO_, 20);
		row["DEPOSI_"] = DEPOSI_;
		row["ORDEN_"] = ORDEN_;
		// The decimal columns CAPACI_, ANCHO_, ALTO_ and FONDO_ carry no scale or precision in
		// this schema, so the values are stored as the decimal properties hold them.
		row["CAPACI_"] = CAPACI_;
		row["PICKING_"] = PICKING_;
		row["ROBOT_"] = ROBOT_;
		row["FILA_"] = FuncionesComunes.Left(FILA_, 10);
		row["COLUMNA_"] = FuncionesComunes.Left(COLUMNA_, 10);
		row["ALTURA_"] = FuncionesComunes.Left(ALTURA_, 10);
		row["HILO_"] = HILO_;
		row["ANCHO_"] = ANCHO_;
		row["ALTO_"] = ALTO_;
		row["FONDO_"] = FONDO_;
		row["SINCTRL_"] = SINCTRL_;
		row["SINUSO_"] = SINUSO_;
		row["MANUAL_"] = MANUAL_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Unlike most neighbouring tables, NUMERO_ here is an int and is read with NNInt32;
			// HILO_ is the other int column.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			ORDEN_ = FuncionesComunes.NNInt16(r["ORDEN_"]);
			CAPACI_ = FuncionesComunes.NNDecimal(r["CAPACI_"]);
			PICKING_ = FuncionesComunes.NNBoolean(r["PICKING_"]);
			ROBOT_ = FuncionesComunes.NNBoolean(r["ROBOT_"]);
			FILA_ = FuncionesComunes.NNString(r["FILA_"]);
			COLUMNA_ = FuncionesComunes.NNString(r["COLUMNA_"]);
			ALTURA_ = FuncionesComunes.NNString(r["ALTURA_"]);
			HILO_ = FuncionesComunes.NNInt32(r["HILO_"]);
			ANCHO_ = FuncionesComunes.NNDecimal(r["ANCHO_"]);
			ALTO_ = FuncionesComunes.NNDecimal(r["ALTO_"]);
			FONDO_ = FuncionesComunes.NNDecimal(r["FONDO_"]);
			SINCTRL_ = FuncionesComunes.NNBoolean(r["SINCTRL_"]);
			SINUSO_ = FuncionesComunes.NNBoolean(r["SINUSO_"]);
			MANUAL_ = FuncionesComunes.NNBoolean(r["MANUAL_"]);
		}
		catch (Exception)
		{
		}
	}

	public UBICACIONES_ART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "UBICACIONES_ART";
		// AllowDBNull is set only on NUMERO_. The bool, decimal and short columns accept DBNull in
		// rows loaded from elsewhere, while SetTable always fills them from the properties.
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CODIGO_", typeof(string));
		dataColumn3.MaxLength = 20;
		CODIGO_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("DEPOSI_", typeof(short));
		DataColumn dataColumn5 = base.Columns.Add("ORDEN_", typeof(short));
		DataColumn dataColumn6 = base.Columns.Add("CAPACI_", typeof(decimal));
		DataColumn dataColumn7 = base.Columns.Add("PICKING_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("ROBOT_", typeof(bool));
		DataColumn dataColumn9 = base.Columns.Add("FILA_", typeof(string));
		dataColumn9.MaxLength = 10;
		FILA_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("COLUMNA_", typeof(string));
		dataColumn10.MaxLength = 10;
		COLUMNA_ = string.Empty;
		DataColumn dataColumn11 = base.Columns.Add("ALTURA_", typeof(string));
		dataColumn11.MaxLength = 10;
		ALTURA_ = string.Empty;
		DataColumn dataColumn12 = base.Columns.Add("HILO_", typeof(int));
		DataColumn dataColumn13 = base.Columns.Add("ANCHO_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("ALTO_", typeof(decimal));
		DataColumn dataColumn15 = base.Columns.Add("FONDO_", typeof(decimal));
		DataColumn dataColumn16 = base.Columns.Add("SINCTRL_", typeof(bool));
		DataColumn dataColumn17 = base.Columns.Add("SINUSO_", typeof(bool));
		DataColumn dataColumn18 = base.Columns.Add("MANUAL_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
