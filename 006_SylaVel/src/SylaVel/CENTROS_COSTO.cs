/*
 * Holds one CENTROS_COSTO record as typed properties and copies it into, and out of, a single-row
 * table with seven columns that Nueva builds. SetTable trims the two length-limited strings to
 * their column limits before writing. SetProperty reads each cell back through the
 * FuncionesComunes helper for its type.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class CENTROS_COSTO : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public bool DESHAB_ { get; set; }

	public short UNINEG_ { get; set; }

	public int CUENTA_ { get; set; }

	public bool ESVENTA_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Left is called with 40 here and with 100 for OBSERV_, the MaxLength values Nueva gives
		// those columns. The remaining columns take the property as it is.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["DESHAB_"] = DESHAB_;
		row["UNINEG_"] = UNINEG_;
		row["CUENTA_"] = CUENTA_;
		row["ESVENTA_"] = ESVENTA_;
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 100);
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
			// NUMERO_ is a short, so the key is read with NNInt16 and must fit the 16-bit range.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DESHAB_ = FuncionesComunes.NNBoolean(r["DESHAB_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			CUENTA_ = FuncionesComunes.NNInt32(r["CUENTA_"]);
			ESVENTA_ = FuncionesComunes.NNBoolean(r["ESVENTA_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
		}
		catch (Exception)
		{
		}
	}

	public CENTROS_COSTO(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CENTROS_COSTO";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("DESHAB_", typeof(bool));
		DataColumn dataColumn4 = base.Columns.Add("UNINEG_", typeof(short));
		// UNINEG_ and CUENTA_ refuse DBNull although they are not part of the key. SetTable always
		// fills them because their properties are value types.
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("CUENTA_", typeof(int));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("ESVENTA_", typeof(bool));
		DataColumn dataColumn7 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn7.MaxLength = 100;
		OBSERV_ = string.Empty;
		// Only NUMERO_ forms the key, so two centres may share a NOMBRE_.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
