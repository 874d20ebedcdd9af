/*
 * Moves one FAE_DISTRIB record between typed properties and a one-row DataTable. The record holds
 * Faena, Fecha Planif, Estado del Registro, Costo Flete, Cod Usuario and Fecha de Carga. Nueva
 * defines the schema, SetTable rebuilds the row from the properties, and SetProperty reads one
 * back.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_DISTRIB : Tabla {
	public int NUMERO_ { get; set; }
	public int FAENA_ { get; set; }
	public DateTime FECPLA_ { get; set; }
	public string ESTADO_ { get; set; }
	public Decimal COSFLE_ { get; set; }
	public short USUCAR_ { get; set; }
	public DateTime FECCAR_ { get; set; }
	#region Constructores
	public FAE_DISTRIB (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	private void Nueva() {
		TableName = "FAE_DISTRIB";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		var COLFAENA_ = Columns.Add("FAENA_",System.Type.GetType("System.Int32")); 
			COLFAENA_.Caption = "Faena";
			COLFAENA_.AllowDBNull = false;
		var COLFECPLA_ = Columns.Add("FECPLA_",System.Type.GetType("System.DateTime")); 
			COLFECPLA_.Caption = "Fecha Planif";
			COLFECPLA_.AllowDBNull = false;
		var COLESTADO_ = Columns.Add("ESTADO_",System.Type.GetType("System.String")); 
			COLESTADO_.Caption = "Estado del Registro";
			COLESTADO_.MaxLength = 1;
			ESTADO_= "";
			COLESTADO_.AllowDBNull = false;
		Columns.Add("COSFLE_",System.Type.GetType("System.Decimal")).Caption  = "Costo Flete";
		Columns.Add("USUCAR_",System.Type.GetType("System.Int16")).Caption  = "Cod Usuario";
		// FECCAR_ and FECPLA_ reject DBNull, but the DateTime properties can never be null. An
		// unset property is therefore written as DateTime.MinValue rather than failing.
		var COLFECCAR_ = Columns.Add("FECCAR_",System.Type.GetType("System.DateTime")); 
			COLFECCAR_.Caption = "Fecha de Carga";
			COLFECCAR_.AllowDBNull = false;

		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
		
		Columns["FAENA_"].ExtendedProperties.Add("REFERENCIA", "NUMERO_");
		// USUCAR_ is tagged SOLOREF while FAENA_ is tagged REFERENCIA, and both point at NUMERO_.
		// The distinction means something only to code that reads these keys.
		Columns["USUCAR_"].ExtendedProperties.Add("SOLOREF", "NUMERO_");
		
	}
	public override void SetTable() {
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["FAENA_"] = FAENA_;
		ro["FECPLA_"] = FECPLA_;
		// ESTADO_ goes through Left with 1 because its column allows one character. The numeric
		// and date values need no length handling.
		ro["ESTADO_"] = FuncionesComunes.Left(ESTADO_,1);
		ro["COSFLE_"] = COSFLE_;
		ro["USUCAR_"] = USUCAR_;
		ro["FECCAR_"] = FECCAR_;
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FAENA_ = FuncionesComunes.NNInt32(r["FAENA_"]);
			FECPLA_ = FuncionesComunes.NNDateTime(r["FECPLA_"]);
			ESTADO_ = FuncionesComunes.NNString(r["ESTADO_"]);
			COSFLE_ = FuncionesComunes.NNDecimal(r["COSFLE_"]);
			USUCAR_ = FuncionesComunes.NNInt16(r["USUCAR_"]);
			FECCAR_ = FuncionesComunes.NNDateTime(r["FECCAR_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
