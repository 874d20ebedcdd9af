/*
 * Moves one TIPOMOV record between five typed properties and a one-row table. The constructor runs
 * Nueva to define the columns and key, SetTable writes the properties as the only row, and
 * SetProperty reads a row back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class TIPOMOV : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CTAING_ { get; set; }

	public string CTAEGR_ { get; set; }

	public short CENCOS_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// NOMBRE_ goes in without a Left call, and Nueva gives its column no MaxLength. CTAING_
		// and CTAEGR_ are different: their columns allow 12 characters, and both are passed
		// through Left with that same limit.
		row["NOMBRE_"] = NOMBRE_;
		row["CTAING_"] = FuncionesComunes.Left(CTAING_, 12);
		row["CTAEGR_"] = FuncionesComunes.Left(CTAEGR_, 12);
		row["CENCOS_"] = CENCOS_;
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
			CTAING_ = FuncionesComunes.NNString(r["CTAING_"]);
			CTAEGR_ = FuncionesComunes.NNString(r["CTAEGR_"]);
			CENCOS_ = FuncionesComunes.NNInt16(r["CENCOS_"]);
		}
		catch (Exception)
		{
		}
	}

	public TIPOMOV(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TIPOMOV";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CTAING_", typeof(string));
		dataColumn3.MaxLength = 12;
		CTAING_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("CTAEGR_", typeof(string));
		dataColumn4.MaxLength = 12;
		CTAEGR_ = string.Empty;
		// CENCOS_ keeps the default AllowDBNull of true. Only NUMERO_ is forced non-null, which
		// the PrimaryKey below would also enforce.
		DataColumn dataColumn5 = base.Columns.Add("CENCOS_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
