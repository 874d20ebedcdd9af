/*
 * Keeps one SUBRUBROS_ART record as properties and maps it to and from a single-row table keyed by
 * NUMERO_. Nueva lays out the six columns, SetTable replaces the table content with a row from the
 * properties, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Es el maestro de subrubros de articulos. Keyed by NUMERO_.
/// </summary>
public class SUBRUBROS_ART : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short RUBRO_ { get; set; }

	public decimal FACTOR_ { get; set; }

	public bool COMPUT_ { get; set; }

	public string FORMUL_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Left with 40 here, and with 250 for FORMUL_ below, keeps each text value within the
		// MaxLength set on its column.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["RUBRO_"] = RUBRO_;
		row["FACTOR_"] = FACTOR_;
		row["COMPUT_"] = COMPUT_;
		row["FORMUL_"] = FuncionesComunes.Left(FORMUL_, 250);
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
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			// RUBRO_ is copied as a plain short; nothing here checks it against any other table.
			RUBRO_ = FuncionesComunes.NNInt16(r["RUBRO_"]);
			FACTOR_ = FuncionesComunes.NNDecimal(r["FACTOR_"]);
			COMPUT_ = FuncionesComunes.NNBoolean(r["COMPUT_"]);
			FORMUL_ = FuncionesComunes.NNString(r["FORMUL_"]);
		}
		catch (Exception)
		{
		}
	}

	public SUBRUBROS_ART(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "SUBRUBROS_ART";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("RUBRO_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("FACTOR_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("COMPUT_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("FORMUL_", typeof(string));
		dataColumn6.MaxLength = 250;
		FORMUL_ = string.Empty;
		// Only NUMERO_ is non-null and unique; NOMBRE_ and FORMUL_ start as empty strings, and the
		// rest start at 0 or false.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
