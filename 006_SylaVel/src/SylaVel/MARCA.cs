/*
 * Holds one MARCA record as properties and moves it to and from a one-row DataTable that Nueva
 * builds in the constructor. SetTable rebuilds the table's only row from the properties, and
 * SetProperty reads a row back by column name through FuncionesComunes converters.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class MARCA : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string OBSERV_ { get; set; }

	public bool VTAWEB_ { get; set; }

	public int NIVEL_DESTACADO_ { get; set; }

	public int IMAGEN_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// The lengths passed to Left, 40 here and 250 for OBSERV_, equal the MaxLength values set
		// in Nueva. A DataColumn rejects a longer string with an ArgumentException, so the two
		// numbers must change together.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 250);
		row["VTAWEB_"] = VTAWEB_;
		row["NIVEL_DESTACADO_"] = NIVEL_DESTACADO_;
		row["IMAGEN_"] = IMAGEN_;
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
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			VTAWEB_ = FuncionesComunes.NNBoolean(r["VTAWEB_"]);
			NIVEL_DESTACADO_ = FuncionesComunes.NNInt32(r["NIVEL_DESTACADO_"]);
			IMAGEN_ = FuncionesComunes.NNInt32(r["IMAGEN_"]);
		}
		catch (Exception)
		{
		}
	}

	public MARCA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MARCA";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn3.MaxLength = 250;
		OBSERV_ = string.Empty;
		// Only NUMERO_ refuses DBNull. VTAWEB_ and the two int columns allow it, yet SetTable
		// always fills them from value-typed properties, with false or 0 when never set.
		DataColumn dataColumn4 = base.Columns.Add("VTAWEB_", typeof(bool));
		DataColumn dataColumn5 = base.Columns.Add("NIVEL_DESTACADO_", typeof(int));
		DataColumn dataColumn6 = base.Columns.Add("IMAGEN_", typeof(int));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
