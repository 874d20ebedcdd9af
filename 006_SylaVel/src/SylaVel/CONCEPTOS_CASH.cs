/*
 * Holds one CONCEPTOS_CASH record as properties mirrored by a single-row table. SetTable writes
 * the properties into a fresh row, SetProperty reads a row back (the first one when given null),
 * and Nueva defines the columns with NUMINT_ as the key.
 */
using System;
using Comunes;
using System.Data;
namespace SylaVel
{
	public class CONCEPTOS_CASH : Tabla
	{
		#region Properties 
		public string CODIGO_{get;set;}
		public string DESCRI_{get;set;}
		public short TIPO_{get;set;}
		public short GRUPO_{get;set;}
		public DateTime FECHA_{get;set;}
		public string FORMUL_{get;set;}
		public int NUMINT_{get;set;}
		#endregion
		public override void SetTable()
		{
			Rows.Clear();
			DataRow r = NewRow();

			r["CODIGO_"] = CODIGO_.Left(10);
			r["DESCRI_"] = DESCRI_.Left(40);
			r["TIPO_"] = TIPO_;
			r["GRUPO_"] = GRUPO_;
			// FECHA_ is not initialised in Nueva, so unless a caller sets it, it is written as
			// default(DateTime).
			r["FECHA_"] = FECHA_;
			r["FORMUL_"] = FORMUL_.Left(200);
			r["NUMINT_"] = NUMINT_;
			Rows.Add(r);
		}
		public override void SetProperty(DataRow r)
		{
			try
			{
				// With a null argument this reads Rows[0]; on an empty table that throws, and the
				// catch leaves every property unchanged.
				if(r==null) r = Rows[0];
				CODIGO_ = r["CODIGO_"].NNString();
				DESCRI_ = r["DESCRI_"].NNString();
				TIPO_ = r["TIPO_"].NNInt16();
				GRUPO_ = r["GRUPO_"].NNInt16();
				FECHA_ = r["FECHA_"].NNDateTime();
				FORMUL_ = r["FORMUL_"].NNString();
				NUMINT_ = r["NUMINT_"].NNInt32();
			}
			catch(Exception ){}
		}
		 
		#region New
		public CONCEPTOS_CASH(Entorno ENr):base(ENr){Nueva();}

		private void Nueva()
		{
			TableName = "CONCEPTOS_CASH";
			DataColumn C_CODIGO_ = Columns.Add("CODIGO_",Type.GetType(EN.XSSTRING)); 
			C_CODIGO_.Caption = "Código de Concepto de Cash";
			C_CODIGO_.MaxLength = 10; CODIGO_ = string.Empty; C_CODIGO_.AllowDBNull = false;
			DataColumn C_DESCRI_ = Columns.Add("DESCRI_",Type.GetType(EN.XSSTRING)); 
			C_DESCRI_.Caption = "Descripción";
			C_DESCRI_.MaxLength = 40; DESCRI_ = string.Empty; 
			DataColumn C_TIPO_ = Columns.Add("TIPO_",Type.GetType(EN.XSINT32)); 
			C_TIPO_.Caption = "Tipo";
			C_TIPO_.AllowDBNull = false;
			DataColumn C_GRUPO_ = Columns.Add("GRUPO_",Type.GetType(EN.XSINT32)); 
			C_GRUPO_.Caption = "Grupo";
			C_GRUPO_.AllowDBNull = false;
			DataColumn C_FECHA_ = Columns.Add("FECHA_",Type.GetType(EN.XSDATETIME)); 
			C_FECHA_.Caption = "Fecha";
			DataColumn C_FORMUL_ = Columns.Add("FORMUL_",Type.GetType(EN.XSSTRING)); 
			C_FORMUL_.Caption = "Fórmula";
			C_FORMUL_.MaxLength = 200; FORMUL_ = string.Empty; 
			DataColumn C_NUMINT_ = Columns.Add("NUMINT_",Type.GetType(EN.XSINT64)); 
			C_NUMINT_.Caption = "Número Interno Fijo";
			C_NUMINT_.AllowDBNull = false;
			// The key is NUMINT_, not CODIGO_, so two records may share a code as long as their
			// NUMINT_ values differ.
			DataColumn[] PrimaryKeyColumns = new DataColumn[1];
			PrimaryKeyColumns[0] = Columns["NUMINT_"]; 
			PrimaryKey = PrimaryKeyColumns; 
			// Three columns carry extended-property tags: CODIGO_ under EN.KEYWIDTH, GRUPO_ under
			// EN.TABLECOLUMN and TIPO_ under EN.COMBO, each with the column name shown as its
			// value.
			Columns["CODIGO_"].ExtendedProperties.Add(EN.KEYWIDTH,"CODIGO_");
			Columns["GRUPO_"].ExtendedProperties.Add(EN.TABLECOLUMN,"NUMERO_");
			Columns["TIPO_"].ExtendedProperties.Add(EN.COMBO,"NUMERO_");
		}
		#endregion Nueva
	}
}
