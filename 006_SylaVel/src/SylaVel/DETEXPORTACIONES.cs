/*
 * Maps one DETEXPORTACIONES line to a single-row DataTable and back. The constructor builds the
 * columns through Nueva, SetTable writes the properties as the only row, and SetProperty reads a
 * row into them. String values pass through FuncionesComunes.Left with the same limits the columns
 * declare, and NUMERO_ alone is the key.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Output lines of an export definition (EXPORTACIONES).
/// </summary>
public class DETEXPORTACIONES : Tabla
{
	public int NUMERO_ { get; set; }

	public int NUMEXP_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string ARCHIV_ { get; set; }

	public int TIPO_ { get; set; }

	public string SQL_ { get; set; }

	public string SEPARA_ { get; set; }

	public bool SINCAB_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NUMEXP_"] = NUMEXP_;
		// Each limit here matches the MaxLength set in Nueva (50, 50, 10242, 5). A DataColumn with
		// MaxLength rejects a longer string, so the two numbers have to change together.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 50);
		row["ARCHIV_"] = FuncionesComunes.Left(ARCHIV_, 50);
		row["TIPO_"] = TIPO_;
		row["SQL_"] = FuncionesComunes.Left(SQL_, 10242);
		row["SEPARA_"] = FuncionesComunes.Left(SEPARA_, 5);
		row["SINCAB_"] = SINCAB_;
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
			// Assignments run in column order. If, say, the SQL_ column is missing, NUMERO_
			// through TIPO_ already hold the new row's values while SQL_, SEPARA_ and SINCAB_ keep
			// their old ones.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NUMEXP_ = FuncionesComunes.NNInt32(r["NUMEXP_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			ARCHIV_ = FuncionesComunes.NNString(r["ARCHIV_"]);
			TIPO_ = FuncionesComunes.NNInt32(r["TIPO_"]);
			SQL_ = FuncionesComunes.NNString(r["SQL_"]);
			SEPARA_ = FuncionesComunes.NNString(r["SEPARA_"]);
			SINCAB_ = FuncionesComunes.NNBoolean(r["SINCAB_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETEXPORTACIONES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETEXPORTACIONES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMEXP_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn3.MaxLength = 50;
		// Strings start as empty text, so a SetTable called before any assignment writes text into
		// the non-null NOMBRE_ and ARCHIV_ columns.
		NOMBRE_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("ARCHIV_", typeof(string));
		dataColumn4.MaxLength = 50;
		ARCHIV_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPO_", typeof(int));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("SQL_", typeof(string));
		dataColumn6.MaxLength = 10242;
		SQL_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("SEPARA_", typeof(string));
		dataColumn7.MaxLength = 5;
		SEPARA_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("SINCAB_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
