/*
 * Holds one MOVCONTABLES entry, keyed by ASIENT_, as 65 typed properties and moves it to and from
 * a one-row DataTable. The constructor runs Nueva, which defines the columns with their types,
 * not-null rules and string lengths, and seeds every string property with an empty string.
 * SetTable discards any rows and builds one from the properties, passing each bounded string
 * through FuncionesComunes.Left with the same length as the column's MaxLength. SetProperty copies
 * a row back column by column. Amounts such as NETO1_, IVA1_ and TOTAL_ are stored as given; no
 * method here adds, checks or rounds them.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by ASIENT_.
/// </summary>
public class MOVCONTABLES : Tabla
{
	public int ASIENT_ { get; set; }

	public short UNINEG_ { get; set; }

	public DateTime FECHA_ { get; set; }

	public string COMPRO_ { get; set; }

	public string NROCOM_ { get; set; }

	public int CTACTE_ { get; set; }

	public short FORPAG_ { get; set; }

	public DateTime FECVEN_ { get; set; }

	public decimal NETO1_ { get; set; }

	public decimal NETO2_ { get; set; }

	public decimal NOGRAB_ { get; set; }

	public decimal IVA1_ { get; set; }

	public decimal ALICU1_ { get; set; }

	public decimal IVA2_ { get; set; }

	public decimal ALICU2_ { get; set; }

	public decimal RETIVA_ { get; set; }

	public decimal RETDGR_ { get; set; }

	public decimal RETGAN_ { get; set; }

	public decimal DESCUE_ { get; set; }

	public decimal EFECTI_ { get; set; }

	public decimal CHEQUE_ { get; set; }

	public decimal TARCRE_ { get; set; }

	public decimal TARDEB_ { get; set; }

	public decimal DOCUME_ { get; set; }

	public decimal TRANFE_ { get; set; }

	public decimal TRACBU_ { get; set; }

	public string NROCBU_ { get; set; }

	public DateTime FECCBU_ { get; set; }

	public decimal TOTAL_ { get; set; }

	public decimal IMPINT_ { get; set; }

	public decimal DEDNET_ { get; set; }

	public decimal DEDNE2_ { get; set; }

	public decimal DEDNOG_ { get; set; }

	public decimal DEDALI_ { get; set; }

	public decimal DEDAL2_ { get; set; }

	public decimal DEDIVA_ { get; set; }

	public decimal DEDIV2_ { get; set; }

	public decimal DEDPER_ { get; set; }

	public decimal DEDTOT_ { get; set; }

	public int CONTRA_ { get; set; }

	public DateTime FECCAN_ { get; set; }

	public DateTime FECANU_ { get; set; }

	public int NUMTIT_ { get; set; }

	public string TITULA_ { get; set; }

	public string CUIT_ { get; set; }

	public short MONEDA_ { get; set; }

	public decimal TASA_ { get; set; }

	public string OBSERV_ { get; set; }

	public decimal TOTRET_ { get; set; }

	public string STRDES_ { get; set; }

	public decimal PORDES_ { get; set; }

	public short LISPRE_ { get; set; }

	public decimal FACTOR_ { get; set; }

	public string NROCAI_ { get; set; }

	public DateTime FECCAI_ { get; set; }

	public short IMPFIS_ { get; set; }

	public string NRODES_ { get; set; }

	public string NROCAE_ { get; set; }

	public DateTime FECCAE_ { get; set; }

	public int CAE_ID_ { get; set; }

	public string TEXTO1_ { get; set; }

	public string TEXTO2_ { get; set; }

	public decimal CANTI1_ { get; set; }

	public decimal CANTI2_ { get; set; }

	public int LOCENT_ { get; set; }

	public override void SetTable()
	{
		// Clearing makes this row the only one, so rows filled into the table earlier are dropped;
		// read them with SetProperty first. Exceptions here, such as a MaxLength or not-null
		// violation, are not caught and reach the caller.
		base.Rows.Clear();
		DataRow row = NewRow();
		row["ASIENT_"] = ASIENT_;
		row["UNINEG_"] = UNINEG_;
		row["FECHA_"] = FECHA_;
		// COMPRO_ is the tightest column, with MaxLength 3 and not-null. A 4-character string
		// written straight to it would make the DataColumn throw ArgumentException, so the Left
		// length here must stay equal to the 3 in Nueva.
		row["COMPRO_"] = FuncionesComunes.Left(COMPRO_, 3);
		// The same pairing holds for NROCOM_ at 13, and below for NROCBU_ 15, TITULA_ 100, CUIT_
		// 13, OBSERV_ 10240, STRDES_ 20, NROCAI_ 20, NRODES_ 1024, NROCAE_ 512, and TEXTO1_ and
		// TEXTO2_ at 250 each. Changing either side alone breaks the match.
		row["NROCOM_"] = FuncionesComunes.Left(NROCOM_, 13);
		row["CTACTE_"] = CTACTE_;
		row["FORPAG_"] = FORPAG_;
		row["FECVEN_"] = FECVEN_;
		// The decimal columns set no precision or scale, so each amount goes in with whatever
		// digits the property holds. NETO1_ through TRACBU_ allow DBNull but always receive a
		// value, 0 when never set.
		row["NETO1_"] = NETO1_;
		row["NETO2_"] = NETO2_;
		row["NOGRAB_"] = NOGRAB_;
		row["IVA1_"] = IVA1_;
		row["ALICU1_"] = ALICU1_;
		row["IVA2_"] = IVA2_;
		row["ALICU2_"] = ALICU2_;
		row["RETIVA_"] = RETIVA_;
		row["RETDGR_"] = RETDGR_;
		row["RETGAN_"] = RETGAN_;
		row["DESCUE_"] = DESCUE_;
		row["EFECTI_"] = EFECTI_;
		// CHEQUE_ here is a decimal column, while a column of the same name in MOVCHEQUESPRO is a
		// short. The shared name carries no type from one table to another.
		row["CHEQUE_"] = CHEQUE_;
		row["TARCRE_"] = TARCRE_;
		row["TARDEB_"] = TARDEB_;
		row["DOCUME_"] = DOCUME_;
		row["TRANFE_"] = TRANFE_;
		row["TRACBU_"] = TRACBU_;
		row["NROCBU_"] = FuncionesComunes.Left(NROCBU_, 15);
		// Unset dates such as FECCBU_, FECCAN_, FECANU_, FECCAI_ and FECCAE_ are written as
		// DateTime.MinValue, not DBNull, because the properties are non-nullable DateTime.
		row["FECCBU_"] = FECCBU_;
		// TOTAL_ is one of the not-null columns, yet it is copied as set. It is not recomputed
		// from the net, tax, retention or payment amounts above.
		row["TOTAL_"] = TOTAL_;
		row["IMPINT_"] = IMPINT_;
		row["DEDNET_"] = DEDNET_;
		row["DEDNE2_"] = DEDNE2_;
		row["DEDNOG_"] = DEDNOG_;
		row["DEDALI_"] = DEDALI_;
		row["DEDAL2_"] = DEDAL2_;
		row["DEDIVA_"] = DEDIVA_;
		row["DEDIV2_"] = DEDIV2_;
		row["DEDPER_"] = DEDPER_;
		row["DEDTOT_"] = DEDTOT_;
		row["CONTRA_"] = CONTRA_;
		row["FECCAN_"] = FECCAN_;
		row["FECANU_"] = FECANU_;
		row["NUMTIT_"] = NUMTIT_;
		row["TITULA_"] = FuncionesComunes.Left(TITULA_, 100);
		row["CUIT_"] = FuncionesComunes.Left(CUIT_, 13);
		row["MONEDA_"] = MONEDA_;
		row["TASA_"] = TASA_;
		row["OBSERV_"] = FuncionesComunes.Left(OBSERV_, 10240);
		row["TOTRET_"] = TOTRET_;
		row["STRDES_"] = FuncionesComunes.Left(STRDES_, 20);
		row["PORDES_"] = PORDES_;
		// LISPRE_, PORDES_ and FACTOR_ are only stored; none of them is applied to the amounts
		// anywhere in this class.
		row["LISPRE_"] = LISPRE_;
		row["FACTOR_"] = FACTOR_;
		row["NROCAI_"] = FuncionesComunes.Left(NROCAI_, 20);
		row["FECCAI_"] = FECCAI_;
		row["IMPFIS_"] = IMPFIS_;
		row["NRODES_"] = FuncionesComunes.Left(NRODES_, 1024);
		row["NROCAE_"] = FuncionesComunes.Left(NROCAE_, 512);
		row["FECCAE_"] = FECCAE_;
		row["CAE_ID_"] = CAE_ID_;
		row["TEXTO1_"] = FuncionesComunes.Left(TEXTO1_, 250);
		row["TEXTO2_"] = FuncionesComunes.Left(TEXTO2_, 250);
		row["CANTI1_"] = CANTI1_;
		row["CANTI2_"] = CANTI2_;
		row["LOCENT_"] = LOCENT_;
		base.Rows.Add(row);
	}

	/// <summary>
	/// A null row means the first row. Errors are swallowed and leave earlier values in place.
	/// </summary>
	public override void SetProperty(DataRow r)
	{
		try
		{
			// When r is null and the table holds no row, Rows[0] throws IndexOutOfRangeException,
			// which the catch absorbs, leaving all 65 properties unchanged.
			if (r == null)
			{
				r = base.Rows[0];
			}
			// Fields are assigned in declaration order. An exception at, for instance, NROCBU_
			// leaves ASIENT_ through TRACBU_ holding the new row's values and NROCBU_ onward
			// holding whatever they had before.
			ASIENT_ = FuncionesComunes.NNInt32(r["ASIENT_"]);
			UNINEG_ = FuncionesComunes.NNInt16(r["UNINEG_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			COMPRO_ = FuncionesComunes.NNString(r["COMPRO_"]);
			NROCOM_ = FuncionesComunes.NNString(r["NROCOM_"]);
			CTACTE_ = FuncionesComunes.NNInt32(r["CTACTE_"]);
			FORPAG_ = FuncionesComunes.NNInt16(r["FORPAG_"]);
			FECVEN_ = FuncionesComunes.NNDateTime(r["FECVEN_"]);
			NETO1_ = FuncionesComunes.NNDecimal(r["NETO1_"]);
			NETO2_ = FuncionesComunes.NNDecimal(r["NETO2_"]);
			NOGRAB_ = FuncionesComunes.NNDecimal(r["NOGRAB_"]);
			IVA1_ = FuncionesComunes.NNDecimal(r["IVA1_"]);
			ALICU1_ = FuncionesComunes.NNDecimal(r["ALICU1_"]);
			IVA2_ = FuncionesComunes.NNDecimal(r["IVA2_"]);
			ALICU2_ = FuncionesComunes.NNDecimal(r["ALICU2_"]);
			RETIVA_ = FuncionesComunes.NNDecimal(r["RETIVA_"]);
			RETDGR_ = FuncionesComunes.NNDecimal(r["RETDGR_"]);
			RETGAN_ = FuncionesComunes.NNDecimal(r["RETGAN_"]);
			DESCUE_ = FuncionesComunes.NNDecimal(r["DESCUE_"]);
			EFECTI_ = FuncionesComunes.NNDecimal(r["EFECTI_"]);
			CHEQUE_ = FuncionesComunes.NNDecimal(r["CHEQUE_"]);
			TARCRE_ = FuncionesComunes.NNDecimal(r["TARCRE_"]);
			TARDEB_ = FuncionesComunes.NNDecimal(r["TARDEB_"]);
			DOCUME_ = FuncionesComunes.NNDecimal(r["DOCUME_"]);
			TRANFE_ = FuncionesComunes.NNDecimal(r["TRANFE_"]);
			TRACBU_ = FuncionesComunes.NNDecimal(r["TRACBU_"]);
			NROCBU_ = FuncionesComunes.NNString(r["NROCBU_"]);
			FECCBU_ = FuncionesComunes.NNDateTime(r["FECCBU_"]);
			TOTAL_ = FuncionesComunes.NNDecimal(r["TOTAL_"]);
			IMPINT_ = FuncionesComunes.NNDecimal(r["IMPINT_"]);
			DEDNET_ = FuncionesComunes.NNDecimal(r["DEDNET_"]);
			DEDNE2_ = FuncionesComunes.NNDecimal(r["DEDNE2_"]);
			DEDNOG_ = FuncionesComunes.NNDecimal(r["DEDNOG_"]);
			DEDALI_ = FuncionesComunes.NNDecimal(r["DEDALI_"]);
			DEDAL2_ = FuncionesComunes.NNDecimal(r["DEDAL2_"]);
			DEDIVA_ = FuncionesComunes.NNDecimal(r["DEDIVA_"]);
			DEDIV2_ = FuncionesComunes.NNDecimal(r["DEDIV2_"]);
			DEDPER_ = FuncionesComunes.NNDecimal(r["DEDPER_"]);
			DEDTOT_ = FuncionesComunes.NNDecimal(r["DEDTOT_"]);
			CONTRA_ = FuncionesComunes.NNInt32(r["CONTRA_"]);
			FECCAN_ = FuncionesComunes.NNDateTime(r["FECCAN_"]);
			FECANU_ = FuncionesComunes.NNDateTime(r["FECANU_"]);
			NUMTIT_ = FuncionesComunes.NNInt32(r["NUMTIT_"]);
			TITULA_ = FuncionesComunes.NNString(r["TITULA_"]);
			CUIT_ = FuncionesComunes.NNString(r["CUIT_"]);
			MONEDA_ = FuncionesComunes.NNInt16(r["MONEDA_"]);
			TASA_ = FuncionesComunes.NNDecimal(r["TASA_"]);
			// OBSERV_ is read back without a length check. A row built on this table's schema
			// cannot hold more than its 10240 characters, because the column's MaxLength rejected
			// longer values when they were set.
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			TOTRET_ = FuncionesComunes.NNDecimal(r["TOTRET_"]);
			STRDES_ = FuncionesComunes.NNString(r["STRDES_"]);
			PORDES_ = FuncionesComunes.NNDecimal(r["PORDES_"]);
			LISPRE_ = FuncionesComunes.NNInt16(r["LISPRE_"]);
			FACTOR_ = FuncionesComunes.NNDecimal(r["FACTOR_"]);
			NROCAI_ = FuncionesComunes.NNString(r["NROCAI_"]);
			FECCAI_ = FuncionesComunes.NNDateTime(r["FECCAI_"]);
			IMPFIS_ = FuncionesComunes.NNInt16(r["IMPFIS_"]);
			NRODES_ = FuncionesComunes.NNString(r["NRODES_"]);
			NROCAE_ = FuncionesComunes.NNString(r["NROCAE_"]);
			FECCAE_ = FuncionesComunes.NNDateTime(r["FECCAE_"]);
			CAE_ID_ = FuncionesComunes.NNInt32(r["CAE_ID_"]);
			TEXTO1_ = FuncionesComunes.NNString(r["TEXTO1_"]);
			TEXTO2_ = FuncionesComunes.NNString(r["TEXTO2_"]);
			CANTI1_ = FuncionesComunes.NNDecimal(r["CANTI1_"]);
			CANTI2_ = FuncionesComunes.NNDecimal(r["CANTI2_"]);
			LOCENT_ = FuncionesComunes.NNInt32(r["LOCENT_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVCONTABLES(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		// Columns are added in this order, which fixes their ordinal positions. SetTable and
		// SetProperty address them by name and do not depend on that order.
		base.TableName = "MOVCONTABLES";
		// The not-null columns are ASIENT_, UNINEG_, FECHA_, COMPRO_, NROCOM_, CTACTE_, FORPAG_,
		// TOTAL_, NUMTIT_ and MONEDA_. Adding a row with DBNull in any of them throws
		// NoNullAllowedException.
		DataColumn dataColumn = base.Columns.Add("ASIENT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("UNINEG_", typeof(short));
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("FECHA_", typeof(DateTime));
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("COMPRO_", typeof(string));
		dataColumn4.MaxLength = 3;
		// Seeding COMPRO_ here, and NROCOM_ below, with empty strings lets a freshly built object
		// pass their not-null rule on the first SetTable without the caller setting them.
		COMPRO_ = string.Empty;
		dataColumn4.AllowDBNull = false;
		DataColumn dataColumn5 = base.Columns.Add("NROCOM_", typeof(string));
		dataColumn5.MaxLength = 13;
		NROCOM_ = string.Empty;
		dataColumn5.AllowDBNull = false;
		DataColumn dataColumn6 = base.Columns.Add("CTACTE_", typeof(int));
		dataColumn6.AllowDBNull = false;
		DataColumn dataColumn7 = base.Columns.Add("FORPAG_", typeof(short));
		dataColumn7.AllowDBNull = false;
		DataColumn dataColumn8 = base.Columns.Add("FECVEN_", typeof(DateTime));
		DataColumn dataColumn9 = base.Columns.Add("NETO1_", typeof(decimal));
		DataColumn dataColumn10 = base.Columns.Add("NETO2_", typeof(decimal));
		DataColumn dataColumn11 = base.Columns.Add("NOGRAB_", typeof(decimal));
		DataColumn dataColumn12 = base.Columns.Add("IVA1_", typeof(decimal));
		DataColumn dataColumn13 = base.Columns.Add("ALICU1_", typeof(decimal));
		DataColumn dataColumn14 = base.Columns.Add("IVA2_", typeof(decimal));
		DataColumn dataColumn15 = base.Columns.Add("ALICU2_", typeof(decimal));
		DataColumn dataColumn16 = base.Columns.Add("RETIVA_", typeof(decimal));
		DataColumn dataColumn17 = base.Columns.Add("RETDGR_", typeof(decimal));
		DataColumn dataColumn18 = base.Columns.Add("RETGAN_", typeof(decimal));
		DataColumn dataColumn19 = base.Columns.Add("DESCUE_", typeof(decimal));
		DataColumn dataColumn20 = base.Columns.Add("EFECTI_", typeof(decimal));
		DataColumn dataColumn21 = base.Columns.Add("CHEQUE_", typeof(decimal));
		DataColumn dataColumn22 = base.Columns.Add("TARCRE_", typeof(decimal));
		DataColumn dataColumn23 = base.Columns.Add("TARDEB_", typeof(decimal));
		DataColumn dataColumn24 = base.Columns.Add("DOCUME_", typeof(decimal));
		DataColumn dataColumn25 = base.Columns.Add("TRANFE_", typeof(decimal));
		DataColumn dataColumn26 = base.Columns.Add("TRACBU_", typeof(decimal));
		DataColumn dataColumn27 = base.Columns.Add("NROCBU_", typeof(string));
		dataColumn27.MaxLength = 15;
		NROCBU_ = string.Empty;
		DataColumn dataColumn28 = base.Columns.Add("FECCBU_", typeof(DateTime));
		DataColumn dataColumn29 = base.Columns.Add("TOTAL_", typeof(decimal));
		dataColumn29.AllowDBNull = false;
		DataColumn dataColumn30 = base.Columns.Add("IMPINT_", typeof(decimal));
		DataColumn dataColumn31 = base.Columns.Add("DEDNET_", typeof(decimal));
		DataColumn dataColumn32 = base.Columns.Add("DEDNE2_", typeof(decimal));
		DataColumn dataColumn33 = base.Columns.Add("DEDNOG_", typeof(decimal));
		DataColumn dataColumn34 = base.Columns.Add("DEDALI_", typeof(decimal));
		DataColumn dataColumn35 = base.Columns.Add("DEDAL2_", typeof(decimal));
		DataColumn dataColumn36 = base.Columns.Add("DEDIVA_", typeof(decimal));
		DataColumn dataColumn37 = base.Columns.Add("DEDIV2_", typeof(decimal));
		DataColumn dataColumn38 = base.Columns.Add("DEDPER_", typeof(decimal));
		DataColumn dataColumn39 = base.Columns.Add("DEDTOT_", typeof(decimal));
		DataColumn dataColumn40 = base.Columns.Add("CONTRA_", typeof(int));
		DataColumn dataColumn41 = base.Columns.Add("FECCAN_", typeof(DateTime));
		DataColumn dataColumn42 = base.Columns.Add("FECANU_", typeof(DateTime));
		// NUMTIT_ is not-null while the TITULA_ and CUIT_ strings after it accept DBNull. As an
		// int property it always has a value, 0 when unset.
		DataColumn dataColumn43 = base.Columns.Add("NUMTIT_", typeof(int));
		dataColumn43.AllowDBNull = false;
		DataColumn dataColumn44 = base.Columns.Add("TITULA_", typeof(string));
		dataColumn44.MaxLength = 100;
		TITULA_ = string.Empty;
		DataColumn dataColumn45 = base.Columns.Add("CUIT_", typeof(string));
		dataColumn45.MaxLength = 13;
		CUIT_ = string.Empty;
		// MONEDA_ is a not-null short, so SetTable writes 0 when it was never set, and the
		// not-null rule accepts that.
		DataColumn dataColumn46 = base.Columns.Add("MONEDA_", typeof(short));
		dataColumn46.AllowDBNull = false;
		DataColumn dataColumn47 = base.Columns.Add("TASA_", typeof(decimal));
		DataColumn dataColumn48 = base.Columns.Add("OBSERV_", typeof(string));
		dataColumn48.MaxLength = 10240;
		OBSERV_ = string.Empty;
		DataColumn dataColumn49 = base.Columns.Add("TOTRET_", typeof(decimal));
		DataColumn dataColumn50 = base.Columns.Add("STRDES_", typeof(string));
		dataColumn50.MaxLength = 20;
		STRDES_ = string.Empty;
		DataColumn dataColumn51 = base.Columns.Add("PORDES_", typeof(decimal));
		DataColumn dataColumn52 = base.Columns.Add("LISPRE_", typeof(short));
		DataColumn dataColumn53 = base.Columns.Add("FACTOR_", typeof(decimal));
		DataColumn dataColumn54 = base.Columns.Add("NROCAI_", typeof(string));
		dataColumn54.MaxLength = 20;
		NROCAI_ = string.Empty;
		DataColumn dataColumn55 = base.Columns.Add("FECCAI_", typeof(DateTime));
		DataColumn dataColumn56 = base.Columns.Add("IMPFIS_", typeof(short));
		DataColumn dataColumn57 = base.Columns.Add("NRODES_", typeof(string));
		dataColumn57.MaxLength = 1024;
		NRODES_ = string.Empty;
		DataColumn dataColumn58 = base.Columns.Add("NROCAE_", typeof(string));
		dataColumn58.MaxLength = 512;
		NROCAE_ = string.Empty;
		DataColumn dataColumn59 = base.Columns.Add("FECCAE_", typeof(DateTime));
		DataColumn dataColumn60 = base.Columns.Add("CAE_ID_", typeof(int));
		DataColumn dataColumn61 = base.Columns.Add("TEXTO1_", typeof(string));
		dataColumn61.MaxLength = 250;
		TEXTO1_ = string.Empty;
		DataColumn dataColumn62 = base.Columns.Add("TEXTO2_", typeof(string));
		dataColumn62.MaxLength = 250;
		TEXTO2_ = string.Empty;
		DataColumn dataColumn63 = base.Columns.Add("CANTI1_", typeof(decimal));
		DataColumn dataColumn64 = base.Columns.Add("CANTI2_", typeof(decimal));
		DataColumn dataColumn65 = base.Columns.Add("LOCENT_", typeof(int));
		// ASIENT_ alone is the key, so two entries with the same ASIENT_ cannot share one table.
		// Other identifying values such as COMPRO_ and NROCOM_ are not constrained to be unique.
		base.PrimaryKey = new DataColumn[1] { base.Columns["ASIENT_"] };
	}
}
