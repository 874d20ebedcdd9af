/*
 * Carries one MOV_ARTICULOS record, keyed by NROINT_, between typed properties and the single row
 * of the inherited table. The constructor calls Nueva to add the columns and key. SetTable
 * rebuilds the row from the properties, and SetProperty loads the properties from a row; both work
 * by column name. Unlike MOVNOCONTABLES, its string columns set no MaxLength, and their values are
 * written without passing through Left.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NROINT_.
/// </summary>
public class MOV_ARTICULOS : Tabla
{
	public int NROINT_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NROCOM_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public short DEPOSI_ { get; set; }

	public int NRODEP_ { get; set; }

	public int INTDEP_ { get; set; }

	public int NROCON_ { get; set; }

	public string OBSERV_ { get; set; }

	public short RESPON_ { get; set; }

	public DateTime FECMOD_ { get; set; }

	public TimeSpan HORMOD_ { get; set; }

	public short USUARIO_ { get; set; }

	/// <summary>Nombre de la tabla, como lo arman las consultas de BEComproStock.</summary>
	public string TABLA_ => base.TableName;

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NROINT_"] = NROINT_;
		// COMPRO_, NROCOM_ and OBSERV_ are copied as they are; their columns set no MaxLength, so
		// no length limit applies.
		row["COMPRO_"] = COMPRO_;
		row["NROCOM_"] = NROCOM_;
		row["FECHA_"] = FECHA_;
		row["DEPOSI_"] = DEPOSI_;
		row["NRODEP_"] = NRODEP_;
		row["INTDEP_"] = INTDEP_;
		row["NROCON_"] = NROCON_;
		row["OBSERV_"] = OBSERV_;
		row["RESPON_"] = RESPON_;
		// FECMOD_ and HORMOD_ are separate DateTime and TimeSpan columns, written as set:
		// DateTime.MinValue and TimeSpan.Zero when never touched.
		row["FECMOD_"] = FECMOD_;
		row["HORMOD_"] = HORMOD_;
		row["USUARIO_"] = USUARIO_;
		// Rows.Add enforces NROINT_ as the key and the non-null DEPOSI_ and USUARIO_ columns. A
		// failure here is not caught.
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
				// If the table is empty, the index throws and nothing is loaded.
				r = base.Rows[0];
			}
			NROINT_ = FuncionesComunes.NNInt32(r["NROINT_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			NRODEP_ = FuncionesComunes.NNInt32(r["NRODEP_"]);
			INTDEP_ = FuncionesComunes.NNInt32(r["INTDEP_"]);
			NROCON_ = FuncionesComunes.NNInt32(r["NROCON_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			RESPON_ = FuncionesComunes.NNInt16(r["RESPON_"]);
			FECMOD_ = FuncionesComunes.NNDateTime(r["FECMOD_"]);
			HORMOD_ = FuncionesComunes.NNTimeSpan(r["HORMOD_"]);
			USUARIO_ = FuncionesComunes.NNInt16(r["USUARIO_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOV_ARTICULOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		// TABLA_ returns this same name, so it reads MOV_ARTICULOS once the constructor has run.
		base.TableName = "MOV_ARTICULOS";
		DataColumn dataColumn = base.Columns.Add("NROINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("COMPRO_", typeof(string));
		COMPRO_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("NROCOM_", typeof(string));
		NROCOM_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("DEPOSI_", typeof(short));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("NRODEP_", typeof(int));
		DataColumn dataColumn7 = base.Columns.Add("INTDEP_", typeof(int));
		DataColumn dataColumn8 = base.Columns.Add("NROCON_", typeof(int));
		DataColumn dataColumn9 = base.Columns.Add("OBSERV_", typeof(string));
		OBSERV_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("RESPON_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("FECMOD_", typeof(DateTime));
		DataColumn dataColumn12 = base.Columns.Add("HORMOD_", typeof(TimeSpan));
		DataColumn dataColumn13 = base.Columns.Add("USUARIO_", typeof(short));
		dataColumn13.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[1] { base.Columns["NROINT_"] };
	}
}
