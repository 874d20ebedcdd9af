/*
 * Mirrors one CODBANCOS record between eight typed properties and a one-row table. Nueva builds
 * the columns and sets length limits on CUENTA_ and SIGNO_. SetTable trims those two with Left
 * before writing the sole row. SetProperty reads a row, or the first row, back and stops at the
 * first failing cell.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class CODBANCOS : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CUENTA_ { get; set; }

	public string SIGNO_ { get; set; }

	public bool AFEIVA_ { get; set; }

	public bool LIBIVA_ { get; set; }

	public bool CONTRA_ { get; set; }

	public bool SISTEM_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = NOMBRE_;
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		// Left is called with 1, the MaxLength Nueva gives SIGNO_, so at most one character is
		// meant to reach the column. CUENTA_ above is handled the same way with 12.
		row["SIGNO_"] = FuncionesComunes.Left(SIGNO_, 1);
		row["AFEIVA_"] = AFEIVA_;
		row["LIBIVA_"] = LIBIVA_;
		row["CONTRA_"] = CONTRA_;
		row["SISTEM_"] = SISTEM_;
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
			// NUMERO_ is a short key read with NNInt16, so it stays within the 16-bit range.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			SIGNO_ = FuncionesComunes.NNString(r["SIGNO_"]);
			// The four flags are read as booleans, and a failure on any of them leaves the rest
			// unchanged.
			AFEIVA_ = FuncionesComunes.NNBoolean(r["AFEIVA_"]);
			LIBIVA_ = FuncionesComunes.NNBoolean(r["LIBIVA_"]);
			CONTRA_ = FuncionesComunes.NNBoolean(r["CONTRA_"]);
			SISTEM_ = FuncionesComunes.NNBoolean(r["SISTEM_"]);
		}
		catch (Exception)
		{
		}
	}

	public CODBANCOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CODBANCOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CUENTA_", typeof(string));
		dataColumn3.MaxLength = 12;
		CUENTA_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("SIGNO_", typeof(string));
		dataColumn4.MaxLength = 1;
		SIGNO_ = string.Empty;
		// The four boolean columns accept DBNull, but SetTable always writes true or false because
		// their properties are bool.
		DataColumn dataColumn5 = base.Columns.Add("AFEIVA_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("LIBIVA_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("CONTRA_", typeof(bool));
		DataColumn dataColumn8 = base.Columns.Add("SISTEM_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
