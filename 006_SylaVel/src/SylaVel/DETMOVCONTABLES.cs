/*
 * Carries one DETMOVCONTABLES line, identified by ASIENT_ and REGLON_, as about thirty typed
 * properties and copies it to and from a one-row DataTable. The constructor runs Nueva, which
 * declares the columns, lengths, non-null flags and key. SetTable and SetProperty both address
 * those columns by name, so the column list in Nueva, the writes in SetTable and the reads in
 * SetProperty must use the same names. Strings pass through FuncionesComunes.Left with the lengths
 * the columns declare before they are stored.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ASIENT_, REGLON_.
/// </summary>
public class DETMOVCONTABLES : Tabla
{
	public int ASIENT_ { get; set; }

	public short REGLON_ { get; set; }

	public decimal CANTID_ { get; set; }

	public string CODART_ { get; set; }

	public string DESCRI_ { get; set; }

	/// <summary>
	/// Texto oculto: el nombre de la columna del importe en las filas de Sistema.GetProductosLiquidadosXCorte
	/// (su SQL es un texto oculto), que lee Cae.Lsp. Se declara sin su texto.
	/// </summary>
	public string ENUMERO_ { get; }

	public decimal PREUNI_ { get; set; }

	public decimal DESCUE_ { get; set; }

	public decimal IVA_ { get; set; }

	public int CTRASI_ { get; set; }

	public short CTRREG_ { get; set; }

	public string STRDES_ { get; set; }

	public short GTACOM_ { get; set; }

	public short GTAVTA_ { get; set; }

	public string NRODES_ { get; set; }

	public short NOIMPR_ { get; set; }

	public decimal COSREP_ { get; set; }

	public decimal PRESEN_ { get; set; }

	public decimal IMPINT_ { get; set; }

	public int LIQPRO_ { get; set; }

	public decimal COMISI_ { get; set; }

	public short LISPRE_ { get; set; }

	public decimal VALADI_ { get; set; }

	public short REGPAD_ { get; set; }

	public bool ESHIJO_ { get; set; }

	public int UBICAR_ { get; set; }

	public short AFESTK_ { get; set; }

	public short DEPOSI_ { get; set; }

	public DateTime FECSTK_ { get; set; }

	public short CPRSTK_ { get; set; }

	public short DESCPR_ { get; set; }

	public override void SetTable()
	{
		// Clearing first means the table never holds more than this one row, so the primary key
		// check on Rows.Add cannot hit an earlier row.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ASIENT_"] = ASIENT_;
		row["REGLON_"] = REGLON_;
		row["CANTID_"] = CANTID_;
		// The limits 20, 250, 20 and 100 used for CODART_, DESCRI_, STRDES_ and NRODES_ repeat the
		// MaxLength values in Nueva. A longer string in a column with MaxLength makes the
		// assignment throw, so a change to one side needs the same change on the other.
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 250);
		row["PREUNI_"] = PREUNI_;
		row["DESCUE_"] = DESCUE_;
		row["IVA_"] = IVA_;
		row["CTRASI_"] = CTRASI_;
		row["CTRREG_"] = CTRREG_;
		row["STRDES_"] = FuncionesComunes.Left(STRDES_, 20);
		row["GTACOM_"] = GTACOM_;
		row["GTAVTA_"] = GTAVTA_;
		row["NRODES_"] = FuncionesComunes.Left(NRODES_, 100);
		row["NOIMPR_"] = NOIMPR_;
		row["COSREP_"] = COSREP_;
		row["PRESEN_"] = PRESEN_;
		row["IMPINT_"] = IMPINT_;
		row["LIQPRO_"] = LIQPRO_;
		row["COMISI_"] = COMISI_;
		row["LISPRE_"] = LISPRE_;
		row["VALADI_"] = VALADI_;
		row["REGPAD_"] = REGPAD_;
		// ESHIJO_ is a plain bool, so the nullable ESHIJO_ column always receives true or false
		// from here.
		row["ESHIJO_"] = ESHIJO_;
		row["UBICAR_"] = UBICAR_;
		row["AFESTK_"] = AFESTK_;
		row["DEPOSI_"] = DEPOSI_;
		// FECSTK_ is a DateTime property, so a record never given a date writes DateTime.MinValue
		// rather than a null.
		row["FECSTK_"] = FECSTK_;
		row["CPRSTK_"] = CPRSTK_;
		row["DESCPR_"] = DESCPR_;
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
				// With r null and no rows in the table, this index throws and the catch below
				// leaves every property unchanged.
				r = base.Rows[0];
			}
			// Properties are set in column order. If one read fails, say on FECSTK_, the
			// properties before it already hold the new values while FECSTK_, CPRSTK_ and DESCPR_
			// keep their old ones.
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			REGLON_ = FuncionesComunes.NNInt16(r["REGLON_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			PREUNI_ = FuncionesComunes.NNDecimal(r["PREUNI_"]);
			DESCUE_ = FuncionesComunes.NNDecimal(r["DESCUE_"]);
			IVA_ = FuncionesComunes.NNDecimal(r["IVA_"]);
			CTRASI_ = FuncionesComunes.NNInt32(r["CTRASI_"]);
			CTRREG_ = FuncionesComunes.NNInt16(r["CTRREG_"]);
			STRDES_ = FuncionesComunes.NNString(r["STRDES_"]);
			GTACOM_ = FuncionesComunes.NNInt16(r["GTACOM_"]);
			GTAVTA_ = FuncionesComunes.NNInt16(r["GTAVTA_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
			NOIMPR_ = FuncionesComunes.NNInt16(r["NOIMPR_"]);
			COSREP_ = FuncionesComunes.NNDecimal(r["COSREP_"]);
			PRESEN_ = FuncionesComunes.NNDecimal(r["PRESEN_"]);
			IMPINT_ = FuncionesComunes.NNDecimal(r["IMPINT_"]);
			LIQPRO_ = FuncionesComunes.NNInt32(r["LIQPRO_"]);
			COMISI_ = FuncionesComunes.NNDecimal(r["COMISI_"]);
			LISPRE_ = FuncionesComunes.NNInt16(r["LISPRE_"]);
			VALADI_ = FuncionesComunes.NNDecimal(r["VALADI_"]);
			REGPAD_ = FuncionesComunes.NNInt16(r["REGPAD_"]);
			ESHIJO_ = FuncionesComunes.NNBoolean(r["ESHIJO_"]);
			UBICAR_ = FuncionesComunes.NNInt32(r["UBICAR_"]);
			AFESTK_ = FuncionesComunes.NNInt16(r["AFESTK_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			FECSTK_ = FuncionesComunes.NNDateTime(r["FECSTK_"]);
			CPRSTK_ = FuncionesComunes.NNInt16(r["CPRSTK_"]);
			DESCPR_ = FuncionesComunes.NNInt16(r["DESCPR_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETMOVCONTABLES(Entorno ENr)
		: base(ENr)
	{
		// Nueva must run before any SetTable or SetProperty call, since both look up columns by
		// name and an unknown name throws.
		Nueva();
	}

	private void Nueva()
	{
		// Non-null flags go only on ASIENT_, REGLON_, CANTID_, CODART_, LISPRE_, UBICAR_, AFESTK_,
		// DEPOSI_, CPRSTK_ and DESCPR_; the other columns accept nulls.
		base.TableName = "DETMOVCONTABLES";
		DataColumn dataColumn = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("REGLON_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("CANTID_", typeof(decimal));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("CODART_", typeof(string));
		dataColumn4.MaxLength = 20;
		// String properties start as empty text, so a SetTable called before any value is assigned
		// still writes text into CODART_, whose column does not allow nulls.
		CODART_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn5.MaxLength = 250;
		DESCRI_ = string.Empty;
		DataColumn dataColumn6 = base.Columns.Add("PREUNI_", typeof(decimal));
		DataColumn dataColumn7 = base.Columns.Add("DESCUE_", typeof(decimal));
		DataColumn dataColumn8 = base.Columns.Add("IVA_", typeof(decimal));
		DataColumn dataColumn9 = base.Columns.Add("CTRASI_", typeof(int));
		DataColumn dataColumn10 = base.Columns.Add("CTRREG_", typeof(short));
		DataColumn dataColumn11 = base.Columns.Add("STRDES_", typeof(string));
		dataColumn11.MaxLength = 20;
		STRDES_ = string.Empty;
		DataColumn dataColumn12 = base.Columns.Add("GTACOM_", typeof(short));
		DataColumn dataColumn13 = base.Columns.Add("GTAVTA_", typeof(short));
		DataColumn dataColumn14 = base.Columns.Add("NRODES_", typeof(string));
		dataColumn14.MaxLength = 100;
		NRODES_ = string.Empty;
		DataColumn dataColumn15 = base.Columns.Add("NOIMPR_", typeof(short));
		DataColumn dataColumn16 = base.Columns.Add("COSREP_", typeof(decimal));
		DataColumn dataColumn17 = base.Columns.Add("PRESEN_", typeof(decimal));
		DataColumn dataColumn18 = base.Columns.Add("IMPINT_", typeof(decimal));
		DataColumn dataColumn19 = base.Columns.Add("LIQPRO_", typeof(int));
		DataColumn dataColumn20 = base.Columns.Add("COMISI_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("LISPRE_", typeof(short));
		dataColumn21.AllowDBNull = false;
		DataColumn dataColumn22 = base.Columns.Add("VALADI_", typeof(decimal));
		DataColumn dataColumn23 = base.Columns.Add("REGPAD_", typeof(short));
		DataColumn dataColumn24 = base.Columns.Add("ESHIJO_", typeof(bool));
		DataColumn dataColumn25 = base.Columns.Add("UBICAR_", typeof(int));
		dataColumn25.AllowDBNull = false;
		DataColumn dataColumn26 = base.Columns.Add("AFESTK_", typeof(short));
		dataColumn26.AllowDBNull = false;
		DataColumn dataColumn27 = base.Columns.Add("DEPOSI_", typeof(short));
		dataColumn27.AllowDBNull = false;
		DataColumn dataColumn28 = base.Columns.Add("FECSTK_", typeof(DateTime));
		DataColumn dataColumn29 = base.Columns.Add("CPRSTK_", typeof(short));
		dataColumn29.AllowDBNull = false;
		DataColumn dataColumn30 = base.Columns.Add("DESCPR_", typeof(short));
		dataColumn30.AllowDBNull = false;
		// Setting the primary key also makes the pair ASIENT_ and REGLON_ unique within the table.
		base.PrimaryKey = new DataColumn[2] { base.Columns["ASIENT_"], base.Columns["REGLON_"] };
	}
}
