/*
 * Stores one SALIDAEXPORTACIONES record as properties and converts it to and from a single-row
 * table keyed by NUMERO_. The constructor defines ten columns, marks NUMERO_, NUMDET_, CAMPO_,
 * NOMBRE_ and TIPO_ non-null, and seeds the text properties with empty strings. SetTable replaces
 * the table content with a row built from the properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Es la definicion de espacios en salidas de exportaciones a texto planos. Keyed by NUMERO_.
/// </summary>
public class SALIDAEXPORTACIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public int NUMDET_ { get; set; }

	public string CAMPO_ { get; set; }

	public int ORDEN_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string TIPO_ { get; set; }

	public int DESDE_ { get; set; }

	public int HASTA_ { get; set; }

	public string FORMAT_ { get; set; }

	public string CONFIGWEB_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means the NUMERO_ key is only checked against this one new row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NUMDET_"] = NUMDET_;
		// CAMPO_, NOMBRE_, TIPO_ and FORMAT_ pass through Left with 50, the MaxLength of each
		// column.
		row["CAMPO_"] = FuncionesComunes.Left(CAMPO_, 50);
		row["ORDEN_"] = ORDEN_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 50);
		row["TIPO_"] = FuncionesComunes.Left(TIPO_, 50);
		row["DESDE_"] = DESDE_;
		row["HASTA_"] = HASTA_;
		row["FORMAT_"] = FuncionesComunes.Left(FORMAT_, 50);
		// 2147483647 is int.MaxValue, the same MaxLength given to CONFIGWEB_, so this limit is as
		// wide as a string length can be.
		row["CONFIGWEB_"] = FuncionesComunes.Left(CONFIGWEB_, 2147483647);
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
			// Reads run in column order; a failure partway leaves earlier properties updated and
			// the rest unchanged.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NUMDET_ = FuncionesComunes.NNInt32(r["NUMDET_"]);
			CAMPO_ = FuncionesComunes.NNString(r["CAMPO_"]);
			ORDEN_ = FuncionesComunes.NNInt32(r["ORDEN_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			TIPO_ = FuncionesComunes.NNString(r["TIPO_"]);
			DESDE_ = FuncionesComunes.NNInt32(r["DESDE_"]);
			HASTA_ = FuncionesComunes.NNInt32(r["HASTA_"]);
			FORMAT_ = FuncionesComunes.NNString(r["FORMAT_"]);
			CONFIGWEB_ = FuncionesComunes.NNString(r["CONFIGWEB_"]);
		}
		catch (Exception)
		{
		}
	}

	public SALIDAEXPORTACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "SALIDAEXPORTACIONES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMDET_", typeof(int));
		// NUMDET_ must be non-null yet is not in the key, so NUMERO_ alone decides uniqueness.
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CAMPO_", typeof(string));
		dataColumn3.MaxLength = 50;
		CAMPO_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ORDEN_", typeof(int));
		DataColumn dataColumn5 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn5.MaxLength = 50;
		NOMBRE_ = string.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("TIPO_", typeof(string));
		dataColumn6.MaxLength = 50;
		TIPO_ = string.Empty;
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("DESDE_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("HASTA_", typeof(int));
		DataColumn dataColumn9 = base.Columns.Add("FORMAT_", typeof(string));
		dataColumn9.MaxLength = 50;
		FORMAT_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("CONFIGWEB_", typeof(string));
		// A MaxLength of int.MaxValue leaves CONFIGWEB_ with no practical length cap.
		dataColumn10.MaxLength = 2147483647;
		CONFIGWEB_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
