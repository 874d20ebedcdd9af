/*
 * Mirrors one CHEQUESPRO record between ten typed properties and a one-row table whose key spans
 * two columns. Nueva builds the columns and gives the string properties empty starting values.
 * SetTable writes them as the only row, and SetProperty reads a row back until the first failing
 * cell.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_, CHEQUE_.
/// </summary>
public class CHEQUESPRO : Tabla
{
	public int NUMERO_ { get; set; }

	public short CHEQUE_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public decimal MONTO_ { get; set; }

	public string TITULA_ { get; set; }

	public int ASIENT_ { get; set; }

	public string NROSER_ { get; set; }

	public string PARII_ { get; set; }

	public bool NOALAO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["CHEQUE_"] = CHEQUE_;
		row["FECHA_"] = FECHA_;
		row["FECVEN_"] = FECVEN_;
		row["MONTO_"] = MONTO_;
		// TITULA_, NROSER_ and PARII_ have no MaxLength in this table, so they are written whole,
		// without Left.
		row["TITULA_"] = TITULA_;
		row["ASIENT_"] = ASIENT_;
		row["NROSER_"] = NROSER_;
		row["PARII_"] = PARII_;
		row["NOALAO_"] = NOALAO_;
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
				// A null argument selects the first row, which throws on an empty table and is
				// then absorbed by the catch.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			CHEQUE_ = FuncionesComunes.NNInt16(r["CHEQUE_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			NROSER_ = FuncionesComunes.NNString(r["NROSER_"]);
			PARII_ = FuncionesComunes.NNString(r["PARII_"]);
			NOALAO_ = FuncionesComunes.NNBoolean(r["NOALAO_"]);
		}
		catch (Exception)
		{
		}
	}

	public CHEQUESPRO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CHEQUESPRO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CHEQUE_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn4 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("MONTO_", typeof(decimal));
		DataColumn dataColumn6 = base.Columns.Add("TITULA_", typeof(string));
		// Starting the three strings as empty keeps null out of the row when SetTable runs before
		// any load.
		TITULA_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("ASIENT_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("NROSER_", typeof(string));
		NROSER_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("PARII_", typeof(string));
		PARII_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("NOALAO_", typeof(bool));
		// With a composite key, one NUMERO_ may appear with several CHEQUE_ values; only a
		// repeated pair is rejected.
		base.PrimaryKey = new DataColumn[2] { base.Columns["NUMERO_"], base.Columns["CHEQUE_"] };
	}
}
