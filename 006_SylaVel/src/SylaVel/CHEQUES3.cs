/*
 * Mirrors one CHEQUES3 record between fifteen typed properties and a one-row table keyed by
 * NUMINT_. Nueva builds the columns, with seven of them required. SetTable replaces the sole row
 * from the properties and trims TITULA_ to its limit. SetProperty reads a row back column by
 * column and stops silently at the first failure. The static string fields are shared by every
 * instance and are separate from the columns.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class CHEQUES3 : Tabla
{
	// Nombres de columna de una fila de cheque que lee BETesoreria.GrabarCanjeCheques: ningún archivo da su texto, se declaran sin él.
	public static readonly string _BANCO;
	/// <summary>
	/// Being static readonly, these can only be assigned during CHEQUES3's static initialization,
	/// after which every reader sees the same value. _DOCBLOQ and _PROPIO pair with no column that
	/// Nueva creates, unlike the others, whose names echo a column.
	/// </summary>
	public static readonly string _DOCBLOQ;
	public static readonly string _DOCUME;
	public static readonly string _FECHA;
	public static readonly string _FECVEN;
	public static readonly string _MONTO;
	public static readonly string _NOALAO;
	public static readonly string _NUMERO;
	public static readonly string _PROPIO;
	public static readonly string _TERCER;
	public static readonly string _TITULA;

	/// <summary>
	/// NUMINT_ is the sole key; NUMERO_ below is an ordinary required column and may repeat across
	/// rows.
	/// </summary>
	public int NUMINT_ { get; set; }

	public short BANCO_ { get; set; }

	public int NUMERO_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public decimal MONTO_ { get; set; }

	public short MONEDA_ { get; set; }

	public decimal TASA_ { get; set; }

	public string TITULA_ { get; set; }

	public bool NOALAO_ { get; set; }

	public bool TERCER_ { get; set; }

	public short TRANDE_ { get; set; }

	public int TRANID_ { get; set; }

	public bool DOCUME_ { get; set; }

	public bool E_CHEQ_ { get; set; }

	public override void SetTable()
	{
		// Clearing before adding keeps one row, so the unique NUMINT_ key never collides inside
		// SetTable.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["BANCO_"] = BANCO_;
		row["NUMERO_"] = NUMERO_;
		row["FECHA_"] = FECHA_;
		row["FECVEN_"] = FECVEN_;
		row["MONTO_"] = MONTO_;
		row["MONEDA_"] = MONEDA_;
		row["TASA_"] = TASA_;
		// Left is called with 50, the MaxLength Nueva sets on TITULA_, because a longer string
		// would be rejected by the column.
		row["TITULA_"] = FuncionesComunes.Left(TITULA_, 50);
		row["NOALAO_"] = NOALAO_;
		row["TERCER_"] = TERCER_;
		row["TRANDE_"] = TRANDE_;
		row["TRANID_"] = TRANID_;
		row["DOCUME_"] = DOCUME_;
		row["E_CHEQ_"] = E_CHEQ_;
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
				// If the table is empty, Rows[0] throws and the catch keeps every property as it
				// was.
				r = base.Rows[0];
			}
			// The read order matches the column order, so a conversion failure on one cell leaves
			// later properties with their previous values.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			BANCO_ = FuncionesComunes.NNInt16(r["BANCO_"]);
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			MONTO_ = FuncionesComunes.NNDecimal(r["MONTO_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			// TASA_ is read as a decimal like MONTO_, though its column, unlike MONTO_, accepts
			// DBNull.
			TASA_ = FuncionesComunes.NNDecimal(r["TASA_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
			NOALAO_ = FuncionesComunes.NNBoolean(r["NOALAO_"]);
			TERCER_ = FuncionesComunes.NNBoolean(r["TERCER_"]);
			TRANDE_ = FuncionesComunes.NNInt16(r["TRANDE_"]);
			TRANID_ = FuncionesComunes.NNInt32(r["TRANID_"]);
			DOCUME_ = FuncionesComunes.NNBoolean(r["DOCUME_"]);
			E_CHEQ_ = FuncionesComunes.NNBoolean(r["E_CHEQ_"]);
		}
		catch (Exception)
		{
		}
	}

	public CHEQUES3(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "CHEQUES3";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		// NUMINT_ through MONEDA_, seven columns in all, refuse DBNull. The eight added after them
		// accept it.
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("BANCO_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("FECHA_", typeof(DateTime));
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("FECVEN_", typeof(DateTime));
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("MONTO_", typeof(decimal));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("MONEDA_", typeof(short));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("TASA_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("TITULA_", typeof(string));
		// This limit is the reason SetTable trims TITULA_ to 50 characters.
		dataColumn9.MaxLength = 50;
		TITULA_ = string.Empty;
		DataColumn dataColumn10 = base.Columns.Add("NOALAO_", typeof(bool));
		DataColumn dataColumn11 = base.Columns.Add("TERCER_", typeof(bool));
		DataColumn dataColumn12 = base.Columns.Add("TRANDE_", typeof(short));
		DataColumn dataColumn13 = base.Columns.Add("TRANID_", typeof(int));
		DataColumn dataColumn14 = base.Columns.Add("DOCUME_", typeof(bool));
		// E_CHEQ_ is the last column, so SetTable and SetProperty must keep handling it in step
		// with this declaration.
		DataColumn dataColumn15 = base.Columns.Add("E_CHEQ_", typeof(bool));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
