/*
 * Maps one ARCHIVOS_TRANSAC record onto a DataTable keyed by the int NUMINT_. Nueva builds eight
 * columns, four of them required. SetTable fills a single row from the properties, capping strings
 * at the column limits, and SetProperty copies a row back. ARCHIV_ and CONFIG_ use int.MaxValue as
 * their limit, so only string size bounds them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Every file must point through TIPO to an existing row in ARCHIVOS_TRANSAC_TIPOS. Keyed by NUMINT_.
/// </summary>
public class ARCHIVOS_TRANSAC : Tabla
{
	public int NUMINT_ { get; set; }

	public string CUIT_ { get; set; }

	public int TIPO_ { get; set; }

	public string ARCHIV_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string TAREA_ { get; set; }

	public string VALPK_ { get; set; }

	public string CONFIG_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// NUMINT_ and TIPO_ are ints that start at 0. A record whose properties were never set is
		// therefore written with key 0 and TIPO_ 0 instead of being rejected as null.
		row["NUMINT_"] = NUMINT_;
		row["CUIT_"] = FuncionesComunes.Left(CUIT_, 13);
		row["TIPO_"] = TIPO_;
		// 2147483647 is int.MaxValue, the same limit Nueva gives ARCHIV_ and CONFIG_. No string
		// can be that long, so this cap never shortens a value.
		row["ARCHIV_"] = FuncionesComunes.Left(ARCHIV_, 2147483647);
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 200);
		row["TAREA_"] = FuncionesComunes.Left(TAREA_, 100);
		row["VALPK_"] = FuncionesComunes.Left(VALPK_, 100);
		row["CONFIG_"] = FuncionesComunes.Left(CONFIG_, 2147483647);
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
			// If a column is missing or fails to convert, the copy stops there. Properties read
			// earlier keep their new values and later ones keep their old values.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			TIPO_ = FuncionesComunes.NNInt32(r["TIPO_"]);
			ARCHIV_ = FuncionesComunes.NNString(r["ARCHIV_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			TAREA_ = FuncionesComunes.NNString(r["TAREA_"]);
			VALPK_ = FuncionesComunes.NNString(r["VALPK_"]);
			CONFIG_ = FuncionesComunes.NNString(r["CONFIG_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARCHIVOS_TRANSAC(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ARCHIVOS_TRANSAC";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		// NUMINT_, CUIT_, TIPO_ and NOMBRE_ are the columns marked not-null. Rows.Add in SetTable
		// fails if any of them holds DBNull.
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CUIT_", typeof(string));
		dataColumn2.MaxLength = 13;
		CUIT_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("TIPO_", typeof(int));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ARCHIV_", typeof(string));
		dataColumn4.MaxLength = 2147483647;
		ARCHIV_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn5.MaxLength = 200;
		NOMBRE_ = string.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("TAREA_", typeof(string));
		dataColumn6.MaxLength = 100;
		TAREA_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("VALPK_", typeof(string));
		dataColumn7.MaxLength = 100;
		VALPK_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("CONFIG_", typeof(string));
		dataColumn8.MaxLength = 2147483647;
		CONFIG_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
