/*
 * Maps one MOVNOCONTABLES record, keyed by NUMINT_ alone, between forty typed properties and a
 * one-row table. The constructor runs Nueva once to build the schema; Nueva sets MaxLength on the
 * string columns and starts those string properties as empty. SetTable clears the table and writes
 * every property into a new row. SetProperty reads a row back. For each string, the length passed
 * to Left in SetTable matches the MaxLength set in Nueva, and both methods follow the column order
 * of Nueva.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class MOVNOCONTABLES : Tabla
{
	public int NUMINT_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NROCOM_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public int CTACTE_ { get; set; }

	public string ATENCI_ { get; set; }

	public short MONEDA_ { get; set; }

	public decimal TASA_ { get; set; }

	public short UNINEG_ { get; set; }

	public string OBSERV_ { get; set; }

	public decimal ALICU1_ { get; set; }

	public decimal ALICU2_ { get; set; }

	public decimal NETO1_ { get; set; }

	public decimal NETO2_ { get; set; }

	public decimal NOGRAB_ { get; set; }

	public decimal IVA1_ { get; set; }

	public decimal IVA2_ { get; set; }

	public decimal TOTAL_ { get; set; }

	public decimal DESCUE_ { get; set; }

	public string STRDES_ { get; set; }

	public decimal PORDES_ { get; set; }

	public short FORPAG_ { get; set; }

	public short LISPRE_ { get; set; }

	public decimal FACTOR_ { get; set; }

	public short VENDED_ { get; set; }

	public short RESPON_ { get; set; }

	public short DEPOSI_ { get; set; }

	public int NUMORI_ { get; set; }

	public short DEPORI_ { get; set; }

	public DateTime FECANU_ { get; set; }

	public short ESTADO_ { get; set; }

	public string NRODES_ { get; set; }

	public decimal IMPINT_ { get; set; }

	public string TEXTO1_ { get; set; }

	public string TEXTO2_ { get; set; }

	public decimal CANTI1_ { get; set; }

	public decimal CANTI2_ { get; set; }

	public TimeSpan HORA_ { get; set; }

	public DateTime FECING_ { get; set; }

	public string TITULA_ { get; set; }

	public override void SetTable()
	{
		// Clearing first leaves a single row, so adding a record with the same NUMINT_ again does
		// not clash with the key.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		// The 3 passed to Left equals the MaxLength of COMPRO_ set in Nueva. The column refuses a
		// longer string when it is assigned, so both numbers must change together. The same
		// pairing holds for every Left call below, for example 13 for NROCOM_ and 10240 for
		// OBSERV_.
		row["COMPRO_"] = FuncionesComunes.Left(COMPRO_, 3);
		row["NROCOM_"] = FuncionesComunes.Left(NROCOM_, 13);
		// The FECHA_, FECVEN_ and FECANU_ columns allow null, but these DateTime properties always
		// write a value: DateTime.MinValue when never set.
		row["FECHA_"] = FECHA_;
		row["FECVEN_"] = FECVEN_;
		row["CTACTE_"] = CTACTE_;
		row["ATENCI_"] = FuncionesComunes.Left(ATENCI_, 1024);
		row["MONEDA_"] = MONEDA_;
		row["TASA_"] = TASA_;
		row["UNINEG_"] = UNINEG_;
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 10240);
		row["ALICU1_"] = ALICU1_;
		row["ALICU2_"] = ALICU2_;
		row["NETO1_"] = NETO1_;
		row["NETO2_"] = NETO2_;
		row["NOGRAB_"] = NOGRAB_;
		row["IVA1_"] = IVA1_;
		row["IVA2_"] = IVA2_;
		// TOTAL_ is written exactly as it stands on the property. Nothing in this class computes
		// it from NETO1_, NETO2_, NOGRAB_, IVA1_ or IVA2_.
		row["TOTAL_"] = TOTAL_;
		row["DESCUE_"] = DESCUE_;
		row["STRDES_"] = FuncionesComunes.Left(STRDES_, 20);
		row["PORDES_"] = PORDES_;
		row["FORPAG_"] = FORPAG_;
		row["LISPRE_"] = LISPRE_;
		row["FACTOR_"] = FACTOR_;
		row["VENDED_"] = VENDED_;
		// RESPON_, DEPOSI_ and ESTADO_ are non-null columns. As short properties they always carry
		// a number, zero when never set.
		row["RESPON_"] = RESPON_;
		row["DEPOSI_"] = DEPOSI_;
		row["NUMORI_"] = NUMORI_;
		row["DEPORI_"] = DEPORI_;
		row["FECANU_"] = FECANU_;
		row["ESTADO_"] = ESTADO_;
		row["NRODES_"] = FuncionesComunes.Left(NRODES_, 40);
		row["IMPINT_"] = IMPINT_;
		row["TEXTO1_"] = FuncionesComunes.Left(TEXTO1_, 250);
		row["TEXTO2_"] = FuncionesComunes.Left(TEXTO2_, 250);
		row["CANTI1_"] = CANTI1_;
		row["CANTI2_"] = CANTI2_;
		// HORA_ is stored in its own TimeSpan column, apart from the DateTime columns above.
		row["HORA_"] = HORA_;
		row["FECING_"] = FECING_;
		row["TITULA_"] = FuncionesComunes.Left(TITULA_, 100);
		// Adding the row checks the non-null columns, every MaxLength and the NUMINT_ key. A
		// failure throws out of SetTable, which has no catch.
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
				// With an empty table this index throws, and the catch leaves all properties
				// unchanged.
				r = base.Rows[0];
			}
			// Assignments run in column order. If one of them throws, the properties assigned
			// before it keep their new values and the rest keep their old ones, so the object can
			// end up mixing two records.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			CTACTE_ = FuncionesComunes.NNInt32(r["CTACTE_"]);
			ATENCI_ = FuncionesComunes.NNString(r["ATENCI_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			TASA_ = FuncionesComunes.NNDecimal(r["TASA_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			ALICU1_ = FuncionesComunes.NNDecimal(r["ALICU1_"]);
			ALICU2_ = FuncionesComunes.NNDecimal(r["ALICU2_"]);
			NETO1_ = FuncionesComunes.NNDecimal(r["NETO1_"]);
			NETO2_ = FuncionesComunes.NNDecimal(r["NETO2_"]);
			NOGRAB_ = FuncionesComunes.NNDecimal(r["NOGRAB_"]);
			IVA1_ = FuncionesComunes.NNDecimal(r["IVA1_"]);
			IVA2_ = FuncionesComunes.NNDecimal(r["IVA2_"]);
			TOTAL_ = FuncionesComunes.NNDecimal(r["TOTAL_"]);
			DESCUE_ = FuncionesComunes.NNDecimal(r["DESCUE_"]);
			STRDES_ = FuncionesComunes.NNString(r["STRDES_"]);
			PORDES_ = FuncionesComunes.NNDecimal(r["PORDES_"]);
			FORPAG_ = FuncionesComunes.NNInt16(r["FORPAG_"]);
			LISPRE_ = FuncionesComunes.NNInt16(r["LISPRE_"]);
			FACTOR_ = FuncionesComunes.NNDecimal(r["FACTOR_"]);
			VENDED_ = FuncionesComunes.NNInt16(r["VENDED_"]);
			RESPON_ = FuncionesComunes.NNInt16(r["RESPON_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			NUMORI_ = FuncionesComunes.NNInt32(r["NUMORI_"]);
			DEPORI_ = FuncionesComunes.NNInt16(r["DEPORI_"]);
			FECANU_ = FuncionesComunes.NNDateTime(r["FECANU_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
			IMPINT_ = FuncionesComunes.NNDecimal(r["IMPINT_"]);
			TEXTO1_ = FuncionesComunes.NNString(r["TEXTO1_"]);
			TEXTO2_ = FuncionesComunes.NNString(r["TEXTO2_"]);
			CANTI1_ = FuncionesComunes.NNDecimal(r["CANTI1_"]);
			CANTI2_ = FuncionesComunes.NNDecimal(r["CANTI2_"]);
			HORA_ = FuncionesComunes.NNTimeSpan(r["HORA_"]);
			FECING_ = FuncionesComunes.NNDateTime(r["FECING_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVNOCONTABLES(Entorno ENr)
		: base(ENr)
	{
		// SetTable and SetProperty both index columns by name, so they work only after Nueva has
		// added them here.
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVNOCONTABLES";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("COMPRO_", typeof(string));
		// This MaxLength must equal the 3 passed to Left in SetTable. Each string property gets
		// string.Empty right after its column is added, so a fresh object has no null strings.
		dataColumn2.MaxLength = 3;
		COMPRO_ = string.Empty;
		// COMPRO_ is the only string column declared non-null; the empty initial value above
		// satisfies it.
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NROCOM_", typeof(string));
		dataColumn3.MaxLength = 13;
		NROCOM_ = string.Empty;
		DataColumn dataColumn4 = base.Columns.Add("FECHA_", typeof(DateTime));
		DataColumn dataColumn5 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn6 = base.Columns.Add("CTACTE_", typeof(int));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("ATENCI_", typeof(string));
		dataColumn7.MaxLength = 1024;
		ATENCI_ = string.Empty;
		DataColumn dataColumn8 = base.Columns.Add("MONEDA_", typeof(short));
		DataColumn dataColumn9 = base.Columns.Add("TASA_", typeof(decimal));
		DataColumn dataColumn10 = base.Columns.Add("UNINEG_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn11.MaxLength = 10240;
		OBSERV_ = string.Empty;
		DataColumn dataColumn12 = base.Columns.Add("ALICU1_", typeof(decimal));
		DataColumn dataColumn13 = base.Columns.Add("ALICU2_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("NETO1_", typeof(decimal));
		DataColumn dataColumn15 = base.Columns.Add("NETO2_", typeof(decimal));
		DataColumn dataColumn16 = base.Columns.Add("NOGRAB_", typeof(decimal));
		DataColumn dataColumn17 = base.Columns.Add("IVA1_", typeof(decimal));
		DataColumn dataColumn18 = base.Columns.Add("IVA2_", typeof(decimal));
		DataColumn dataColumn19 = base.Columns.Add("TOTAL_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("DESCUE_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("STRDES_", typeof(string));
		dataColumn21.MaxLength = 20;
		STRDES_ = string.Empty;
		DataColumn dataColumn22 = base.Columns.Add("PORDES_", typeof(decimal));
		DataColumn dataColumn23 = base.Columns.Add("FORPAG_", typeof(short));
		DataColumn dataColumn24 = base.Columns.Add("LISPRE_", typeof(short));
		DataColumn dataColumn25 = base.Columns.Add("FACTOR_", typeof(decimal));
		DataColumn dataColumn26 = base.Columns.Add("VENDED_", typeof(short));
		DataColumn dataColumn27 = base.Columns.Add("RESPON_", typeof(short));
		// RESPON_ and DEPOSI_ are made non-null here, while VENDED_, FORPAG_ and LISPRE_ above may
		// hold null.
		dataColumn27.AllowDBNull = false;
		DataColumn dataColumn28 = base.Columns.Add("DEPOSI_", typeof(short));
		dataColumn28.AllowDBNull = false;
		DataColumn dataColumn29 = base.Columns.Add("NUMORI_", typeof(int));
		DataColumn dataColumn30 = base.Columns.Add("DEPORI_", typeof(short));
		DataColumn dataColumn31 = base.Columns.Add("FECANU_", typeof(DateTime));
		DataColumn dataColumn32 = base.Columns.Add("ESTADO_", typeof(short));
		dataColumn32.AllowDBNull = false;
		DataColumn dataColumn33 = base.Columns.Add("NRODES_", typeof(string));
		dataColumn33.MaxLength = 40;
		NRODES_ = string.Empty;
		DataColumn dataColumn34 = base.Columns.Add("IMPINT_", typeof(decimal));
		DataColumn dataColumn35 = base.Columns.Add("TEXTO1_", typeof(string));
		dataColumn35.MaxLength = 250;
		TEXTO1_ = string.Empty;
		DataColumn dataColumn36 = base.Columns.Add("TEXTO2_", typeof(string));
		dataColumn36.MaxLength = 250;
		TEXTO2_ = string.Empty;
		DataColumn dataColumn37 = base.Columns.Add("CANTI1_", typeof(decimal));
		DataColumn dataColumn38 = base.Columns.Add("CANTI2_", typeof(decimal));
		DataColumn dataColumn39 = base.Columns.Add("HORA_", typeof(TimeSpan));
		DataColumn dataColumn40 = base.Columns.Add("FECING_", typeof(DateTime));
		DataColumn dataColumn41 = base.Columns.Add("TITULA_", typeof(string));
		dataColumn41.MaxLength = 100;
		TITULA_ = string.Empty;
		// NUMINT_ alone forms the key, and setting PrimaryKey also makes it unique within the
		// table.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
