/*
 * Maps one FAE_DESPOSTE record between typed properties and a one-row DataTable. The constructor
 * builds the schema through Nueva. SetTable replaces all rows with one row built from the
 * properties. SetProperty copies a given row, or the first row when passed null, back into the
 * properties.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_DESPOSTE : Tabla {
	public int NUMERO_ { get; set; }
	public int FAENA_ { get; set; }
	public string NROREP_ { get; set; }
	public DateTime FECHA_ { get; set; }
	public Decimal KGING_ { get; set; }
	public Decimal KGEGR_ { get; set; }
	public Decimal KGNOBL_ { get; set; }
	public Decimal MERMKG_ { get; set; }
	public Decimal MERMPC_ { get; set; }
	#region Constructores
	public FAE_DESPOSTE (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	/// <summary>
	/// Called only from the constructor. A second call would add duplicate column names and throw.
	/// </summary>
	private void Nueva() {
		TableName = "FAE_DESPOSTE";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		var COLFAENA_ = Columns.Add("FAENA_",System.Type.GetType("System.Int32")); 
			COLFAENA_.Caption = "Faena";
			COLFAENA_.AllowDBNull = false;
		var COLNROREP_ = Columns.Add("NROREP_",System.Type.GetType("System.String"));
			COLNROREP_.Caption = "NroReporte";
			COLNROREP_.MaxLength = 15;
		// Starting at an empty string means SetTable has a non-null value to pass to Left even if
		// the caller never assigns NROREP_.
		NROREP_= "";
		Columns.Add("FECHA_",System.Type.GetType("System.DateTime")).Caption  = "Fecha";
		Columns.Add("KGING_",System.Type.GetType("System.Decimal")).Caption  = "Kg Ingreso";
		Columns.Add("KGEGR_",System.Type.GetType("System.Decimal")).Caption  = "Kg Egreso";
		Columns.Add("KGNOBL_",System.Type.GetType("System.Decimal")).Caption  = "Kg No Imputable a los Bolsones";
		Columns.Add("MERMKG_",System.Type.GetType("System.Decimal")).Caption  = "Merma Kg";
		Columns.Add("MERMPC_",System.Type.GetType("System.Decimal")).Caption  = "Merma Porcentaje";

		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
		
		// ExtendedProperties do not change how the DataTable behaves, so this REFERENCIA tag
		// matters only to code that reads it.
		Columns["FAENA_"].ExtendedProperties.Add("REFERENCIA", "NUMERO_");
		
	}
	public override void SetTable() {
		// Clearing first leaves exactly one row afterwards, so the NUMERO_ primary key never
		// collides with an old row on Rows.Add.
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["FAENA_"] = FAENA_;
		// The value is passed through FuncionesComunes.Left with 15, which is the column's
		// MaxLength. DataColumn rejects a longer string with an ArgumentException.
		ro["NROREP_"] = FuncionesComunes.Left(NROREP_,15);
		ro["FECHA_"] = FECHA_;
		ro["KGING_"] = KGING_;
		ro["KGEGR_"] = KGEGR_;
		ro["KGNOBL_"] = KGNOBL_;
		ro["MERMKG_"] = MERMKG_;
		ro["MERMPC_"] = MERMPC_;
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			// With null, the first row is read. On an empty table Rows[0] throws, the catch
			// swallows the exception, and every property keeps its previous value.
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FAENA_ = FuncionesComunes.NNInt32(r["FAENA_"]);
			NROREP_ = FuncionesComunes.NNString(r["NROREP_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			KGING_ = FuncionesComunes.NNDecimal(r["KGING_"]);
			KGEGR_ = FuncionesComunes.NNDecimal(r["KGEGR_"]);
			KGNOBL_ = FuncionesComunes.NNDecimal(r["KGNOBL_"]);
			MERMKG_ = FuncionesComunes.NNDecimal(r["MERMKG_"]);
			MERMPC_ = FuncionesComunes.NNDecimal(r["MERMPC_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
