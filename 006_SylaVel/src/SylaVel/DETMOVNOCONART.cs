/*
 * Holds one DETMOVNOCONART line, identified by NUMINT_ alone, as forty typed properties and copies
 * it between them and a single-row DataTable. Nueva, run by the constructor, declares every column
 * with its type, length limit and null rule. SetTable writes all properties as the table's only
 * row, and SetProperty reads a row back into them. All three address the same column names, so a
 * column that is added or renamed must change in all three places.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NUMINT_.
/// </summary>
public class DETMOVNOCONART : Tabla
{
	public int NUMINT_ { get; set; }

	public int NUMERO_ { get; set; }

	public short ORDEN_ { get; set; }

	public decimal CANTID_ { get; set; }

	public string CODART_ { get; set; }

	public string DESCRI_ { get; set; }

	public decimal PREUNI_ { get; set; }

	public DateTime FECENT_ { get; set; }

	public int CTRCOM_ { get; set; }

	public short CENCOS_ { get; set; }

	public decimal IVA_ { get; set; }

	public decimal DESCUE_ { get; set; }

	public decimal TARA_ { get; set; }

	public string STRDES_ { get; set; }

	public bool ESHIJO_ { get; set; }

	public short GTACOM_ { get; set; }

	public short GTAVTA_ { get; set; }

	public string NRODES_ { get; set; }

	public decimal COSREP_ { get; set; }

	public decimal PRESEN_ { get; set; }

	public decimal IMPINT_ { get; set; }

	public int TRANID_ { get; set; }

	public decimal COMISI_ { get; set; }

	public decimal PREPAR_ { get; set; }

	public short PRIORI_ { get; set; }

	public short LISPRE_ { get; set; }

	public decimal AJUSTE_ { get; set; }

	public decimal VALADI_ { get; set; }

	public short NOIMPR_ { get; set; }

	public int NUMPAD_ { get; set; }

	public decimal PESO_ { get; set; }

	public int UBICAR_ { get; set; }

	public short ESTADO_ { get; set; }

	public short USUARI_ { get; set; }

	public short AFESTK_ { get; set; }

	public short DEPOSI_ { get; set; }

	public DateTime FECSTK_ { get; set; }

	public short CPRSTK_ { get; set; }

	public short DESCPR_ { get; set; }

	public decimal CANHIS_ { get; set; }

	public override void SetTable()
	{
		// Clearing first keeps one row per call, so the unique NUMINT_ key cannot collide with a
		// row from an earlier SetTable.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["NUMERO_"] = NUMERO_;
		row["ORDEN_"] = ORDEN_;
		row["CANTID_"] = CANTID_;
		// Left is given the same limits that Nueva sets as MaxLength: 20, 250, 20 and 100 for
		// CODART_, DESCRI_, STRDES_ and NRODES_. A DataColumn with MaxLength rejects a longer
		// string, so both sides must move together.
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["DESCRI_"] = FuncionesComunes.Left(DESCRI_, 250);
		row["PREUNI_"] = PREUNI_;
		// FECENT_ and FECSTK_ are plain DateTime values, so an unset date is written as
		// DateTime.MinValue, never as a null.
		row["FECENT_"] = FECENT_;
		row["CTRCOM_"] = CTRCOM_;
		row["CENCOS_"] = CENCOS_;
		row["IVA_"] = IVA_;
		row["DESCUE_"] = DESCUE_;
		row["TARA_"] = TARA_;
		row["STRDES_"] = FuncionesComunes.Left(STRDES_, 20);
		// ESHIJO_ is a plain bool, so the nullable ESHIJO_ column always receives true or false
		// from here.
		row["ESHIJO_"] = ESHIJO_;
		row["GTACOM_"] = GTACOM_;
		row["GTAVTA_"] = GTAVTA_;
		row["NRODES_"] = FuncionesComunes.Left(NRODES_, 100);
		row["COSREP_"] = COSREP_;
		row["PRESEN_"] = PRESEN_;
		row["IMPINT_"] = IMPINT_;
		row["TRANID_"] = TRANID_;
		row["COMISI_"] = COMISI_;
		row["PREPAR_"] = PREPAR_;
		row["PRIORI_"] = PRIORI_;
		row["LISPRE_"] = LISPRE_;
		row["AJUSTE_"] = AJUSTE_;
		row["VALADI_"] = VALADI_;
		row["NOIMPR_"] = NOIMPR_;
		row["NUMPAD_"] = NUMPAD_;
		row["PESO_"] = PESO_;
		row["UBICAR_"] = UBICAR_;
		row["ESTADO_"] = ESTADO_;
		row["USUARI_"] = USUARI_;
		row["AFESTK_"] = AFESTK_;
		row["DEPOSI_"] = DEPOSI_;
		row["FECSTK_"] = FECSTK_;
		row["CPRSTK_"] = CPRSTK_;
		row["DESCPR_"] = DESCPR_;
		row["CANHIS_"] = CANHIS_;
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
				// On an empty table this index throws, the catch swallows it and no property
				// changes.
				r = base.Rows[0];
			}
			// The order of these reads matters on failure. If the CANHIS_ column is absent, every
			// property up to DESCPR_ takes the new row's values while CANHIS_ keeps its previous
			// one.
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			ORDEN_ = FuncionesComunes.NNInt16(r["ORDEN_"]);
			CANTID_ = FuncionesComunes.NNDecimal(r["CANTID_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			PREUNI_ = FuncionesComunes.NNDecimal(r["PREUNI_"]);
			FECENT_ = FuncionesComunes.NNDateTime(r["FECENT_"]);
			CTRCOM_ = FuncionesComunes.NNInt32(r["CTRCOM_"]);
			CENCOS_ = FuncionesComunes.NNInt16(r["CENCOS_"]);
			IVA_ = FuncionesComunes.NNDecimal(r["IVA_"]);
			DESCUE_ = FuncionesComunes.NNDecimal(r["DESCUE_"]);
			TARA_ = FuncionesComunes.NNDecimal(r["TARA_"]);
			STRDES_ = FuncionesComunes.NNString(r["STRDES_"]);
			ESHIJO_ = FuncionesComunes.NNBoolean(r["ESHIJO_"]);
			GTACOM_ = FuncionesComunes.NNInt16(r["GTACOM_"]);
			GTAVTA_ = FuncionesComunes.NNInt16(r["GTAVTA_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
			COSREP_ = FuncionesComunes.NNDecimal(r["COSREP_"]);
			PRESEN_ = FuncionesComunes.NNDecimal(r["PRESEN_"]);
			IMPINT_ = FuncionesComunes.NNDecimal(r["IMPINT_"]);
			TRANID_ = FuncionesComunes.NNInt32(r["TRANID_"]);
			COMISI_ = FuncionesComunes.NNDecimal(r["COMISI_"]);
			PREPAR_ = FuncionesComunes.NNDecimal(r["PREPAR_"]);
			PRIORI_ = FuncionesComunes.NNInt16(r["PRIORI_"]);
			LISPRE_ = FuncionesComunes.NNInt16(r["LISPRE_"]);
			AJUSTE_ = FuncionesComunes.NNDecimal(r["AJUSTE_"]);
			VALADI_ = FuncionesComunes.NNDecimal(r["VALADI_"]);
			NOIMPR_ = FuncionesComunes.NNInt16(r["NOIMPR_"]);
			NUMPAD_ = FuncionesComunes.NNInt32(r["NUMPAD_"]);
			PESO_ = FuncionesComunes.NNDecimal(r["PESO_"]);
			UBICAR_ = FuncionesComunes.NNInt32(r["UBICAR_"]);
			ESTADO_ = FuncionesComunes.NNInt16(r["ESTADO_"]);
			USUARI_ = FuncionesComunes.NNInt16(r["USUARI_"]);
			AFESTK_ = FuncionesComunes.NNInt16(r["AFESTK_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			FECSTK_ = FuncionesComunes.NNDateTime(r["FECSTK_"]);
			CPRSTK_ = FuncionesComunes.NNInt16(r["CPRSTK_"]);
			DESCPR_ = FuncionesComunes.NNInt16(r["DESCPR_"]);
			CANHIS_ = FuncionesComunes.NNDecimal(r["CANHIS_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETMOVNOCONART(Entorno ENr)
		: base(ENr)
	{
		// Nueva has to run before SetTable or SetProperty, since both look up columns by name and
		// an unknown name throws.
		Nueva();
	}

	private void Nueva()
	{
		// The non-null columns are NUMINT_, NUMERO_, CODART_, CTRCOM_, CENCOS_, LISPRE_, UBICAR_,
		// AFESTK_, DEPOSI_, CPRSTK_ and DESCPR_; all others accept nulls in the table.
		base.TableName = "DETMOVNOCONART";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		// NUMINT_ would become non-null anyway once it is made the primary key at the end of this
		// method.
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("ORDEN_", typeof(short));
		DataColumn dataColumn4 = base.Columns.Add("CANTID_", typeof(decimal));
		DataColumn dataColumn5 = base.Columns.Add("CODART_", typeof(string));
		dataColumn5.MaxLength = 20;
		// String properties start empty, so a SetTable issued before any assignment still puts
		// text into the non-null CODART_ column.
		CODART_ = string.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("DESCRI_", typeof(string));
		dataColumn6.MaxLength = 250;
		DESCRI_ = string.Empty;
		DataColumn dataColumn7 = base.Columns.Add("PREUNI_", typeof(decimal));
		DataColumn dataColumn8 = base.Columns.Add("FECENT_", typeof(DateTime));
		DataColumn dataColumn9 = base.Columns.Add("CTRCOM_", typeof(int));
		dataColumn9.AllowDBNull = false;
		DataColumn dataColumn10 = base.Columns.Add("CENCOS_", typeof(short));
		dataColumn10.AllowDBNull = false;
		DataColumn dataColumn11 = base.Columns.Add("IVA_", typeof(decimal));
		DataColumn dataColumn12 = base.Columns.Add("DESCUE_", typeof(decimal));
		DataColumn dataColumn13 = base.Columns.Add("TARA_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("STRDES_", typeof(string));
		dataColumn14.MaxLength = 20;
		STRDES_ = string.Empty;
		DataColumn dataColumn15 = base.Columns.Add("ESHIJO_", typeof(bool));
		DataColumn dataColumn16 = base.Columns.Add("GTACOM_", typeof(short));
		DataColumn dataColumn17 = base.Columns.Add("GTAVTA_", typeof(short));
		DataColumn dataColumn18 = base.Columns.Add("NRODES_", typeof(string));
		dataColumn18.MaxLength = 100;
		NRODES_ = string.Empty;
		DataColumn dataColumn19 = base.Columns.Add("COSREP_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("PRESEN_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("IMPINT_", typeof(decimal));
		DataColumn dataColumn22 = base.Columns.Add("TRANID_", typeof(int));
		DataColumn dataColumn23 = base.Columns.Add("COMISI_", typeof(decimal));
		DataColumn dataColumn24 = base.Columns.Add("PREPAR_", typeof(decimal));
		DataColumn dataColumn25 = base.Columns.Add("PRIORI_", typeof(short));
		DataColumn dataColumn26 = base.Columns.Add("LISPRE_", typeof(short));
		dataColumn26.AllowDBNull = false;
		DataColumn dataColumn27 = base.Columns.Add("AJUSTE_", typeof(decimal));
		DataColumn dataColumn28 = base.Columns.Add("VALADI_", typeof(decimal));
		DataColumn dataColumn29 = base.Columns.Add("NOIMPR_", typeof(short));
		DataColumn dataColumn30 = base.Columns.Add("NUMPAD_", typeof(int));
		DataColumn dataColumn31 = base.Columns.Add("PESO_", typeof(decimal));
		DataColumn dataColumn32 = base.Columns.Add("UBICAR_", typeof(int));
		dataColumn32.AllowDBNull = false;
		DataColumn dataColumn33 = base.Columns.Add("ESTADO_", typeof(short));
		DataColumn dataColumn34 = base.Columns.Add("USUARI_", typeof(short));
		// AFESTK_, DEPOSI_, CPRSTK_ and DESCPR_ are non-null short columns. Because the properties
		// are value types, SetTable always fills them, with 0 when never set.
		DataColumn dataColumn35 = base.Columns.Add("AFESTK_", typeof(short));
		dataColumn35.AllowDBNull = false;
		DataColumn dataColumn36 = base.Columns.Add("DEPOSI_", typeof(short));
		dataColumn36.AllowDBNull = false;
		DataColumn dataColumn37 = base.Columns.Add("FECSTK_", typeof(DateTime));
		DataColumn dataColumn38 = base.Columns.Add("CPRSTK_", typeof(short));
		dataColumn38.AllowDBNull = false;
		DataColumn dataColumn39 = base.Columns.Add("DESCPR_", typeof(short));
		dataColumn39.AllowDBNull = false;
		DataColumn dataColumn40 = base.Columns.Add("CANHIS_", typeof(decimal));
		// Only NUMINT_ forms the key. NUMERO_ is non-null but may repeat across rows.
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
