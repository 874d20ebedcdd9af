/*
 * Keeps one destination record as properties and moves it to and from a single-row table whose
 * columns Nueva declares with fixed string widths. SetTable replaces the table's contents with one
 * row built from the properties, capping the strings at those widths, and SetProperty loads a row
 * back. The constructor must have run Nueva before either method is called, since both address
 * columns by name.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Each destination row holds what is needed to reach a remote database: server, database, port, user
/// and password. Keyed by NUMERO_.
/// </summary>
public class DESTINOS_TRAN : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string SERVER_ { get; set; }

	public string BASE_ { get; set; }

	public int PUERTO_ { get; set; }

	public string USUARI_ { get; set; }

	public string PASSWD_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Each width passed to Left repeats the MaxLength that Nueva sets for that column (40,
		// 100, 200, 40 and 40), so changing one without the other lets values outgrow the column.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["SERVER_"] = FuncionesComunes.Left(SERVER_, 100);
		row["BASE_"] = FuncionesComunes.Left(BASE_, 200);
		row["PUERTO_"] = PUERTO_;
		row["USUARI_"] = FuncionesComunes.Left(USUARI_, 40);
		row["PASSWD_"] = FuncionesComunes.Left(PASSWD_, 40);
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
			// Reading applies no width checks, so values come back as stored, and a failure
			// partway through keeps the properties already copied.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			SERVER_ = FuncionesComunes.NNString(r["SERVER_"]);
			BASE_ = FuncionesComunes.NNString(r["BASE_"]);
			PUERTO_ = FuncionesComunes.NNInt32(r["PUERTO_"]);
			USUARI_ = FuncionesComunes.NNString(r["USUARI_"]);
			PASSWD_ = FuncionesComunes.NNString(r["PASSWD_"]);
		}
		catch (Exception)
		{
		}
	}

	public DESTINOS_TRAN(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DESTINOS_TRAN";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("SERVER_", typeof(string));
		dataColumn3.MaxLength = 100;
		SERVER_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("BASE_", typeof(string));
		dataColumn4.MaxLength = 200;
		BASE_ = string.Empty;
		// PUERTO_ has no constraint and reads as zero until it is set.
		DataColumn dataColumn5 = base.Columns.Add("PUERTO_", typeof(int));
		DataColumn dataColumn6 = base.Columns.Add("USUARI_", typeof(string));
		dataColumn6.MaxLength = 40;
		USUARI_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("PASSWD_", typeof(string));
		dataColumn7.MaxLength = 40;
		PASSWD_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
