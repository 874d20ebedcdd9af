/// <summary>
/// Single-row typed wrapper over the table named by RR.ZONAS_TV. The constructor defines three
/// columns keyed on NUMERO_, SetTable copies the properties into one fresh row, and SetProperty
/// reads them back.
/// </summary>
public class ZONAS_TV : SylaVel.Tabla
{
	public int NUMERO_{get;set;}
	public string NOMBRE_{get;set;}
	public short CONAUD_{get;set;}
	public override void SetTable()
    {
		Rows.Clear();
		var R = NewRow();
		R[RR.NUMERO_] = NUMERO_;
		// The name is cut to 100 characters to match the column's MaxLength.
		R[RR.NOMBRE_] = Comunes.FuncionesComunes.Left(NOMBRE_,100);
		R[RR.CONAUD_] = CONAUD_;
		Rows.Add(R);
    }
	public override void SetProperty(System.Data.DataRow r)
	{
		try
		{
		  // A null row falls back to the first row. Any failure is swallowed and leaves the
		  // remaining properties at their previous values.
		  if(r==null)
		  {
		    r=Rows[0];
		  }
		  NUMERO_ = Comunes.FuncionesComunes.NNInt32(r[RR.NUMERO_]);
		  NOMBRE_ = Comunes.FuncionesComunes.NNString(r[RR.NOMBRE_]);
		  CONAUD_ = Comunes.FuncionesComunes.NNInt16(r[RR.CONAUD_]);
		}
		catch (System.Exception){}
	}
	public ZONAS_TV(SylaVel.Entorno ENr) : base(ENr){Nueva();}
	private void Nueva()
	{
	    TableName = RR.ZONAS_TV;
		var DC = Columns.Add(RR.NUMERO_, System.Type.GetType(RR.System_Int32));
		DC.Caption = RR.NumTablaAutomatico;
		DC.AllowDBNull = false;
		DC = Columns.Add(RR.NOMBRE_, System.Type.GetType(RR.System_String));
		DC.Caption = RR.alfa;
		DC.MaxLength = 100;
		NOMBRE_ = RR.nada;
		DC = Columns.Add(RR.CONAUD_, System.Type.GetType(RR.System_Int16));
		DC.Caption = RR.Control_De_Acumulados;
		PrimaryKey = new System.Data.DataColumn[1]{Columns[RR.NUMERO_]};
	}
}
