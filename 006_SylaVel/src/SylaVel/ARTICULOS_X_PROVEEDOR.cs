/*
 * Maps one ARTICULOS_X_PROVEEDOR record onto a DataTable whose key spans ARTICU_, PROVEE_ and
 * PROCES_. Nueva defines the five columns and resets the two strings. SetTable writes the
 * properties into one fresh row, and SetProperty reads a row back in the same order.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ARTICU_, PROVEE_, PROCES_.
/// </summary>
public class ARTICULOS_X_PROVEEDOR : Tabla
{
	public string ARTICU_ { get; set; }

	public int PROVEE_ { get; set; }

	public decimal PRECIO_ { get; set; }

	public short PROCES_ { get; set; }

	public string STRDES_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ARTICU_"] = FuncionesComunes.Left(ARTICU_, 20);
		row["PROVEE_"] = PROVEE_;
		// PRECIO_ is a plain decimal with no null rule. SetTable writes the property even while it
		// is still 0.
		row["PRECIO_"] = PRECIO_;
		row["PROCES_"] = PROCES_;
		row["STRDES_"] = FuncionesComunes.Left(STRDES_, 20);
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
			// If ARTICU_ is read but a later column fails, the catch leaves the record half
			// updated, with the remaining properties holding earlier values.
			ARTICU_ = FuncionesComunes.NNString(r["ARTICU_"]);
			PROVEE_ = FuncionesComunes.NNInt32(r["PROVEE_"]);
			PRECIO_ = FuncionesComunes.NNDecimal(r["PRECIO_"]);
			PROCES_ = FuncionesComunes.NNInt16(r["PROCES_"]);
			STRDES_ = FuncionesComunes.NNString(r["STRDES_"]);
		}
		catch (Exception)
		{
		}
	}

	public ARTICULOS_X_PROVEEDOR(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "ARTICULOS_X_PROVEEDOR";
		DataColumn dataColumn = base.Columns.Add("ARTICU_", typeof(string));
		dataColumn.MaxLength = 20;
		ARTICU_ = string.Empty;
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("PROVEE_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("PRECIO_", typeof(decimal));
		DataColumn dataColumn4 = base.Columns.Add("PROCES_", typeof(short));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("STRDES_", typeof(string));
		dataColumn5.MaxLength = 20;
		STRDES_ = string.Empty;
		// Two rows clash only if all three key columns match. The same ARTICU_ and PROVEE_ with
		// PROCES_ 1 and 2 are separate rows.
		base.PrimaryKey = new DataColumn[3] { base.Columns["ARTICU_"], base.Columns["PROVEE_"], base.Columns["PROCES_"] };
	}
}
