/*
 * Holds one DETOFERTA line: Nueva builds five columns with NUMINT_ alone as the primary key,
 * SetTable writes the properties into a single fresh row, and SetProperty reads them back, from
 * the given row or from the first held row when given null.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Offer lines keyed by NUMINT_, tied to OFERTA by NUMOFE_. Columns as Sistema.GrabarOferta and
/// ModificarOferta write them: article code (ARTICULOS.CODIGO, 20 characters), replacement cost and
/// percentage.
/// </summary>
public class DETOFERTA : Tabla
{
	public int NUMINT_ { get; set; }

	public int NUMOFE_ { get; set; }

	public string CODART_ { get; set; }

	public decimal COSREP_ { get; set; }

	public decimal PORCEN_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMINT_"] = NUMINT_;
		row["NUMOFE_"] = NUMOFE_;
		// CODART_ passes through Left with 20, the same MaxLength that Nueva gives the column.
		row["CODART_"] = FuncionesComunes.Left(CODART_, 20);
		row["COSREP_"] = COSREP_;
		row["PORCEN_"] = PORCEN_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			NUMINT_ = FuncionesComunes.NNInt32(r["NUMINT_"]);
			// NUMOFE_ is a plain column, not part of the key, so lines with NUMINT_ 5 and NUMINT_
			// 6 may both carry NUMOFE_ 3.
			NUMOFE_ = FuncionesComunes.NNInt32(r["NUMOFE_"]);
			CODART_ = FuncionesComunes.NNString(r["CODART_"]);
			COSREP_ = FuncionesComunes.NNDecimal(r["COSREP_"]);
			PORCEN_ = FuncionesComunes.NNDecimal(r["PORCEN_"]);
		}
		catch (Exception)
		{
		}
	}

	public DETOFERTA(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETOFERTA";
		DataColumn dataColumn = base.Columns.Add("NUMINT_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("NUMOFE_", typeof(int));
		dataColumn2.AllowDBNull = false;
		// Only NUMINT_ and NUMOFE_ are marked non-null; CODART_, COSREP_ and PORCEN_ accept DBNull
		// in the row.
		DataColumn dataColumn3 = base.Columns.Add("CODART_", typeof(string));
		dataColumn3.MaxLength = 20;
		CODART_ = string.Empty;
		base.Columns.Add("COSREP_", typeof(decimal));
		base.Columns.Add("PORCEN_", typeof(decimal));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMINT_"] };
	}
}
