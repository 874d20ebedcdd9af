/*
 * Maps one ALICUOTASPER record of strings, dates, a decimal and an int onto a DataTable keyed by
 * CUIT_. Nueva defines the ten columns and resets only the string properties. SetTable then turns
 * the current properties into the table's only row, and SetProperty reads a row back field by
 * field. Both methods look columns up by the names Nueva created, so a rename must be made in all
 * three places.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by CUIT_.
/// </summary>
public class ALICUOTASPER : Tabla
{
	public string REGIME_ { get; set; }

	public DateTime FECPUB_ { get; set; }

	public DateTime VIGHST_ { get; set; }

	public string CUIT_ { get; set; }

	public string TIPCON_ { get; set; }

	public string SUJETO_ { get; set; }

	public string CAMBIO_ { get; set; }

	public decimal ALICUO_ { get; set; }

	public DateTime VIGDSD_ { get; set; }

	public int JURISD_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// Every one-character column is capped at 1 both here and by its MaxLength, and CUIT_ is
		// capped at 11. A cap passed to Left must stay equal to the MaxLength in Nueva, because a
		// longer string is rejected when assigned.
		row["REGIME_"] = FuncionesComunes.Left(REGIME_, 1);
		// Nueva does not reset the date properties. On a fresh instance FECPUB_, VIGHST_ and
		// VIGDSD_ therefore hold DateTime.MinValue, and SetTable writes that value rather than
		// DBNull.
		row["FECPUB_"] = FECPUB_;
		row["VIGHST_"] = VIGHST_;
		row["CUIT_"] = FuncionesComunes.Left(CUIT_, 11);
		row["TIPCON_"] = FuncionesComunes.Left(TIPCON_, 1);
		row["SUJETO_"] = FuncionesComunes.Left(SUJETO_, 1);
		row["CAMBIO_"] = FuncionesComunes.Left(CAMBIO_, 1);
		row["ALICUO_"] = ALICUO_;
		row["VIGDSD_"] = VIGDSD_;
		row["JURISD_"] = JURISD_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// If r is null and no rows are loaded, Rows[0] throws, the catch swallows the
			// exception and no property changes.
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Properties are filled in order. If a column is missing or fails to convert part way
			// through, the properties before it take the new values and the rest keep their old
			// ones.
			REGIME_ = FuncionesComunes.NNString(r["REGIME_"]);
			FECPUB_ = FuncionesComunes.NNDateTime(r["FECPUB_"]);
			VIGHST_ = FuncionesComunes.NNDateTime(r["VIGHST_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			TIPCON_ = FuncionesComunes.NNString(r["TIPCON_"]);
			SUJETO_ = FuncionesComunes.NNString(r["SUJETO_"]);
			CAMBIO_ = FuncionesComunes.NNString(r["CAMBIO_"]);
			ALICUO_ = FuncionesComunes.NNDecimal(r["ALICUO_"]);
			VIGDSD_ = FuncionesComunes.NNDateTime(r["VIGDSD_"]);
			JURISD_ = FuncionesComunes.NNInt32(r["JURISD_"]);
		}
		catch (Exception)
		{
		}
	}

	public ALICUOTASPER(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ALICUOTASPER";
		DataColumn dataColumn = base.Columns.Add("REGIME_", typeof(string));
		dataColumn.MaxLength = 1;
		REGIME_ = string.Empty;
		DataColumn dataColumn2 = base.Columns.Add("FECPUB_", typeof(DateTime));
		DataColumn dataColumn3 = base.Columns.Add("VIGHST_", typeof(DateTime));
		DataColumn dataColumn4 = base.Columns.Add("CUIT_", typeof(string));
		dataColumn4.MaxLength = 11;
		CUIT_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("TIPCON_", typeof(string));
		dataColumn5.MaxLength = 1;
		TIPCON_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("SUJETO_", typeof(string));
		dataColumn6.MaxLength = 1;
		SUJETO_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("CAMBIO_", typeof(string));
		dataColumn7.MaxLength = 1;
		CAMBIO_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("ALICUO_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("VIGDSD_", typeof(DateTime));
		DataColumn dataColumn10 = base.Columns.Add("JURISD_", typeof(int));
		// The key is set last so that CUIT_ already exists. Setting PrimaryKey also makes CUIT_
		// unique, so rows loaded into this table cannot share a CUIT_.
		base.PrimaryKey = new DataColumn[1] { base.Columns["CUIT_"] };
	}
}
