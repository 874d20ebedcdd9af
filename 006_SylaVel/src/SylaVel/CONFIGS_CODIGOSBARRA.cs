/*
 * Holds one CONFIGS_CODIGOSBARRA record as properties mirrored by a single-row table keyed on
 * NUMERO_; per the captions, the fields give positions and lengths for a code and a weight. Nueva
 * builds the columns, all required except ESPACK_, and empties the two string properties. SetTable
 * clears the table and writes one row from the properties, and SetProperty copies a row, or the
 * first row when given null, back into them.
 */
using System;
using Comunes;
using System.Data;
namespace SylaVel
{
	public class CONFIGS_CODIGOSBARRA : Tabla
	{
		#region Properties 
		public int NUMERO_{get;set;}
		public string NOMBRE_{get;set;}
		public string DESCRI_{get;set;}
		public int LARTOT_{get;set;}
		public short PESABLE_{get;set;}
		public short REPITE_{get;set;}
		public int UBICOD_{get;set;}
		public int LARCOD_{get;set;}
		public int UBIPES_{get;set;}
		public int LARPES_{get;set;}
		public int EMPCON_{get;set;}
		public int DECIMALS_{get;set;}
		public short EMPRESA_{get;set;}
		public short ESPACK_{get;set;}
		#endregion

		/// <summary>
		/// Only NOMBRE_ (20) and DESCRI_ (100) pass through Left, matching their MaxLength; the
		/// numeric fields are copied as they are.
		/// </summary>
		public override void SetTable()
		{
            Rows.Clear();
            DataRow r = NewRow();

            r["NUMERO_"] = NUMERO_;
            r["NOMBRE_"] = NOMBRE_.Left(20);
            r["DESCRI_"] = DESCRI_.Left(100);
            r["LARTOT_"] = LARTOT_;
            // PESABLE_, per its caption, takes 0 for no and 1 for yes; the value is stored here
            // without any check.
            r["PESABLE_"] = PESABLE_;
            r["REPITE_"] = REPITE_;
            r["UBICOD_"] = UBICOD_;
            r["LARCOD_"] = LARCOD_;
            r["UBIPES_"] = UBIPES_;
            r["LARPES_"] = LARPES_;
            r["EMPCON_"] = EMPCON_;
            r["DECIMALS_"] = DECIMALS_;
            r["EMPRESA_"] = EMPRESA_;
            r["ESPACK_"] = ESPACK_;

            Rows.Add(r);
        }
        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null row means Rows[0]; if the table is empty, the resulting exception is
                // swallowed by the catch and no property changes.
                if (r == null) r = Rows[0];
                NUMERO_ = r["NUMERO_"].NNInt32();
                NOMBRE_ = r["NOMBRE_"].NNString();
                DESCRI_ = r["DESCRI_"].NNString();
                LARTOT_ = r["LARTOT_"].NNInt32();
                PESABLE_ = r["PESABLE_"].NNInt16();
                REPITE_ = r["REPITE_"].NNInt16();
                UBICOD_ = r["UBICOD_"].NNInt32();
                LARCOD_ = r["LARCOD_"].NNInt32();
                UBIPES_ = r["UBIPES_"].NNInt32();
                LARPES_ = r["LARPES_"].NNInt32();
                EMPCON_ = r["EMPCON_"].NNInt32();
                DECIMALS_ = r["DECIMALS_"].NNInt32();
                EMPRESA_ = r["EMPRESA_"].NNInt16();
                ESPACK_ = r["ESPACK_"].NNInt16();
            }
			catch(Exception ){}
		}

        #region New
        /// <summary>
        /// The base constructor receives the Entorno before Nueva builds the columns.
        /// </summary>
        public CONFIGS_CODIGOSBARRA(Entorno ENr):base(ENr){Nueva();}

		private void Nueva()
		{
			TableName = "CONFIGS_CODIGOSBARRA";
			// NUMERO_ and the other int properties sit in columns created from EN.XSINT64 and are
			// read back with NNInt32.
			DataColumn C_NUMERO_ = Columns.Add("NUMERO_",Type.GetType(EN.XSINT64)); 
			C_NUMERO_.Caption = "Número";
			C_NUMERO_.AllowDBNull = false;
			DataColumn C_NOMBRE_ = Columns.Add("NOMBRE_",Type.GetType(EN.XSSTRING)); 
			C_NOMBRE_.Caption = "Nombre";
			C_NOMBRE_.MaxLength = 20; NOMBRE_ = string.Empty; C_NOMBRE_.AllowDBNull = false;
			DataColumn C_DESCRI_ = Columns.Add("DESCRI_",Type.GetType(EN.XSSTRING)); 
			C_DESCRI_.Caption = "Descripción";
			C_DESCRI_.MaxLength = 100; DESCRI_ = string.Empty; C_DESCRI_.AllowDBNull = false;
			DataColumn C_LARTOT_ = Columns.Add("LARTOT_",Type.GetType(EN.XSINT64)); 
			C_LARTOT_.Caption = "Largo Total";
			C_LARTOT_.AllowDBNull = false;
			// PESABLE_, REPITE_, EMPRESA_ and ESPACK_ are short properties in EN.XSINT32 columns
			// and are read back with NNInt16.
			DataColumn C_PESABLE_ = Columns.Add("PESABLE_",Type.GetType(EN.XSINT32)); 
			C_PESABLE_.Caption = "Pesable 0=No 1=Si 2=Capicua(No implementado)";
			C_PESABLE_.AllowDBNull = false;
			DataColumn C_REPITE_ = Columns.Add("REPITE_",Type.GetType(EN.XSINT32)); 
			C_REPITE_.Caption = "Repite Tipo de Producto";
			C_REPITE_.AllowDBNull = false;
			DataColumn C_UBICOD_ = Columns.Add("UBICOD_",Type.GetType(EN.XSINT64)); 
			C_UBICOD_.Caption = "Ubicación del Código";
			C_UBICOD_.AllowDBNull = false;
			DataColumn C_LARCOD_ = Columns.Add("LARCOD_",Type.GetType(EN.XSINT64)); 
			C_LARCOD_.Caption = "Largo del Código";
			C_LARCOD_.AllowDBNull = false;
			DataColumn C_UBIPES_ = Columns.Add("UBIPES_",Type.GetType(EN.XSINT64)); 
			C_UBIPES_.Caption = "Ubicación del Peso";
			C_UBIPES_.AllowDBNull = false;
			DataColumn C_LARPES_ = Columns.Add("LARPES_",Type.GetType(EN.XSINT64)); 
			C_LARPES_.Caption = "Largo del Peso";
			C_LARPES_.AllowDBNull = false;
			DataColumn C_EMPCON_ = Columns.Add("EMPCON_",Type.GetType(EN.XSINT64)); 
			C_EMPCON_.Caption = "Empezar a Contar desde el 1 o desde el 0 el código";
			C_EMPCON_.AllowDBNull = false;
			DataColumn C_DECIMALS_ = Columns.Add("DECIMALS_",Type.GetType(EN.XSINT64)); 
			C_DECIMALS_.Caption = "Cantidad de decimales del Peso";
			C_DECIMALS_.AllowDBNull = false;
			DataColumn C_EMPRESA_ = Columns.Add("EMPRESA_",Type.GetType(EN.XSINT32)); 
			C_EMPRESA_.Caption = "Empresa asociado";
			C_EMPRESA_.AllowDBNull = false;
			// ESPACK_ is the one column left nullable.
			DataColumn C_ESPACK_ = Columns.Add("ESPACK_",Type.GetType(EN.XSINT32)); 
			C_ESPACK_.Caption = "Puede Apibar destino";
			DataColumn[] PrimaryKeyColumns = new DataColumn[1];
			PrimaryKeyColumns[0] = Columns["NUMERO_"]; 
			PrimaryKey = PrimaryKeyColumns; 
			// EMPRESA_ is tagged under EN.TABLECOLUMN with NUMERO_, as metadata only.
			Columns["EMPRESA_"].ExtendedProperties.Add(EN.TABLECOLUMN,"NUMERO_");
		}
		#endregion
	}
}
