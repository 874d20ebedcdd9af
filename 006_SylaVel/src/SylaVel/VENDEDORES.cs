/*
 * Holds one VENDEDORES record in eighteen typed properties and a single-row table. The constructor
 * runs Nueva to define the columns, the non-null rules on NUMERO_ and PERMISO_, and the NUMERO_
 * key. SetTable clears the table and writes the properties as its one row, and SetProperty copies
 * a row, or the first row when given null, back into the properties. Every column is named in all
 * three methods, so adding one means touching each of them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Salesperson table keyed by NUMERO_.
/// </summary>
public class VENDEDORES : Tabla
{
	public short NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string MAIL_ { get; set; }

	public string PASSWD_ { get; set; }

	public string CATEGO_ { get; set; }

	public string ZONA_ { get; set; }

	public string TAREA_ { get; set; }

	public string PRODUC_ { get; set; }

	public string ESTATUS_ { get; set; }

	public string BAJA_ { get; set; }

	public short USUARI_ { get; set; }

	public short PERMISO_ { get; set; }

	public decimal FACTOR_ { get; set; }

	public DateTime FECING_ { get; set; }

	public DateTime ACTIVO_ { get; set; }

	public bool DESHAB_ { get; set; }

	public string FORMU1_ { get; set; }

	public string FORMU2_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		// Each string property falls back to string.Empty when null instead of going through Left.
		// Nueva sets no MaxLength on these columns, so their length is not limited here.
		row["NOMBRE_"] = NOMBRE_ ?? string.Empty;
		row["MAIL_"] = MAIL_ ?? string.Empty;
		row["PASSWD_"] = PASSWD_ ?? string.Empty;
		row["CATEGO_"] = CATEGO_ ?? string.Empty;
		row["ZONA_"] = ZONA_ ?? string.Empty;
		row["TAREA_"] = TAREA_ ?? string.Empty;
		row["PRODUC_"] = PRODUC_ ?? string.Empty;
		row["ESTATUS_"] = ESTATUS_ ?? string.Empty;
		row["BAJA_"] = BAJA_ ?? string.Empty;
		// The short, decimal, DateTime and bool properties are written as they are. FECING_ and
		// ACTIVO_ go in as default(DateTime), which is DateTime.MinValue, if they were never
		// assigned.
		row["USUARI_"] = USUARI_;
		row["PERMISO_"] = PERMISO_;
		row["FACTOR_"] = FACTOR_;
		row["FECING_"] = FECING_;
		row["ACTIVO_"] = ACTIVO_;
		row["DESHAB_"] = DESHAB_;
		row["FORMU1_"] = FORMU1_ ?? string.Empty;
		row["FORMU2_"] = FORMU2_ ?? string.Empty;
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
			// Properties are filled in column order. When r lacks a column, for example FECING_,
			// then NUMERO_ through FACTOR_ already hold the new row's values, while FECING_ onward
			// keep their old ones.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			MAIL_ = FuncionesComunes.NNString(r["MAIL_"]);
			PASSWD_ = FuncionesComunes.NNString(r["PASSWD_"]);
			CATEGO_ = FuncionesComunes.NNString(r["CATEGO_"]);
			ZONA_ = FuncionesComunes.NNString(r["ZONA_"]);
			TAREA_ = FuncionesComunes.NNString(r["TAREA_"]);
			PRODUC_ = FuncionesComunes.NNString(r["PRODUC_"]);
			ESTATUS_ = FuncionesComunes.NNString(r["ESTATUS_"]);
			BAJA_ = FuncionesComunes.NNString(r["BAJA_"]);
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
			PERMISO_ = FuncionesComunes.NNInt16(r["PERMISO_"]);
			FACTOR_ = FuncionesComunes.NNDecimal(r["FACTOR_"]);
			FECING_ = FuncionesComunes.NNDateTime(r["FECING_"]);
			ACTIVO_ = FuncionesComunes.NNDateTime(r["ACTIVO_"]);
			DESHAB_ = FuncionesComunes.NNBoolean(r["DESHAB_"]);
			FORMU1_ = FuncionesComunes.NNString(r["FORMU1_"]);
			FORMU2_ = FuncionesComunes.NNString(r["FORMU2_"]);
		}
		catch (Exception)
		{
		}
	}

	public VENDEDORES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "VENDEDORES";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("MAIL_", typeof(string));
		MAIL_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("PASSWD_", typeof(string));
		PASSWD_ = string.Empty;
		DataColumn dataColumn5 = base.Columns.Add("CATEGO_", typeof(string));
		CATEGO_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("ZONA_", typeof(string));
		ZONA_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("TAREA_", typeof(string));
		TAREA_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("PRODUC_", typeof(string));
		PRODUC_ = string.Empty;
		DataColumn dataColumn9 = base.Columns.Add("ESTATUS_", typeof(string));
		ESTATUS_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("BAJA_", typeof(string));
		BAJA_ = string.Empty;
		DataColumn dataColumn11 = base.Columns.Add("USUARI_", typeof(short));
		DataColumn dataColumn12 = base.Columns.Add("PERMISO_", typeof(short));
		// PERMISO_ is the only non-key column that rejects DBNull. SetTable always writes it, as
		// zero if the property was never set.
		dataColumn12.AllowDBNull = false;
		DataColumn dataColumn13 = base.Columns.Add("FACTOR_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("FECING_", typeof(DateTime));
		DataColumn dataColumn15 = base.Columns.Add("ACTIVO_", typeof(DateTime));
		DataColumn dataColumn16 = base.Columns.Add("DESHAB_", typeof(bool));
		DataColumn dataColumn17 = base.Columns.Add("FORMU1_", typeof(string));
		FORMU1_ = string.Empty;
		DataColumn dataColumn18 = base.Columns.Add("FORMU2_", typeof(string));
		FORMU2_ = string.Empty;
		// The primary key makes NUMERO_ unique. Since SetTable clears the rows first, a duplicate
		// key can only come from rows added outside SetTable.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
