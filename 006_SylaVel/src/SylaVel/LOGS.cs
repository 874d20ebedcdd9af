/*
 * Maps one LOGS record between typed properties and a single-row DataTable with the same column
 * names. The constructor runs Nueva, which builds the schema and seeds the string properties with
 * empty strings. SetTable then writes the properties into a fresh row, and SetProperty copies a
 * row's columns back into the properties through the FuncionesComunes NN converters. Both
 * directions address columns by name, so a column renamed in Nueva must also be renamed in both
 * methods.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Audit log of user actions keyed by NUMERO_.
/// </summary>
public class LOGS : Tabla
{
	public int NUMERO_ { get; set; }

	public short USUARI_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public string HORA_ { get; set; }

	public string CASOUS_ { get; set; }

	public string OBSERV_ { get; set; }

	public int PKNUME_ { get; set; }

	public string PKTEXT_ { get; set; }

	public string WINUSE_ { get; set; }

	public string WINNET_ { get; set; }

	public override void SetTable()
	{
		// Clearing first leaves exactly one row after the Add, so any row loaded earlier is lost;
		// call SetProperty before this if the loaded values are needed.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["USUARI_"] = USUARI_;
		row["FECHA_"] = FECHA_;
		// The ?? guards keep every string column non-null even when a caller assigns null to a
		// property after construction. The value-typed properties need no guard because they
		// always hold a value: 0, or DateTime.MinValue when never set.
		row["HORA_"] = HORA_ ?? string.Empty;
		row["CASOUS_"] = CASOUS_ ?? string.Empty;
		row["OBSERV_"] = OBSERV_ ?? string.Empty;
		row["PKNUME_"] = PKNUME_;
		row["PKTEXT_"] = PKTEXT_ ?? string.Empty;
		row["WINUSE_"] = WINUSE_ ?? string.Empty;
		row["WINNET_"] = WINNET_ ?? string.Empty;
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
				// If the table holds no row, Rows[0] throws IndexOutOfRangeException, the catch
				// absorbs it, and every property keeps its previous value.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			HORA_ = FuncionesComunes.NNString(r["HORA_"]);
			CASOUS_ = FuncionesComunes.NNString(r["CASOUS_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			PKNUME_ = FuncionesComunes.NNInt32(r["PKNUME_"]);
			PKTEXT_ = FuncionesComunes.NNString(r["PKTEXT_"]);
			WINUSE_ = FuncionesComunes.NNString(r["WINUSE_"]);
			WINNET_ = FuncionesComunes.NNString(r["WINNET_"]);
		}
		catch (Exception)
		{
		}
	}

	public LOGS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "LOGS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("USUARI_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("FECHA_", typeof(DateTime));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("HORA_", typeof(string));
		HORA_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("CASOUS_", typeof(string));
		CASOUS_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("PKNUME_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("PKTEXT_", typeof(string));
		PKTEXT_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("WINUSE_", typeof(string));
		WINUSE_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("WINNET_", typeof(string));
		WINNET_ = string.Empty;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
