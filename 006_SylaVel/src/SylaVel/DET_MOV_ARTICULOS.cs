/*
 * Maps one DET_MOV_ARTICULOS record to a one-row DataTable and back. The constructor defines the
 * columns through Nueva. SetTable replaces the contents with a row built from the properties, and
 * SetProperty reads a given row into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class DET_MOV_ARTICULOS : Tabla
{
	public int NUMERO_ { get; set; }

	public int NROINT_ { get; set; }

	public string ARTICU_ { get; set; }

	public decimal CANTID_ { get; set; }

	public int CTRCOM_ { get; set; }

	public int TRANID_ { get; set; }

	public decimal STKFIS_ { get; set; }

	public int UBICAR_ { get; set; }

	public decimal PREPAR_ { get; set; }

	/// <summary>Nombre de la tabla, como lo arman las consultas de BEComproStock.</summary>
	public const string TABLA = "DET_MOV_ARTICULOS";

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["NROINT_"] = NROINT_;
		// ARTICU_ goes through FuncionesComunes.Left with 20, the MaxLength set on its column in
		// Nueva. A longer string would make the DataColumn reject the assignment.
		row["ARTICU_"] = FuncionesComunes.Left(ARTICU_, 20);
		row["CANTID_"] = CANTID_;
		row["CTRCOM_"] = CTRCOM_;
		row["TRANID_"] = TRANID_;
		row["STKFIS_"] = STKFIS_;
		row["UBICAR_"] = UBICAR_;
		row["PREPAR_"] = PREPAR_;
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
				// When the table is empty, this index throws and the catch leaves every property
				// unchanged.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NROINT_ = FuncionesComunes.NNInt32(r["NROINT_"]);
			ARTICU_ = FuncionesComunes.NNString(r["ARTICU_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			CTRCOM_ = FuncionesComunes.NNInt32(r["CTRCOM_"]);
			TRANID_ = FuncionesComunes.NNInt32(r["TRANID_"]);
			STKFIS_ = FuncionesComunes.NNDecimal(r["STKFIS_"]);
			UBICAR_ = FuncionesComunes.NNInt32(r["UBICAR_"]);
			PREPAR_ = FuncionesComunes.NNDecimal(r["PREPAR_"]);
		}
		catch (Exception)
		{
		}
	}

	public DET_MOV_ARTICULOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		// This literal matches TABLA, so the two must be changed together or TableName and TABLA
		// will differ.
		base.TableName = "DET_MOV_ARTICULOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NROINT_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("ARTICU_", typeof(string));
		dataColumn3.MaxLength = 20;
		ARTICU_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("CTRCOM_", typeof(int));
		DataColumn dataColumn6 = base.Columns.Add("TRANID_", typeof(int));
		DataColumn dataColumn7 = base.Columns.Add("STKFIS_", typeof(decimal));
		DataColumn dataColumn8 = base.Columns.Add("UBICAR_", typeof(int));
		// UBICAR_ and NUMERO_ are the only non-null columns. Since both properties are ints,
		// SetTable always supplies a value, 0 when unset.
		dataColumn8.AllowDBNull = false;
		DataColumn dataColumn9 = base.Columns.Add("PREPAR_", typeof(decimal));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
