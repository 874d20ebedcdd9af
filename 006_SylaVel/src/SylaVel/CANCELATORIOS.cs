/*
 * Moves one CANCELATORIOS record between typed properties and a one-row table whose columns Nueva
 * builds in the constructor. SetTable writes the properties as the table's only row, and
 * SetProperty reads a row back into the properties. The two methods mirror each other over the
 * same twelve column names, so a column added in Nueva needs a matching line in both or it will be
 * silently skipped.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class CANCELATORIOS : Tabla
{
	public int NUMINT_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NROCOM_ { get; set; }

	public int NUMERO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public int CTACTE_ { get; set; }

	public decimal TOTAL_ { get; set; }

	public string CUIT_ { get; set; }

	public int NUMTIT_ { get; set; }

	public string OBSERV_ { get; set; }

	public string TITULA_ { get; set; }

	public short UNINEG_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps the table at exactly one row, so Rows.Add never meets an existing
		// NUMINT_ and the key constraint cannot fire.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["COMPRO_"] = COMPRO_;
		row["NROCOM_"] = NROCOM_;
		row["NUMERO_"] = NUMERO_;
		row["FECHA_"] = FECHA_;
		row["CTACTE_"] = CTACTE_;
		row["TOTAL_"] = TOTAL_;
		row["CUIT_"] = CUIT_;
		row["NUMTIT_"] = NUMTIT_;
		row["OBSERV_"] = OBSERV_;
		row["TITULA_"] = TITULA_;
		row["UNINEG_"] = UNINEG_;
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
				// On an empty table Rows[0] throws, and the catch absorbs it, so no property
				// changes.
				r = base.Rows[0];
			}
			// Cells are read in order, so if a conversion throws partway, properties assigned on
			// earlier lines keep their new values and later ones keep the old. A row whose table
			// lacks one of these column names stops at that column the same way.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			CTACTE_ = FuncionesComunes.NNInt32(r["CTACTE_"]);
			TOTAL_ = FuncionesComunes.NNDecimal(r["TOTAL_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			NUMTIT_ = FuncionesComunes.NNInt32(r["NUMTIT_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
		}
		catch (Exception)
		{
		}
	}

	public CANCELATORIOS(Entorno ENr)
		: base(ENr)
	{
		// Nueva has to run here because both SetTable and SetProperty index columns by name and
		// would throw on a table without them.
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CANCELATORIOS";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("COMPRO_", typeof(string));
		// String properties start as empty rather than null, so calling SetTable before anything
		// is loaded writes empty text. Numeric and date properties keep their type defaults, 0 and
		// DateTime.MinValue.
		COMPRO_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("NROCOM_", typeof(string));
		NROCOM_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("NUMERO_", typeof(int));
		DataColumn dataColumn5 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("CTACTE_", typeof(int));
		DataColumn dataColumn7 = base.Columns.Add("TOTAL_", typeof(decimal));
		DataColumn dataColumn8 = base.Columns.Add("CUIT_", typeof(string));
		CUIT_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("NUMTIT_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		DataColumn dataColumn11 = base.Columns.Add("TITULA_", typeof(string));
		TITULA_ = string.Empty;
		DataColumn dataColumn12 = base.Columns.Add("UNINEG_", typeof(short));
		// Setting the primary key also makes NUMINT_ unique and non-null in this table.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
