/*
 * Holds one NOCON_ and DOMICI_ pair. Nueva, run by the constructor, defines both as non-null int
 * columns that form the primary key. SetTable writes the pair as the table's only row, and
 * SetProperty reads a row back.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// Keyed by NOCON_, DOMICI_.
/// </summary>
public class MOVNOCON_DOMICILIOS : Tabla
{
	public int NOCON_ { get; set; }

	public int DOMICI_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NOCON_"] = NOCON_;
		row["DOMICI_"] = DOMICI_;
		base.Rows.Add(row);
	}

	public override void SetProperty(DataRow r)
	{
		// Any exception, such as an empty table when r is null, is swallowed, and properties not
		// yet assigned keep their previous values.
		try
		{
			if (r == null)
			{
				r = base.Rows[0];
			}
			NOCON_ = FuncionesComunes.NNInt32(r["NOCON_"]);
			DOMICI_ = FuncionesComunes.NNInt32(r["DOMICI_"]);
		}
		catch (Exception)
		{
		}
	}

	public MOVNOCON_DOMICILIOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "MOVNOCON_DOMICILIOS";
		DataColumn dataColumn = base.Columns.Add("NOCON_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("DOMICI_", typeof(int));
		dataColumn2.AllowDBNull = false;
		base.PrimaryKey = new DataColumn[2] { base.Columns["NOCON_"], base.Columns["DOMICI_"] };
	}
}
