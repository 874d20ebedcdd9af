/*
 * Holds one COMPROBANTES record in two forms: typed properties, and a one-row table whose columns
 * carry the same names and are keyed on CODIGO_. The constructor runs Nueva, which defines every
 * column with its caption, length limit and nullability, sets the key, and starts the string
 * properties as empty. SetTable clears the table and copies the properties into a fresh row, and
 * SetProperty copies a row back into the properties, using the first row when given null. Both
 * methods list the same columns, so a column added in Nueva needs a matching line in each.
 */
using System;
using Comunes;
using System.Data;
namespace SylaVel
{
	/// <summary>
	/// Each property mirrors the column of the same name created in Nueva; string properties start
	/// empty, while numeric and bool ones start at 0 and false.
	/// </summary>
	public class COMPROBANTES : Tabla
	{
		#region Properties 
		public string CODIGO_{get;set;}
		public string DESCRI_{get;set;}
		/// <summary>
		/// TIPO_ and the other short properties are written into columns created from EN.XSINT32
		/// and are read back through NNInt16.
		/// </summary>
		public short TIPO_{get;set;}
		public bool AFESAL_{get;set;}
		public string SIGNO_{get;set;}
		public bool AFESTK_{get;set;}
		public string SIGSTK_{get;set;}
		public string ETIQUE_{get;set;}
		public string TITULO_{get;set;}
		public string CAPTIO_{get;set;}
		public string LABEL_{get;set;}
		public short LIBIVA_{get;set;}
		public short DEDUCC_{get;set;}
		public short TIPCUE_{get;set;}
		public short DETALL_{get;set;}
		public short APLICA_{get;set;}
		public short FORPAG_{get;set;}
		public string COMPOR_{get;set;}
		public string OBSER1_{get;set;}
		public string OBSER2_{get;set;}
		public string OBSER3_{get;set;}
		public short PERCEP_{get;set;}
		public short RETENC_{get;set;}
		public short TIPNUM_{get;set;}
		public string LETRA_{get;set;}
		public string CONTRA_{get;set;}
		public string TABLA_{get;set;}
		public short ESTILO_{get;set;}
		public short CPRSTK_{get;set;}
		public string SIGCPR_{get;set;}
		public short PRESUP_{get;set;}
		public bool AFEREA_{get;set;}
		public string SIGREA_{get;set;}
		public bool DESCPR_{get;set;}
		#endregion
		/// <summary>
		/// Because Rows.Clear runs first, repeated calls never accumulate rows, and a later
		/// SetProperty(null) reads back exactly what was written here.
		/// </summary>
		public override void SetTable()
		{
			Rows.Clear();
			DataRow r = NewRow();

			// Each string goes through Left with the same length as its column's MaxLength in
			// Nueva (3 here, 40 for DESCRI_). A DataColumn rejects a string longer than its
			// MaxLength, so these numbers must change together.
			r["CODIGO_"] = CODIGO_.Left(3);
			r["DESCRI_"] = DESCRI_.Left(40);
			r["TIPO_"] = TIPO_;
			r["AFESAL_"] = AFESAL_;
			r["SIGNO_"] = SIGNO_.Left(1);
			r["AFESTK_"] = AFESTK_;
			r["SIGSTK_"] = SIGSTK_.Left(1);
			r["ETIQUE_"] = ETIQUE_.Left(3);
			r["TITULO_"] = TITULO_.Left(40);
			r["CAPTIO_"] = CAPTIO_.Left(40);
			r["LABEL_"] = LABEL_.Left(40);
			r["LIBIVA_"] = LIBIVA_;
			r["DEDUCC_"] = DEDUCC_;
			r["TIPCUE_"] = TIPCUE_;
			r["DETALL_"] = DETALL_;
			r["APLICA_"] = APLICA_;
			r["FORPAG_"] = FORPAG_;
			// COMPOR_ uses 1024 and the three OBSER columns use 10240, again matching the
			// MaxLength set in Nueva.
			r["COMPOR_"] = COMPOR_.Left(1024);
			r["OBSER1_"] = OBSER1_.Left(10240);
			r["OBSER2_"] = OBSER2_.Left(10240);
			r["OBSER3_"] = OBSER3_.Left(10240);
			r["PERCEP_"] = PERCEP_;
			r["RETENC_"] = RETENC_;
			r["TIPNUM_"] = TIPNUM_;
			r["LETRA_"] = LETRA_.Left(1);
			r["CONTRA_"] = CONTRA_.Left(3);
			r["TABLA_"] = TABLA_.Left(20);
			r["ESTILO_"] = ESTILO_;
			r["CPRSTK_"] = CPRSTK_;
			r["SIGCPR_"] = SIGCPR_.Left(1);
			r["PRESUP_"] = PRESUP_;
			r["AFEREA_"] = AFEREA_;
			r["SIGREA_"] = SIGREA_.Left(1);
			r["DESCPR_"] = DESCPR_;

			// Adding the finished row is the point where the table checks AllowDBNull and the
			// CODIGO_ key; since the rows were just cleared, a duplicate key cannot arise here.
			Rows.Add(r);
		}
		/// <summary>
		/// A row from elsewhere can be passed in as long as it has every column named below; a
		/// missing column throws inside the try.
		/// </summary>
		public override void SetProperty(DataRow r)
		{
			// Because the catch ignores failures, an exception part-way leaves the properties
			// before the failing line updated and the rest unchanged; a null row on an empty table
			// fails at Rows[0] before any assignment.
			try
			{
				if(r==null) r = Rows[0];
				CODIGO_ = r["CODIGO_"].NNString();
				DESCRI_ = r["DESCRI_"].NNString();
				TIPO_ = r["TIPO_"].NNInt16();
				AFESAL_ = r["AFESAL_"].NNBoolean();
				SIGNO_ = r["SIGNO_"].NNString();
				AFESTK_ = r["AFESTK_"].NNBoolean();
				SIGSTK_ = r["SIGSTK_"].NNString();
				ETIQUE_ = r["ETIQUE_"].NNString();
				TITULO_ = r["TITULO_"].NNString();
				CAPTIO_ = r["CAPTIO_"].NNString();
				LABEL_ = r["LABEL_"].NNString();
				LIBIVA_ = r["LIBIVA_"].NNInt16();
				DEDUCC_ = r["DEDUCC_"].NNInt16();
				TIPCUE_ = r["TIPCUE_"].NNInt16();
				DETALL_ = r["DETALL_"].NNInt16();
				APLICA_ = r["APLICA_"].NNInt16();
				FORPAG_ = r["FORPAG_"].NNInt16();
				COMPOR_ = r["COMPOR_"].NNString();
				OBSER1_ = r["OBSER1_"].NNString();
				OBSER2_ = r["OBSER2_"].NNString();
				OBSER3_ = r["OBSER3_"].NNString();
				PERCEP_ = r["PERCEP_"].NNInt16();
				RETENC_ = r["RETENC_"].NNInt16();
				TIPNUM_ = r["TIPNUM_"].NNInt16();
				LETRA_ = r["LETRA_"].NNString();
				CONTRA_ = r["CONTRA_"].NNString();
				TABLA_ = r["TABLA_"].NNString();
				ESTILO_ = r["ESTILO_"].NNInt16();
				CPRSTK_ = r["CPRSTK_"].NNInt16();
				SIGCPR_ = r["SIGCPR_"].NNString();
				PRESUP_ = r["PRESUP_"].NNInt16();
				AFEREA_ = r["AFEREA_"].NNBoolean();
				SIGREA_ = r["SIGREA_"].NNString();
				DESCPR_ = r["DESCPR_"].NNBoolean();
			}
			catch(Exception ){}
		}
		 
		#region New
		/// <summary>
		/// The base constructor receives the Entorno first, then Nueva builds the schema on this
		/// instance.
		/// </summary>
		public COMPROBANTES(Entorno ENr):base(ENr){Nueva();}

		/// <summary>
		/// Defines the schema in order: the table name, then one column per property with its
		/// caption, MaxLength for strings and AllowDBNull=false on required columns, and finally
		/// the key and the extended property.
		/// </summary>
		private void Nueva()
		{
			TableName = "COMPROBANTES";
			DataColumn C_CODIGO_ = Columns.Add("CODIGO_",Type.GetType(EN.XSSTRING)); 
			C_CODIGO_.Caption = "Código de Comprobante";
			// Setting CODIGO_ to empty here gives SetTable a non-null starting value; every string
			// property is initialised the same way next to its column.
			C_CODIGO_.MaxLength = 3; CODIGO_ = string.Empty; C_CODIGO_.AllowDBNull = false;
			DataColumn C_DESCRI_ = Columns.Add("DESCRI_",Type.GetType(EN.XSSTRING)); 
			C_DESCRI_.Caption = "Descripción de Comprobante";
			C_DESCRI_.MaxLength = 40; DESCRI_ = string.Empty; C_DESCRI_.AllowDBNull = false;
			DataColumn C_TIPO_ = Columns.Add("TIPO_",Type.GetType(EN.XSINT32)); 
			C_TIPO_.Caption = "Tipo de Comprobante";
			C_TIPO_.AllowDBNull = false;
			DataColumn C_AFESAL_ = Columns.Add("AFESAL_",Type.GetType(EN.XSBOOLEAN)); 
			C_AFESAL_.Caption = "Afecta al Saldo";
			C_AFESAL_.AllowDBNull = false;
			DataColumn C_SIGNO_ = Columns.Add("SIGNO_",Type.GetType(EN.XSSTRING)); 
			C_SIGNO_.Caption = "Signo de Afección";
			C_SIGNO_.MaxLength = 1; SIGNO_ = string.Empty; C_SIGNO_.AllowDBNull = false;
			DataColumn C_AFESTK_ = Columns.Add("AFESTK_",Type.GetType(EN.XSBOOLEAN)); 
			C_AFESTK_.Caption = "Afecta al Stock";
			C_AFESTK_.AllowDBNull = false;
			DataColumn C_SIGSTK_ = Columns.Add("SIGSTK_",Type.GetType(EN.XSSTRING)); 
			C_SIGSTK_.Caption = "Signo de Afección de Stock";
			C_SIGSTK_.MaxLength = 1; SIGSTK_ = string.Empty; C_SIGSTK_.AllowDBNull = false;
			// ETIQUE_, TITULO_, CAPTIO_ and LABEL_ leave AllowDBNull at its default of true, while
			// the numeric columns from LIBIVA_ to FORPAG_ are required.
			DataColumn C_ETIQUE_ = Columns.Add("ETIQUE_",Type.GetType(EN.XSSTRING)); 
			C_ETIQUE_.Caption = "Etiqueta Clientes";
			C_ETIQUE_.MaxLength = 3; ETIQUE_ = string.Empty; 
			DataColumn C_TITULO_ = Columns.Add("TITULO_",Type.GetType(EN.XSSTRING)); 
			C_TITULO_.Caption = "Titulo para Etiquetas";
			C_TITULO_.MaxLength = 40; TITULO_ = string.Empty; 
			DataColumn C_CAPTIO_ = Columns.Add("CAPTIO_",Type.GetType(EN.XSSTRING)); 
			C_CAPTIO_.Caption = "Captio para Etiquetas";
			C_CAPTIO_.MaxLength = 40; CAPTIO_ = string.Empty; 
			DataColumn C_LABEL_ = Columns.Add("LABEL_",Type.GetType(EN.XSSTRING)); 
			C_LABEL_.Caption = "Label name para Etiquetas";
			C_LABEL_.MaxLength = 40; LABEL_ = string.Empty; 
			DataColumn C_LIBIVA_ = Columns.Add("LIBIVA_",Type.GetType(EN.XSINT32)); 
			C_LIBIVA_.Caption = "Libro de IVA a Afectar";
			C_LIBIVA_.AllowDBNull = false;
			DataColumn C_DEDUCC_ = Columns.Add("DEDUCC_",Type.GetType(EN.XSINT32)); 
			C_DEDUCC_.Caption = "Tipo Deducción Comprobante Original";
			C_DEDUCC_.AllowDBNull = false;
			DataColumn C_TIPCUE_ = Columns.Add("TIPCUE_",Type.GetType(EN.XSINT32)); 
			C_TIPCUE_.Caption = "Tipo de Cuenta Corriente";
			C_TIPCUE_.AllowDBNull = false;
			DataColumn C_DETALL_ = Columns.Add("DETALL_",Type.GetType(EN.XSINT32)); 
			C_DETALL_.Caption = "Tipo de Detalle";
			C_DETALL_.AllowDBNull = false;
			DataColumn C_APLICA_ = Columns.Add("APLICA_",Type.GetType(EN.XSINT32)); 
			C_APLICA_.Caption = "Tipo de Aplicación";
			C_APLICA_.AllowDBNull = false;
			DataColumn C_FORPAG_ = Columns.Add("FORPAG_",Type.GetType(EN.XSINT32)); 
			C_FORPAG_.Caption = "Forma de Pago";
			C_FORPAG_.AllowDBNull = false;
			DataColumn C_COMPOR_ = Columns.Add("COMPOR_",Type.GetType(EN.XSSTRING)); 
			C_COMPOR_.Caption = "Obsolmedornes";
			C_COMPOR_.MaxLength = 1024; COMPOR_ = string.Empty; 
			DataColumn C_OBSER1_ = Columns.Add("OBSER1_",Type.GetType(EN.XSSTRING)); 
			C_OBSER1_.Caption = "Obsolmedornes 1";
			C_OBSER1_.MaxLength = 10240; OBSER1_ = string.Empty; 
			DataColumn C_OBSER2_ = Columns.Add("OBSER2_",Type.GetType(EN.XSSTRING)); 
			C_OBSER2_.Caption = "Obsolmedornes 2";
			C_OBSER2_.MaxLength = 10240; OBSER2_ = string.Empty; 
			DataColumn C_OBSER3_ = Columns.Add("OBSER3_",Type.GetType(EN.XSSTRING)); 
			C_OBSER3_.Caption = "Obsolmedornes 3";
			C_OBSER3_.MaxLength = 10240; OBSER3_ = string.Empty; 
			// PERCEP_, RETENC_, ESTILO_, CPRSTK_, PRESUP_, AFEREA_ and DESCPR_ keep the default
			// AllowDBNull, unlike TIPNUM_, which is required.
			DataColumn C_PERCEP_ = Columns.Add("PERCEP_",Type.GetType(EN.XSINT32)); 
			C_PERCEP_.Caption = "Percepción de IIBB";
			DataColumn C_RETENC_ = Columns.Add("RETENC_",Type.GetType(EN.XSINT32)); 
			C_RETENC_.Caption = "Retención de Ganancias";
			DataColumn C_TIPNUM_ = Columns.Add("TIPNUM_",Type.GetType(EN.XSINT32)); 
			C_TIPNUM_.Caption = "Tipo de Numeración";
			C_TIPNUM_.AllowDBNull = false;
			DataColumn C_LETRA_ = Columns.Add("LETRA_",Type.GetType(EN.XSSTRING)); 
			C_LETRA_.Caption = "Letras posibles de Comprobante";
			C_LETRA_.MaxLength = 1; LETRA_ = string.Empty; 
			DataColumn C_CONTRA_ = Columns.Add("CONTRA_",Type.GetType(EN.XSSTRING)); 
			C_CONTRA_.Caption = "Código Comprobante Contable para que genere el asiento";
			C_CONTRA_.MaxLength = 3; CONTRA_ = string.Empty; 
			DataColumn C_TABLA_ = Columns.Add("TABLA_",Type.GetType(EN.XSSTRING)); 
			C_TABLA_.Caption = "Tabla de numeración";
			C_TABLA_.MaxLength = 20; TABLA_ = string.Empty; 
			DataColumn C_ESTILO_ = Columns.Add("ESTILO_",Type.GetType(EN.XSINT32)); 
			C_ESTILO_.Caption = "Estilo en Grilla de Comprobantes";
			DataColumn C_CPRSTK_ = Columns.Add("CPRSTK_",Type.GetType(EN.XSINT32)); 
			C_CPRSTK_.Caption = "Compromete Stock";
			DataColumn C_SIGCPR_ = Columns.Add("SIGCPR_",Type.GetType(EN.XSSTRING)); 
			C_SIGCPR_.Caption = "Signo de int32ormación para informes de Compromete Stock";
			C_SIGCPR_.MaxLength = 1; SIGCPR_ = string.Empty; 
			DataColumn C_PRESUP_ = Columns.Add("PRESUP_",Type.GetType(EN.XSINT32)); 
			C_PRESUP_.Caption = "Presupuesto";
			DataColumn C_AFEREA_ = Columns.Add("AFEREA_",Type.GetType(EN.XSBOOLEAN)); 
			C_AFEREA_.Caption = "Afecta Caja Reales";
			DataColumn C_SIGREA_ = Columns.Add("SIGREA_",Type.GetType(EN.XSSTRING)); 
			C_SIGREA_.Caption = "Signo para Caja Reales";
			C_SIGREA_.MaxLength = 1; SIGREA_ = string.Empty; 
			DataColumn C_DESCPR_ = Columns.Add("DESCPR_",Type.GetType(EN.XSBOOLEAN)); 
			C_DESCPR_.Caption = "Descompromete Cta. Cte.";
			// CODIGO_ alone is the primary key, so two rows with the same code cannot coexist in
			// the table.
			DataColumn[] PrimaryKeyColumns = new DataColumn[1];
			PrimaryKeyColumns[0] = Columns["CODIGO_"]; 
			PrimaryKey = PrimaryKeyColumns; 
			// TIPO_ is tagged in ExtendedProperties under EN.KEYWIDTH with the value NUMERO_; this
			// tag is metadata only and does not change how the column stores values.
			Columns["TIPO_"].ExtendedProperties.Add(EN.KEYWIDTH,"NUMERO_");
		}
		#endregion
	}
}
