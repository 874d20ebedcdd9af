using System;
using System.Data;
using Comunes;

namespace SylaVel;

/// <summary>
/// NUMERO alone is the key and no foreign keys are declared. CUBO and NOMBRE are required, up to 10 and
/// 80 characters. DISENO holds the design as raw bytes and may be null. Keyed by NUMERO_.
/// </summary>
public class DETCUBOS : Tabla
{
	public int NUMERO_ { get; set; }

	public string CUBO_ { get; set; }

	public string NOMBRE_ { get; set; }

	public byte[] DISENO_ { get; set; }

	public override void SetTable()
	{
		base.Rows.Clear();
		DataRow row = NewRow();
		row["NUMERO_"] = NUMERO_;
		row["CUBO_"] = FuncionesComunes.Left(CUBO_, 10);
		row["NOMBRE_"] = FuncionesComunes.Left(NOMBRE_, 80);
		row["DISENO_"] = DISENO_;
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
				r = base.Rows[0];
			}
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			CUBO_ = FuncionesComunes.NNString(r["CUBO_"]);
			NOMBRE_ = FuncionesComunes.NNString(r["NOMBRE_"]);
			DISENO_ = r["DISENO_"] as byte[];
		}
		catch (Exception)
		{
		}
	}

	public DETCUBOS(Entorno ENr)
		: base(ENr)
	{
		Nueva();
	}

	private void Nueva()
	{
		base.TableName = "DETCUBOS";
		DataColumn dataColumn = base.Columns.Add("NUMERO_", typeof(int));
		dataColumn.AllowDBNull = false;
		DataColumn dataColumn2 = base.Columns.Add("CUBO_", typeof(string));
		dataColumn2.MaxLength = 10;
		CUBO_ = string.Empty;
		dataColumn2.AllowDBNull = false;
		DataColumn dataColumn3 = base.Columns.Add("NOMBRE_", typeof(string));
		dataColumn3.MaxLength = 80;
		NOMBRE_ = string.Empty;
		dataColumn3.AllowDBNull = false;
		DataColumn dataColumn4 = base.Columns.Add("DISENO_", typeof(byte[]));
		base.PrimaryKey = new DataColumn[1] { base.Columns["NUMERO_"] };
	}
}
