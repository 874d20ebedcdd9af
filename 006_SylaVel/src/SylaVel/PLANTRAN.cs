/*
 * Carries one PLANTRAN row through the properties. The constructor calls Nueva to define nine
 * columns keyed by NUMERO_. SetTable replaces the rows with one row built from all nine
 * properties, and SetProperty copies a row, or the first row when given null, back into them.
 * Column names must match across all three methods, since rows are indexed by name.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Transaction plans keyed by NUMERO_. Columns as Entorno.GraboTran reads them: each plan names a
/// table, and optionally an action, code, budget, zone and point of sale it applies to (empty or 0
/// for any), and the destination (DESTINOS_TRAN) the transaction goes to.
/// </summary>
public class PLANTRAN : Tabla
{
	public short NUMERO_ { get; set; }

	public string DESCRI_ { get; set; }

	public string TABLA_ { get; set; }

	public string ACCION_ { get; set; }

	public string CODIGO_ { get; set; }

	public int PRESUP_ { get; set; }

	public int ZONA_ { get; set; }

	public int PTOVTA_ { get; set; }

	public short DESTIN_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["DESCRI_"] = DESCRI_;
		row["TABLA_"] = TABLA_;
		row["ACCION_"] = ACCION_;
		row["CODIGO_"] = CODIGO_;
		row["PRESUP_"] = PRESUP_;
		row["ZONA_"] = ZONA_;
		row["PTOVTA_"] = PTOVTA_;
		row["DESTIN_"] = DESTIN_;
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
			// Fields are read in column order; if one read throws, the empty catch keeps the
			// values already read and stops there, e.g. a missing ZONA_ column leaves ZONA_,
			// PTOVTA_ and DESTIN_ unchanged.
			NUMERO_ = FuncionesComunes.NNInt16(r["NUMERO_"]);
			DESCRI_ = FuncionesComunes.NNString(r["DESCRI_"]);
			TABLA_ = FuncionesComunes.NNString(r["TABLA_"]);
			ACCION_ = FuncionesComunes.NNString(r["ACCION_"]);
			CODIGO_ = FuncionesComunes.NNString(r["CODIGO_"]);
			PRESUP_ = FuncionesComunes.NNInt32(r["PRESUP_"]);
			ZONA_ = FuncionesComunes.NNInt32(r["ZONA_"]);
			PTOVTA_ = FuncionesComunes.NNInt32(r["PTOVTA_"]);
			DESTIN_ = FuncionesComunes.NNInt16(r["DESTIN_"]);
		}
		catch (Exception)
		{
		}
	}

	public PLANTRAN(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "PLANTRAN";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(short));
		dataColumn.AllowDBNull = false;
		// Only NUMERO_ rejects nulls; the string properties start empty and the numeric ones at
		// zero.
		base.Columns.Add("DESCRI_", typeof(string));
		DESCRI_ = string.Empty;
		base.Columns.Add("TABLA_", typeof(string));
		TABLA_ = string.Empty;
		base.Columns.Add("ACCION_", typeof(string));
		ACCION_ = string.Empty;
		base.Columns.Add("CODIGO_", typeof(string));
		CODIGO_ = string.Empty;
		base.Columns.Add("PRESUP_", typeof(int));
		base.Columns.Add("ZONA_", typeof(int));
		base.Columns.Add("PTOVTA_", typeof(int));
		base.Columns.Add("DESTIN_", typeof(short));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
