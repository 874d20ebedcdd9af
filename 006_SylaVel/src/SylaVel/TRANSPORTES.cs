/*
 * Keeps one TRANSPORTES record as ten typed properties mirrored by a one-row table. The
 * constructor's call to Nueva builds the columns and makes the int CUENTA_ the primary key.
 * SetTable rebuilds the table as a single row from the properties, and SetProperty copies a row,
 * or the first one, back into them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Carrier table keyed by NUMERO_.
/// </summary>
public class TRANSPORTES : Tabla
{
	public int CUENTA_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string CUIT_ { get; set; }

	public string DOMICI_ { get; set; }

	public string LOCALI_ { get; set; }

	public string TELEFO_ { get; set; }

	public string COLOR_ { get; set; }

	public string SALIDA_ { get; set; }

	public short PRIORI_ { get; set; }

	public string OBSERV_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["CUENTA_"] = CUENTA_;
		// Null strings are replaced with string.Empty rather than passed through Left, since Nueva
		// gives these columns no MaxLength. So a property set to null after construction never
		// reaches the row as a null.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["CUIT_"] = CUIT_ ?? string.Empty;
		row["DOMICI_"] = DOMICI_ ?? string.Empty;
		row["LOCALI_"] = LOCALI_ ?? string.Empty;
		row["TELEFO_"] = TELEFO_ ?? string.Empty;
		row["COLOR_"] = COLOR_ ?? string.Empty;
		row["SALIDA_"] = SALIDA_ ?? string.Empty;
		row["PRIORI_"] = PRIORI_;
		row["OBSERV_"] = OBSERV_ ?? string.Empty;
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
			// The key column is CUENTA_, read with NNInt32 to match its int type; this class has
			// no NUMERO_ property or column.
			CUENTA_ = FuncionesComunes.NNInt32(r["CUENTA_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			DOMICI_ = FuncionesComunes.NNString(r["DOMICI_"]);
			LOCALI_ = FuncionesComunes.NNString(r["LOCALI_"]);
			TELEFO_ = FuncionesComunes.NNString(r["TELEFO_"]);
			COLOR_ = FuncionesComunes.NNString(r["COLOR_"]);
			SALIDA_ = FuncionesComunes.NNString(r["SALIDA_"]);
			PRIORI_ = FuncionesComunes.NNInt16(r["PRIORI_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
		}
		catch (Exception)
		{
		}
	}

	public TRANSPORTES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "TRANSPORTES";
		DataColumn dataColumn = base.Columns.Add("CUENTA_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("CUIT_", typeof(string));
		CUIT_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("DOMICI_", typeof(string));
		DOMICI_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("LOCALI_", typeof(string));
		LOCALI_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("TELEFO_", typeof(string));
		TELEFO_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("COLOR_", typeof(string));
		COLOR_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("SALIDA_", typeof(string));
		SALIDA_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("PRIORI_", typeof(short));
		DataColumn dataColumn10 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		// Making CUENTA_ the PrimaryKey also makes that column unique and non-null, repeating the
		// AllowDBNull rule set above.
		base.PrimaryKey = new DataColumn[1] { base.Columns["CUENTA_"] };
	}
}
