/*
 * Moves one FAE_DIST_DET record between typed properties and a one-row DataTable. The record holds
 * kilos assigned (KGASIG_) per Deposito and Articulo, with a Distrib reference in DISTRI_. Nueva
 * defines eight columns and their tags, SetTable replaces the table's rows with one built from the
 * properties, and SetProperty copies a row back.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_DIST_DET : Tabla {
	public int NUMERO_ { get; set; }
	public int DISTRI_ { get; set; }
	public short DEPOSI_ { get; set; }
	public string ARTICU_ { get; set; }
	public string DENOMI_ { get; set; }
	public Decimal KGASIG_ { get; set; }
	public string TIPDES_ { get; set; }
	public Decimal COSFLE_ { get; set; }
	#region Constructores
	public FAE_DIST_DET (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	private void Nueva() {
		TableName = "FAE_DIST_DET";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		var COLDISTRI_ = Columns.Add("DISTRI_",System.Type.GetType("System.Int32")); 
			COLDISTRI_.Caption = "Distrib";
			COLDISTRI_.AllowDBNull = false;
		var COLDEPOSI_ = Columns.Add("DEPOSI_",System.Type.GetType("System.Int16")); 
			COLDEPOSI_.Caption = "Deposito";
			COLDEPOSI_.AllowDBNull = false;
		var COLARTICU_ = Columns.Add("ARTICU_",System.Type.GetType("System.String")); 
			COLARTICU_.Caption = "Articulo";
			COLARTICU_.MaxLength = 20;
			ARTICU_= "";
		var COLDENOMI_ = Columns.Add("DENOMI_",System.Type.GetType("System.String")); 
			COLDENOMI_.Caption = "Producto";
			// DENOMI_ allows 60 characters, the widest limit in this record, and SetTable uses the
			// same 60 in Left.
			COLDENOMI_.MaxLength = 60;
			DENOMI_= "";
		Columns.Add("KGASIG_",System.Type.GetType("System.Decimal")).Caption  = "KGS Asignados";
		var COLTIPDES_ = Columns.Add("TIPDES_",System.Type.GetType("System.String")); 
			COLTIPDES_.Caption = "Aplica Descuento";
			COLTIPDES_.MaxLength = 1;
			TIPDES_= "";
			// TIPDES_ rejects DBNull while ARTICU_ and DENOMI_ accept it. SetTable writes all
			// three from properties that start as empty strings.
			COLTIPDES_.AllowDBNull = false;
		Columns.Add("COSFLE_",System.Type.GetType("System.Decimal")).Caption  = "Costo Flete";

		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
		
		// Three different tag keys, ARTREF, DEPREF and REFERENCIA, mark ARTICU_, DEPOSI_ and
		// DISTRI_. The DataTable ignores them, so renaming a key affects only code that looks it
		// up.
		Columns["ARTICU_"].ExtendedProperties.Add("ARTREF", 1);
		Columns["DEPOSI_"].ExtendedProperties.Add("DEPREF", "NUMERO_");
		Columns["DISTRI_"].ExtendedProperties.Add("REFERENCIA", "NUMERO_");
		
	}
	public override void SetTable() {
		// Clearing before adding keeps a single row, so repeated SetTable calls with the same
		// NUMERO_ do not raise a ConstraintException.
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["DISTRI_"] = DISTRI_;
		ro["DEPOSI_"] = DEPOSI_;
		ro["ARTICU_"] = FuncionesComunes.Left(ARTICU_,20);
		ro["DENOMI_"] = FuncionesComunes.Left(DENOMI_,60);
		ro["KGASIG_"] = KGASIG_;
		ro["TIPDES_"] = FuncionesComunes.Left(TIPDES_,1);
		ro["COSFLE_"] = COSFLE_;
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			DISTRI_ = FuncionesComunes.NNInt32(r["DISTRI_"]);
			DEPOSI_ = FuncionesComunes.NNInt16(r["DEPOSI_"]);
			ARTICU_ = FuncionesComunes.NNString(r["ARTICU_"]);
			DENOMI_ = FuncionesComunes.NNString(r["DENOMI_"]);
			KGASIG_ = FuncionesComunes.NNDecimal(r["KGASIG_"]);
			TIPDES_ = FuncionesComunes.NNString(r["TIPDES_"]);
			COSFLE_ = FuncionesComunes.NNDecimal(r["COSFLE_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
