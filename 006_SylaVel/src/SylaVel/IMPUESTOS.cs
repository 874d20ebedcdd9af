/*
 * Carries one record of 24 fields between typed properties and the inherited table: integers,
 * flags, decimals and length-limited strings. The constructor calls Nueva, which adds the columns,
 * fixes each string column's MaxLength, sets those string properties to string.Empty and keys the
 * table on NUMERO_. SetTable clears the table and writes the properties as its only row.
 * SetProperty does the reverse for a given row, or for the first row when given null. The column
 * list in Nueva, the writes in SetTable and the reads in SetProperty must all name the same
 * columns.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// One row per tax used to generate perceptions. ACTIVO decides whether it applies. Keyed by NUMERO_.
/// </summary>
public class IMPUESTOS : Tabla
{
	public int NUMERO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public string DESCRI_ { get; set; }

	public short TIPO_ { get; set; }

	public bool ACTIVO_ { get; set; }

	public short GENERA_ { get; set; }

	public short PROVIN_ { get; set; }

	public int LOCALI_ { get; set; }

	public bool PTODOS_ { get; set; }

	public string TIPPRO_ { get; set; }

	public short TIPCOM_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NOSUJE_ { get; set; }

	public int VALSUJ_ { get; set; }

	public bool ALICLI_ { get; set; }

	public decimal ALICUO_ { get; set; }

	public decimal MINIMO_ { get; set; }

	public decimal IVA_ { get; set; }

	public bool PADRON_ { get; set; }

	public string URLPAD_ { get; set; }

	public string CUENTA_ { get; set; }

	public string CODIGO_ { get; set; }

	public short NROCMU_ { get; set; }

	public decimal PORCMU_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		// A column name written here that Nueva did not add makes the row indexer throw. Unlike
		// SetProperty, nothing here catches that, so the exception reaches the caller.
		row["NUMERO_"] = NUMERO_;
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 40);
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 250);
		row["TIPO_"] = TIPO_;
		row["ACTIVO_"] = ACTIVO_;
		row["GENERA_"] = GENERA_;
		row["PROVIN_"] = PROVIN_;
		row["LOCALI_"] = LOCALI_;
		row["PTODOS_"] = PTODOS_;
		// Each Left length matches the MaxLength set in Nueva: TIPPRO_, COMPRO_ and NOSUJE_ 250,
		// URLPAD_ 100, CUENTA_ 12, CODIGO_ 10. A string longer than its column's MaxLength makes
		// the assignment throw, so both figures must change together.
		row["TIPPRO_"] = FuncionesComunes.Left(TIPPRO_, 250);
		row["TIPCOM_"] = TIPCOM_;
		row["COMPRO_"] = FuncionesComunes.Left(COMPRO_, 250);
		row["NOSUJE_"] = FuncionesComunes.Left(NOSUJE_, 250);
		row["VALSUJ_"] = VALSUJ_;
		row["ALICLI_"] = ALICLI_;
		row["ALICUO_"] = ALICUO_;
		row["MINIMO_"] = MINIMO_;
		row["IVA_"] = IVA_;
		row["PADRON_"] = PADRON_;
		row["URLPAD_"] = FuncionesComunes.Left(URLPAD_, 100);
		row["CUENTA_"] = FuncionesComunes.Left(CUENTA_, 12);
		row["CODIGO_"] = FuncionesComunes.Left(CODIGO_, 10);
		row["NROCMU_"] = NROCMU_;
		row["PORCMU_"] = PORCMU_;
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
				// With a null argument and an empty table, Rows[0] throws and the catch swallows
				// it. All 24 properties then keep their previous values.
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			TIPO_ = FuncionesComunes.NNInt16(r["TIPO_"]);
			ACTIVO_ = FuncionesComunes.NNBoolean(r["ACTIVO_"]);
			GENERA_ = FuncionesComunes.NNInt16(r["GENERA_"]);
			PROVIN_ = FuncionesComunes.NNInt16(r["PROVIN_"]);
			LOCALI_ = FuncionesComunes.NNInt32(r["LOCALI_"]);
			PTODOS_ = FuncionesComunes.NNBoolean(r["PTODOS_"]);
			TIPPRO_ = FuncionesComunes.NNString(r["TIPPRO_"]);
			// Reads run in declaration order. If TIPCOM_ fails, the ten properties before it are
			// already updated, while TIPCOM_ and the thirteen after it are not.
			TIPCOM_ = FuncionesComunes.NNInt16(r["TIPCOM_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NOSUJE_ = FuncionesComunes.NNString(r["NOSUJE_"]);
			VALSUJ_ = FuncionesComunes.NNInt32(r["VALSUJ_"]);
			ALICLI_ = FuncionesComunes.NNBoolean(r["ALICLI_"]);
			ALICUO_ = FuncionesComunes.NNDecimal(r["ALICUO_"]);
			MINIMO_ = FuncionesComunes.NNDecimal(r["MINIMO_"]);
			IVA_ = FuncionesComunes.NNDecimal(r["IVA_"]);
			PADRON_ = FuncionesComunes.NNBoolean(r["PADRON_"]);
			URLPAD_ = FuncionesComunes.NNString(r["URLPAD_"]);
			CUENTA_ = FuncionesComunes.NNString(r["CUENTA_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			NROCMU_ = FuncionesComunes.NNInt16(r["NROCMU_"]);
			PORCMU_ = FuncionesComunes.NNDecimal(r["PORCMU_"]);
		}
		catch (Exception)
		{
		}
	}

	public IMPUESTOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "IMPUESTOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn2.MaxLength = 40;
		NOMBRE_ = string.Empty;
		DataColumn dataColumn3 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn3.MaxLength = 250;
		DESCRI_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("TIPO_", typeof(short));
		DataColumn dataColumn5 = base.Columns.Add("ACTIVO_", typeof(bool));
		DataColumn dataColumn6 = base.Columns.Add("GENERA_", typeof(short));
		DataColumn dataColumn7 = base.Columns.Add("PROVIN_", typeof(short));
		// PROVIN_, LOCALI_ and CUENTA_ are the only non-key columns that refuse null. SetTable
		// always fills them from the properties, so this rule only takes effect for rows added
		// some other way.
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("LOCALI_", typeof(int));
		dataColumn8.AllowDBNull = false;
		DataColumn dataColumn9 = base.Columns.Add("PTODOS_", typeof(bool));
		DataColumn dataColumn10 = base.Columns.Add("TIPPRO_", typeof(string));
		dataColumn10.MaxLength = 250;
		TIPPRO_ = string.Empty;
		DataColumn dataColumn11 = base.Columns.Add("TIPCOM_", typeof(short));
		DataColumn dataColumn12 = base.Columns.Add("COMPRO_", typeof(string));
		dataColumn12.MaxLength = 250;
		COMPRO_ = string.Empty;
		DataColumn dataColumn13 = base.Columns.Add("NOSUJE_", typeof(string));
		dataColumn13.MaxLength = 250;
		NOSUJE_ = string.Empty;
		DataColumn dataColumn14 = base.Columns.Add("VALSUJ_", typeof(int));
		DataColumn dataColumn15 = base.Columns.Add("ALICLI_", typeof(bool));
		// The four decimal columns get no precision or scale here, so the table stores whatever
		// decimal value the property holds.
		DataColumn dataColumn16 = base.Columns.Add("ALICUO_", typeof(decimal));
		DataColumn dataColumn17 = base.Columns.Add("MINIMO_", typeof(decimal));
		DataColumn dataColumn18 = base.Columns.Add("IVA_", typeof(decimal));
		DataColumn dataColumn19 = base.Columns.Add("PADRON_", typeof(bool));
		DataColumn dataColumn20 = base.Columns.Add("URLPAD_", typeof(string));
		dataColumn20.MaxLength = 100;
		URLPAD_ = string.Empty;
		DataColumn dataColumn21 = base.Columns.Add("CUENTA_", typeof(string));
		dataColumn21.MaxLength = 12;
		CUENTA_ = string.Empty;
		dataColumn21.AllowDBNull = false;
		DataColumn dataColumn22 = base.Columns.Add("CODIGO_", typeof(string));
		dataColumn22.MaxLength = 10;
		CODIGO_ = string.Empty;
		DataColumn dataColumn23 = base.Columns.Add("NROCMU_", typeof(short));
		DataColumn dataColumn24 = base.Columns.Add("PORCMU_", typeof(decimal));
		// Making NUMERO_ the key also makes it unique, so two rows with the same number cannot
		// coexist in the table.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
