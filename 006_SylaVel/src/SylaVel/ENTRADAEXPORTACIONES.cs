/*
 * Maps one export-field record between properties and a one-row DataTable. SetTable writes the
 * properties as a single row, and SetProperty reads a row back into them. Nueva, called from the
 * constructor, defines the columns, their length limits and the NUMERO_ key. SetTable trims each
 * string to the same limit that Nueva declares for its column.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Each row describes one field of an export. FK_ENT_EXP ties NUMEXP to EXPORTACIONES.NUMERO, so the
/// parent export must exist before its fields are inserted. Keyed by NUMERO_.
/// </summary>
public class ENTRADAEXPORTACIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public int NUMEXP_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string KEY_ { get; set; }

	public string TIPO_ { get; set; }

	public string TABLAFO_ { get; set; }

	public string CAMPFO_ { get; set; }

	public bool OPCION_ { get; set; }

	public string VALDEF_ { get; set; }

	public string CONFIGWEB_ { get; set; }

	public override void SetTable()
	{
		// Clearing keeps the table at one row, so writing the same NUMERO_ twice does not break
		// the primary key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NUMEXP_"] = NUMEXP_;
		// Each string is cut with Left to its column's MaxLength, because the DataTable rejects a
		// longer value on Rows.Add. A 60-character NOMBRE_ is stored as its first 50 characters.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 50);
		row["KEY_"] = FuncionesComunes.Left(KEY_, 50);
		row["TIPO_"] = FuncionesComunes.Left(TIPO_, 10);
		row["TABLAFO_"] = FuncionesComunes.Left(TABLAFO_, 50);
		row["CAMPFO_"] = FuncionesComunes.Left(CAMPFO_, 10);
		row["OPCION_"] = OPCION_;
		row["VALDEF_"] = FuncionesComunes.Left(VALDEF_, 1000);
		// 2147483647 is int.MaxValue, the same as the column's MaxLength, so in practice
		// CONFIGWEB_ is never cut.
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
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NUMEXP_ = FuncionesComunes.NNInt32(r["NUMEXP_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			KEY_ = FuncionesComunes.NNString(r["KEY_"]);
			TIPO_ = FuncionesComunes.NNString(r["TIPO_"]);
			TABLAFO_ = FuncionesComunes.NNString(r["TABLAFO_"]);
			CAMPFO_ = FuncionesComunes.NNString(r["CAMPFO_"]);
			OPCION_ = FuncionesComunes.NNBoolean(r["OPCION_"]);
			VALDEF_ = FuncionesComunes.NNString(r["VALDEF_"]);
			CONFIGWEB_ = FuncionesComunes.NNString(r["CONFIGWEB_"]);
		}
		catch (Exception)
		{
		}
	}

	public ENTRADAEXPORTACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ENTRADAEXPORTACIONES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMEXP_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn3.MaxLength = 50;
		NOMBRE_ = string.Empty;
		// NOMBRE_, KEY_ and TIPO_ reject DBNull. Their properties start empty, so a freshly built
		// object can pass through SetTable.
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("KEY_", typeof(string));
		dataColumn4.MaxLength = 50;
		KEY_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPO_", typeof(string));
		dataColumn5.MaxLength = 10;
		TIPO_ = string.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("TABLAFO_", typeof(string));
		dataColumn6.MaxLength = 50;
		TABLAFO_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("CAMPFO_", typeof(string));
		dataColumn7.MaxLength = 10;
		CAMPFO_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("OPCION_", typeof(bool));
		DataColumn dataColumn9 = base.Columns.Add("VALDEF_", typeof(string));
		dataColumn9.MaxLength = 1000;
		VALDEF_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("CONFIGWEB_", typeof(string));
		dataColumn10.MaxLength = 2147483647;
		CONFIGWEB_ = string.Empty;
		// NUMERO_ alone forms the key; within this table NUMEXP_ is only a non-null column.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
