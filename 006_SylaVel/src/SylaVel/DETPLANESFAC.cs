/*
 * Keeps one DETPLANESFAC row, identified by NUMINT_, as typed properties and moves it to and from
 * a single-row DataTable. Nueva builds the columns in the constructor, SetTable writes the
 * properties as the only row, and SetProperty reads a row back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class DETPLANESFAC : Tabla
{
	public int NUMINT_ { get; set; }

	public int CTACTE_ { get; set; }

	public string CODART_ { get; set; }

	public string CONCEP_ { get; set; }

	public decimal CANTID_ { get; set; }

	public decimal MONTO_ { get; set; }

	public int FACSOL_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public short PARADO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["CTACTE_"] = CTACTE_;
		// CODART_ and CONCEP_ go in as given. Their columns set no MaxLength, so no length limit
		// applies to them.
		row["CODART_"] = CODART_;
		row["CONCEP_"] = CONCEP_;
		row["CANTID_"] = CANTID_;
		row["MONTO_"] = MONTO_;
		row["FACSOL_"] = FACSOL_;
		// FECVEN_ is a plain DateTime, so an unset FECVEN_ is stored as DateTime.MinValue.
		row["FECVEN_"] = FECVEN_;
		row["PARADO_"] = PARADO_;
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
				// An empty table makes this index throw, and the catch then leaves all properties
				// as they were.
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			CTACTE_ = FuncionesComunes.NNInt32(r["CTACTE_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			CONCEP_ = FuncionesComunes.NNString(r["CONCEP_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			FACSOL_ = FuncionesComunes.NNInt32(r["FACSOL_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			PARADO_ = FuncionesComunes.NNInt16(r["PARADO_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETPLANESFAC(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETPLANESFAC";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CTACTE_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CODART_", typeof(string));
		// Both string properties start empty, so SetTable writes a null for them only if a caller
		// assigns one.
		CODART_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CONCEP_", typeof(string));
		CONCEP_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("MONTO_", typeof(decimal));
		DataColumn dataColumn7 = base.Columns.Add("FACSOL_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn9 = base.Columns.Add("PARADO_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
