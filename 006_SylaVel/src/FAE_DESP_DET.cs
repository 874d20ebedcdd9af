/*
 * Moves one FAE_DESP_DET record between typed properties and a one-row DataTable; the record's
 * DESPOS_ column carries a REFERENCIA tag to NUMERO_. Nueva runs from the constructor and defines
 * fifteen columns with captions, length limits and non-null rules. SetTable rebuilds the single
 * row from the properties, passing each string through FuncionesComunes.Left with its column's
 * MaxLength. SetProperty reads a row back, converting each cell through the matching
 * FuncionesComunes helper.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_DESP_DET : Tabla {
	public int NUMERO_ { get; set; }
	public int DESPOS_ { get; set; }
	public string TIPO_ { get; set; }
	public string ARTICU_ { get; set; }
	public string CUARTO_ { get; set; }
	public int CORREF_ { get; set; }
	public Decimal KILOS_ { get; set; }
	public int CAJAS_ { get; set; }
	public string TIPBOL_ { get; set; }
	public int UNIBOL_ { get; set; }
	public string TIPPRO_ { get; set; }
	public string ESSUBP_ { get; set; }
	public Decimal MOKG_ { get; set; }
	public Decimal BOLARS_ { get; set; }
	public Decimal CAJARS_ { get; set; }
	#region Constructores
	public FAE_DESP_DET (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	/// <summary>
	/// Each string property is set to empty here, next to its column, so SetTable never hands Left
	/// a null string even if the caller sets only the numeric fields.
	/// </summary>
	private void Nueva() {
		TableName = "FAE_DESP_DET";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		var COLDESPOS_ = Columns.Add("DESPOS_",System.Type.GetType("System.Int32")); 
			COLDESPOS_.Caption = "Desposte";
			COLDESPOS_.AllowDBNull = false;
		var COLTIPO_ = Columns.Add("TIPO_",System.Type.GetType("System.String")); 
			COLTIPO_.Caption = "Tipo";
			COLTIPO_.MaxLength = 1;
			TIPO_= "";
			// TIPO_ rejects DBNull, as do ESSUBP_ and the two int keys. A row added by any route
			// other than SetTable must supply all four.
			COLTIPO_.AllowDBNull = false;
		var COLARTICU_ = Columns.Add("ARTICU_",System.Type.GetType("System.String")); 
			COLARTICU_.Caption = "Articulo";
			COLARTICU_.MaxLength = 20;
			ARTICU_= "";
		var COLCUARTO_ = Columns.Add("CUARTO_",System.Type.GetType("System.String"));
			COLCUARTO_.Caption = "Cuarto";
			COLCUARTO_.MaxLength = 15;
			CUARTO_= "";
		Columns.Add("CORREF_",System.Type.GetType("System.Int32")).Caption  = "Corres.Faena";
		Columns.Add("KILOS_",System.Type.GetType("System.Decimal")).Caption  = "Kilos";
		Columns.Add("CAJAS_",System.Type.GetType("System.Int32")).Caption  = "Cantidad de Cajas";
		var COLTIPBOL_ = Columns.Add("TIPBOL_",System.Type.GetType("System.String"));
			COLTIPBOL_.Caption = "Tipo Bolson";
			COLTIPBOL_.MaxLength = 15;
			TIPBOL_= "";
		Columns.Add("UNIBOL_",System.Type.GetType("System.Int32")).Caption  = "Bolsones x Caja";
		var COLTIPPRO_ = Columns.Add("TIPPRO_",System.Type.GetType("System.String"));
			COLTIPPRO_.Caption = "Tipo Producto";
			COLTIPPRO_.MaxLength = 2;
			TIPPRO_= "";
		var COLESSUBP_ = Columns.Add("ESSUBP_",System.Type.GetType("System.String"));
			COLESSUBP_.Caption = "Ya Mayorista";
			COLESSUBP_.MaxLength = 1;
			ESSUBP_= "";
			COLESSUBP_.AllowDBNull = false;
		Columns.Add("MOKG_",System.Type.GetType("System.Decimal")).Caption  = "Mano de Obra Kg";
		Columns.Add("BOLARS_",System.Type.GetType("System.Decimal")).Caption  = "Oblea Act-Rec-Sanit por BOLSON";
		Columns.Add("CAJARS_",System.Type.GetType("System.Decimal")).Caption  = "Oblea Act-Rec-Sanit por CAJA";

		// NUMERO_ alone is the key and DESPOS_ is not part of it, so two rows sharing a DESPOS_
		// still need different NUMERO_ values.
		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
		
		// ARTREF (value 1) and REFERENCIA are metadata tags only. The DataTable enforces no link
		// to another table from them.
		Columns["ARTICU_"].ExtendedProperties.Add("ARTREF", 1);
		Columns["DESPOS_"].ExtendedProperties.Add("REFERENCIA", "NUMERO_");
		
	}
	public override void SetTable() {
		// Rows.Clear runs before NewRow, so the table ends with just this row and the primary-key
		// check on Rows.Add cannot meet an earlier NUMERO_.
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["DESPOS_"] = DESPOS_;
		// Each Left length here matches the MaxLength set in Nueva (1, 20, 15, 15, 2, 1). If the
		// two drift apart, a value within the Left length but over MaxLength makes the assignment
		// throw ArgumentException.
		ro["TIPO_"] = FuncionesComunes.Left(TIPO_,1);
		ro["ARTICU_"] = FuncionesComunes.Left(ARTICU_,20);
		ro["CUARTO_"] = FuncionesComunes.Left(CUARTO_,15);
		ro["CORREF_"] = CORREF_;
		ro["KILOS_"] = KILOS_;
		ro["CAJAS_"] = CAJAS_;
		ro["TIPBOL_"] = FuncionesComunes.Left(TIPBOL_,15);
		ro["UNIBOL_"] = UNIBOL_;
		ro["TIPPRO_"] = FuncionesComunes.Left(TIPPRO_,2);
		ro["ESSUBP_"] = FuncionesComunes.Left(ESSUBP_,1);
		ro["MOKG_"] = MOKG_;
		ro["BOLARS_"] = BOLARS_;
		ro["CAJARS_"] = CAJARS_;
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			// Passing null reads Rows[0], which must exist. Any exception, whether from a missing
			// row or a failed conversion, is caught. Properties assigned before the failure keep
			// their new values and the rest keep their old ones.
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			DESPOS_ = FuncionesComunes.NNInt32(r["DESPOS_"]);
			TIPO_ = FuncionesComunes.NNString(r["TIPO_"]);
			ARTICU_ = FuncionesComunes.NNString(r["ARTICU_"]);
			CUARTO_ = FuncionesComunes.NNString(r["CUARTO_"]);
			CORREF_ = FuncionesComunes.NNInt32(r["CORREF_"]);
			KILOS_ = FuncionesComunes.NNDecimal(r["KILOS_"]);
			CAJAS_ = FuncionesComunes.NNInt32(r["CAJAS_"]);
			TIPBOL_ = FuncionesComunes.NNString(r["TIPBOL_"]);
			UNIBOL_ = FuncionesComunes.NNInt32(r["UNIBOL_"]);
			TIPPRO_ = FuncionesComunes.NNString(r["TIPPRO_"]);
			ESSUBP_ = FuncionesComunes.NNString(r["ESSUBP_"]);
			MOKG_ = FuncionesComunes.NNDecimal(r["MOKG_"]);
			BOLARS_ = FuncionesComunes.NNDecimal(r["BOLARS_"]);
			CAJARS_ = FuncionesComunes.NNDecimal(r["CAJARS_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
