/*
 * Moves one FAE_FACTURAS record between typed properties and a single-row DataTable. The record
 * holds Faena, Proveedor, Tipo Factura, Nro Factura, Fecha, Importe Total, Estado del Registro,
 * Observación, Archivo, Cod Usuario and Fecha de Carga. Nueva, called by the constructor, defines
 * twelve columns and their tags. SetTable discards existing rows and writes one built from the
 * properties, and SetProperty copies a row, or the first row when given null, back into the
 * properties.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;


public class FAE_FACTURAS : Tabla {
	public int NUMERO_ { get; set; }
	public int FAENA_ { get; set; }
	public int PROVEE_ { get; set; }
	public string TIPFAC_ { get; set; }
	public string NROFAC_ { get; set; }
	public DateTime FECHA_ { get; set; }
	public Decimal IMPTOT_ { get; set; }
	public string ESTADO_ { get; set; }
	public string OBSERV_ { get; set; }
	public string ARCHIV_ { get; set; }
	public short USUCAR_ { get; set; }
	public DateTime FECCAR_ { get; set; }
	#region Constructores
	public FAE_FACTURAS (Entorno ENr) : base(ENr) {
		Nueva();
	}
	#endregion Constructores
	#region Funciones
	private void Nueva() {
		TableName = "FAE_FACTURAS";
		var COLNUMERO_ = Columns.Add("NUMERO_",System.Type.GetType("System.Int32")); 
			COLNUMERO_.Caption = "CodInterno";
			COLNUMERO_.AllowDBNull = false;
		var COLFAENA_ = Columns.Add("FAENA_",System.Type.GetType("System.Int32")); 
			COLFAENA_.Caption = "Faena";
			COLFAENA_.AllowDBNull = false;
		// PROVEE_ has no AllowDBNull rule, but the int property always writes a number, which is 0
		// when unset.
		Columns.Add("PROVEE_",System.Type.GetType("System.Int32")).Caption  = "Proveedor";
		var COLTIPFAC_ = Columns.Add("TIPFAC_",System.Type.GetType("System.String")); 
			COLTIPFAC_.Caption = "Tipo Factura";
			COLTIPFAC_.MaxLength = 1;
			TIPFAC_= "";
			COLTIPFAC_.AllowDBNull = false;
		var COLNROFAC_ = Columns.Add("NROFAC_",System.Type.GetType("System.String"));
			COLNROFAC_.Caption = "Nro Factura";
			COLNROFAC_.MaxLength = 20;
			NROFAC_= "";
		Columns.Add("FECHA_",System.Type.GetType("System.DateTime")).Caption  = "Fecha";
		Columns.Add("IMPTOT_",System.Type.GetType("System.Decimal")).Caption  = "Importe Total";
		var COLESTADO_ = Columns.Add("ESTADO_",System.Type.GetType("System.String")); 
			COLESTADO_.Caption = "Estado del Registro";
			COLESTADO_.MaxLength = 1;
			ESTADO_= "";
			COLESTADO_.AllowDBNull = false;
		var COLOBSERV_ = Columns.Add("OBSERV_",System.Type.GetType("System.String"));
			COLOBSERV_.Caption = "Observación";
			// 2147483647 is int.MaxValue, so OBSERV_ has no practical length limit, and SetTable
			// passes the same value to Left.
			COLOBSERV_.MaxLength = 2147483647;
			OBSERV_= "";
		var COLARCHIV_ = Columns.Add("ARCHIV_",System.Type.GetType("System.String"));
			COLARCHIV_.Caption = "Archivo";
			COLARCHIV_.MaxLength = 255;
			ARCHIV_= "";
		Columns.Add("USUCAR_",System.Type.GetType("System.Int16")).Caption  = "Cod Usuario";
		var COLFECCAR_ = Columns.Add("FECCAR_",System.Type.GetType("System.DateTime")); 
			COLFECCAR_.Caption = "Fecha de Carga";
			// FECCAR_ must hold a value, which SetTable always supplies because a DateTime cannot
			// be null. FECHA_ has no such rule but is written the same way.
			COLFECCAR_.AllowDBNull = false;

		DataColumn[] pk = { Columns["NUMERO_"] };
		PrimaryKey = pk;
		
		Columns["FAENA_"].ExtendedProperties.Add("REFERENCIA", "NUMERO_");
		// PROVEE_ is the only column here whose tag names a table, FAE_PROVEEDOR, under the key
		// TABLA. The other tags name the column NUMERO_.
		Columns["PROVEE_"].ExtendedProperties.Add("TABLA", "FAE_PROVEEDOR");
		Columns["USUCAR_"].ExtendedProperties.Add("SOLOREF", "NUMERO_");
		
	}
	public override void SetTable() {
		Rows.Clear();
		DataRow ro = NewRow();
		ro["NUMERO_"] = NUMERO_;
		ro["FAENA_"] = FAENA_;
		ro["PROVEE_"] = PROVEE_;
		ro["TIPFAC_"] = FuncionesComunes.Left(TIPFAC_,1);
		ro["NROFAC_"] = FuncionesComunes.Left(NROFAC_,20);
		ro["FECHA_"] = FECHA_;
		ro["IMPTOT_"] = IMPTOT_;
		ro["ESTADO_"] = FuncionesComunes.Left(ESTADO_,1);
		ro["OBSERV_"] = FuncionesComunes.Left(OBSERV_,2147483647);
		// ARCHIV_ is limited to 255 characters, matching the MaxLength set in Nueva.
		ro["ARCHIV_"] = FuncionesComunes.Left(ARCHIV_,255);
		ro["USUCAR_"] = USUCAR_;
		ro["FECCAR_"] = FECCAR_;
		Rows.Add(ro); 
	}
	public override void SetProperty(DataRow r) {
		try {
			// Null selects Rows[0]. An empty table, or a cell that fails conversion, throws inside
			// the try and the exception is discarded. The properties are then left updated only up
			// to the failing column.
			if (r == null) { r = Rows[0]; }
			NUMERO_ = FuncionesComunes.NNInt32(r["NUMERO_"]);
			FAENA_ = FuncionesComunes.NNInt32(r["FAENA_"]);
			PROVEE_ = FuncionesComunes.NNInt32(r["PROVEE_"]);
			TIPFAC_ = FuncionesComunes.NNString(r["TIPFAC_"]);
			NROFAC_ = FuncionesComunes.NNString(r["NROFAC_"]);
			FECHA_ = FuncionesComunes.NNDateTime(r["FECHA_"]);
			IMPTOT_ = FuncionesComunes.NNDecimal(r["IMPTOT_"]);
			ESTADO_ = FuncionesComunes.NNString(r["ESTADO_"]);
			OBSERV_ = FuncionesComunes.NNString(r["OBSERV_"]);
			ARCHIV_ = FuncionesComunes.NNString(r["ARCHIV_"]);
			USUCAR_ = FuncionesComunes.NNInt16(r["USUCAR_"]);
			FECCAR_ = FuncionesComunes.NNDateTime(r["FECCAR_"]);
		}
		catch (Exception) {
		}
	}
	#endregion Funciones
}
