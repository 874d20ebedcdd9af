/*
 * Moves one FAE_DIAS_ENT record between typed properties and a single-row DataTable. The record
 * holds Dia Faena, Dias a entregar, and three one-character flags (Presente, Semana Siguiente,
 * Aplica Familiares). Nueva builds the schema, SetTable writes the row, and SetProperty reads it
 * back.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_DIAS_ENT : Tabla {
	public int NUMERO_ { get; set; }
	public short DIAFAE_ { get; set; }
	public string PRESEN_ { get; set; }
	public short DIAENT_ { get; set; }
	public string SEMSIG_ { get; set; }
	public string FAMILI_ { get; set; }
	#region Constructores
	public FAE_DIAS_ENT (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	private void Nueva() {
		TableName = "FAE_DIAS_ENT";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		// The day columns are Int16 to match the short properties, and SetProperty reads them with
		// NNInt16 for the same reason.
		var COLDIAFAE_ = Columns.Add("DIAFAE_",System.Type.GetType("System.Int16")); 
			COLDIAFAE_.Caption = "Dia Faena";
			COLDIAFAE_.AllowDBNull = false;
		// All three flag columns hold at most one character and reject DBNull, so SetTable passes
		// each one through Left with 1.
		var COLPRESEN_ = Columns.Add("PRESEN_",System.Type.GetType("System.String")); 
			COLPRESEN_.Caption = "Presente";
			COLPRESEN_.MaxLength = 1;
			PRESEN_= "";
			COLPRESEN_.AllowDBNull = false;
		var COLDIAENT_ = Columns.Add("DIAENT_",System.Type.GetType("System.Int16")); 
			COLDIAENT_.Caption = "Dias a entregar";
			COLDIAENT_.AllowDBNull = false;
		var COLSEMSIG_ = Columns.Add("SEMSIG_",System.Type.GetType("System.String")); 
			COLSEMSIG_.Caption = "Semana Siguiente";
			COLSEMSIG_.MaxLength = 1;
			SEMSIG_= "";
			COLSEMSIG_.AllowDBNull = false;
		var COLFAMILI_ = Columns.Add("FAMILI_",System.Type.GetType("System.String"));
			COLFAMILI_.Caption = "Aplica Familiares";
			COLFAMILI_.MaxLength = 1;
			FAMILI_= "";
			COLFAMILI_.AllowDBNull = false;

		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
	}
	public override void SetTable() {
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["DIAFAE_"] = DIAFAE_;
		ro["PRESEN_"] = FuncionesComunes.Left(PRESEN_,1);
		ro["DIAENT_"] = DIAENT_;
		ro["SEMSIG_"] = FuncionesComunes.Left(SEMSIG_,1);
		ro["FAMILI_"] = FuncionesComunes.Left(FAMILI_,1);
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			// A null row means the first row in the table. If the table is empty, the exception is
			// swallowed and the properties stay as they were.
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			DIAFAE_ = FuncionesComunes.NNInt16(r["DIAFAE_"]);
			PRESEN_ = FuncionesComunes.NNString(r["PRESEN_"]);
			DIAENT_ = FuncionesComunes.NNInt16(r["DIAENT_"]);
			SEMSIG_ = FuncionesComunes.NNString(r["SEMSIG_"]);
			FAMILI_ = FuncionesComunes.NNString(r["FAMILI_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
