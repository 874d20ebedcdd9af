/*
 * Holds one COMPROXTAL record, a code paired with a number and a letter. The properties are
 * mirrored by a single-row table keyed on COMPRO_ and TALONA_, and it follows the same SetTable,
 * SetProperty and Nueva pattern.
 */
using System;
using Comunes;
using System.Data;
namespace SylaVel
{
	public class COMPROXTAL : Tabla
	{
		#region Properties 
		public string COMPRO_{get;set;}
		public short TALONA_{get;set;}
		public string LETRA_{get;set;}
		#endregion
		public override void SetTable()
		{
			Rows.Clear();
			DataRow r = NewRow();

			r["COMPRO_"] = COMPRO_.Left(3);
			r["TALONA_"] = TALONA_;
			r["LETRA_"] = LETRA_.Left(1);
			Rows.Add(r);
		}
		public override void SetProperty(DataRow r)
		{
			try
			{
				if(r==null) r = Rows[0];
				COMPRO_ = r["COMPRO_"].NNString();
				TALONA_ = r["TALONA_"].NNInt16();
				LETRA_ = r["LETRA_"].NNString();
			}
			catch(Exception ){}
		}
		 
		#region New
		public COMPROXTAL(Entorno ENr):base(ENr){Nueva();}

		private void Nueva()
		{
			TableName = "COMPROXTAL";
			DataColumn C_COMPRO_ = Columns.Add("COMPRO_",Type.GetType(EN.XSSTRING)); 
			C_COMPRO_.Caption = "Código de Comprobante";
			C_COMPRO_.MaxLength = 3; COMPRO_ = string.Empty; C_COMPRO_.AllowDBNull = false;
			DataColumn C_TALONA_ = Columns.Add("TALONA_",Type.GetType(EN.XSINT32)); 
			C_TALONA_.Caption = "Número de Talonario";
			C_TALONA_.AllowDBNull = false;
			DataColumn C_LETRA_ = Columns.Add("LETRA_",Type.GetType(EN.XSSTRING)); 
			C_LETRA_.Caption = "Letras posibles de Comprobante";
			C_LETRA_.MaxLength = 1; LETRA_ = string.Empty; C_LETRA_.AllowDBNull = false;
			// The key spans two columns, so one COMPRO_ may appear with several TALONA_ values,
			// but each pair only once.
			DataColumn[] PrimaryKeyColumns = new DataColumn[2];
			PrimaryKeyColumns[0] = Columns["COMPRO_"]; 
			PrimaryKeyColumns[1] = Columns["TALONA_"]; 
			PrimaryKey = PrimaryKeyColumns; 
			// COMPRO_ is tagged under EN.TABREL with CODIGO_, and TALONA_ under EN.TABLECOLUMN
			// with NUMERO_; these tags are metadata and do not constrain stored values.
			Columns["COMPRO_"].ExtendedProperties.Add(EN.TABREL,"CODIGO_");
			Columns["TALONA_"].ExtendedProperties.Add(EN.TABLECOLUMN,"NUMERO_");
		}
		#endregion Nueva
	}
}
