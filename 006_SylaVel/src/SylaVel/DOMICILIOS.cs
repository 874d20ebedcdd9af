/*
 * Holds one DOMICILIOS record as typed properties and moves it between them and a one-row
 * DataTable whose columns Nueva creates at construction. SetTable writes the properties as the
 * table's only row, passing each string through FuncionesComunes.Left with its column's length.
 * SetProperty reads a row back into the properties.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMERO_.
/// </summary>
public class DOMICILIOS : Tabla
{
	public int NUMERO_ { get; set; }

	public int CUENTA_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DOMICI_ { get; set; }

	public string BARRIO_ { get; set; }

	public int LOCALI_ { get; set; }

	public string CODPOS_ { get; set; }

	public string TELEFO_ { get; set; }

	public int TRANSP_ { get; set; }

	public short CODAFI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["CUENTA_"] = CUENTA_;
		// The limits 100, 100, 40, 10 and 40 repeat the MaxLength values declared in Nueva for
		// NOMBRE_, DOMICI_, BARRIO_, CODPOS_ and TELEFO_. A DataColumn rejects strings beyond its
		// MaxLength, so any change must be made in both places.
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 100);
		row["DOMICI_"] = FuncionesComunes.Left(DOMICI_, 100);
		row["BARRIO_"] = FuncionesComunes.Left(BARRIO_, 40);
		row["LOCALI_"] = LOCALI_;
		row["CODPOS_"] = FuncionesComunes.Left(CODPOS_, 10);
		row["TELEFO_"] = FuncionesComunes.Left(TELEFO_, 40);
		row["TRANSP_"] = TRANSP_;
		row["CODAFI_"] = CODAFI_;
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
			// Reads run in column order. A failure at, say, CODPOS_ leaves NUMERO_ through LOCALI_
			// updated while CODPOS_, TELEFO_, TRANSP_ and CODAFI_ stay as they were.
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			CUENTA_ = FuncionesComunes.NNInt32(r["CUENTA_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DOMICI_ = FuncionesComunes.NNString(r["DOMICI_"]);
			BARRIO_ = FuncionesComunes.NNString(r["BARRIO_"]);
			LOCALI_ = FuncionesComunes.NNInt32(r["LOCALI_"]);
			CODPOS_ = FuncionesComunes.NNString(r["CODPOS_"]);
			TELEFO_ = FuncionesComunes.NNString(r["TELEFO_"]);
			TRANSP_ = FuncionesComunes.NNInt32(r["TRANSP_"]);
			CODAFI_ = FuncionesComunes.NNInt16(r["CODAFI_"]);
		}
		catch (Exception)
		{
		}
	}

	public DOMICILIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DOMICILIOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CUENTA_", typeof(int));
		DataColumn dataColumn3 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn3.MaxLength = 100;
		// String properties start empty, so a SetTable before any assignment writes text rather
		// than null.
		NOMBRE_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("DOMICI_", typeof(string));
		dataColumn4.MaxLength = 100;
		DOMICI_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("BARRIO_", typeof(string));
		dataColumn5.MaxLength = 40;
		BARRIO_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("LOCALI_", typeof(int));
		DataColumn dataColumn7 = base.Columns.Add("CODPOS_", typeof(string));
		dataColumn7.MaxLength = 10;
		CODPOS_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("TELEFO_", typeof(string));
		dataColumn8.MaxLength = 40;
		TELEFO_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("TRANSP_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("CODAFI_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
