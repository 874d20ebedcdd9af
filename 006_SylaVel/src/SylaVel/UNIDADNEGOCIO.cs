/*
 * Carries one UNIDADNEGOCIO record as four typed properties backed by a one-row table. Nueva,
 * called by the constructor, builds the columns and the NUMERO_ key; SetTable writes the
 * properties as the only row, and SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class UNIDADNEGOCIO : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public short EMPRES_ { get; set; }

	public string CTACOS_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// All four columns reject DBNull here, and SetTable writes every one of them. NOMBRE_ and
		// CTACOS_ pass through Left with their MaxLength of 40 and 12.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["EMPRES_"] = EMPRES_;
		row["CTACOS_"] = FuncionesComunes.Left(CTACOS_, 12);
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
			EMPRES_ = FuncionesComunes.NNInt16(r["EMPRES_"]);
			CTACOS_ = FuncionesComunes.NNString(r["CTACOS_"]);
		}
		catch (Exception)
		{
		}
	}

	public UNIDADNEGOCIO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "UNIDADNEGOCIO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("EMPRES_", typeof(short));
		// EMPRES_ is non-null too. A short property that was never set is written as zero, which
		// satisfies that rule.
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("CTACOS_", typeof(string));
		dataColumn4.MaxLength = 12;
		CTACOS_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
