/*
 * Maps a nine-field record keyed by NUMERO_ between properties and a DataTable, with the schema
 * built by Nueva from the constructor. SetTable clears the table and adds one row from the
 * properties, passing strings through Left with the same widths as the columns' MaxLength.
 * SetProperty reads a row back into the properties, or the first row when given null. Unlike the
 * tables keyed by IMPLEM_, no column here receives an extended property.
 */
using System;
using System.Data;
using Comunes;

public class IMPORTACIONES: SylaVel.Tabla
{
   public Int32 NUMERO_ { get; set; }
   public String NOMBRE_ { get; set; }
   public String DESCRI_ { get; set; }
   /// <summary>
   /// SISTEMA_ is Int16 to match its ShortType column.
   /// </summary>
   public Int16 SISTEMA_ { get; set; }
   public Int32 TIPREP_ { get; set; }
   public DateTime ULTIMP_ { get; set; }
   /// <summary>
   /// SQLFIN_ has the widest column, 10240 characters, and the same number is its Left limit in
   /// SetTable.
   /// </summary>
   public String SQLFIN_ { get; set; }
   public String SEPARA_ { get; set; }
   public Int32 TIPVAR_ { get; set; }
   /// <summary>
   /// Values are written as the properties hold them, so ULTIMP_ is stored as DateTime.MinValue if
   /// it is never set. After this call the table holds only the row built here.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPORTAC_IMPORTACIONES.NUMERO_] = NUMERO_;
      r[d_IMPORTAC_IMPORTACIONES.NOMBRE_] = FuncionesComunes.Left(NOMBRE_, 50);
      r[d_IMPORTAC_IMPORTACIONES.DESCRI_] = FuncionesComunes.Left(DESCRI_, 250);
      r[d_IMPORTAC_IMPORTACIONES.SISTEMA_] = SISTEMA_;
      r[d_IMPORTAC_IMPORTACIONES.TIPREP_] = TIPREP_;
      r[d_IMPORTAC_IMPORTACIONES.ULTIMP_] = ULTIMP_;
      r[d_IMPORTAC_IMPORTACIONES.SQLFIN_] = FuncionesComunes.Left(SQLFIN_,10240);
      r[d_IMPORTAC_IMPORTACIONES.SEPARA_] = FuncionesComunes.Left(SEPARA_, 100);
      r[d_IMPORTAC_IMPORTACIONES.TIPVAR_] = TIPVAR_;
      Rows.Add(r);
   }
   /// <summary>
   /// Given null, reads the first row. An empty table or a failing conversion is swallowed, and the
   /// properties from the failing column onward keep their previous values.
   /// </summary>
   public override void SetProperty(DataRow r)
   {
      try
      {
         if (r == null)
         {
            r = Rows[0];
         }
         NUMERO_ = r[d_IMPORTAC_IMPORTACIONES.NUMERO_].NNInt32();
         NOMBRE_ = r[d_IMPORTAC_IMPORTACIONES.NOMBRE_].NNString();
         DESCRI_ = r[d_IMPORTAC_IMPORTACIONES.DESCRI_].NNString();
         SISTEMA_ = r[d_IMPORTAC_IMPORTACIONES.SISTEMA_].NNInt16();
         TIPREP_ = r[d_IMPORTAC_IMPORTACIONES.TIPREP_].NNInt32();
         ULTIMP_ = r[d_IMPORTAC_IMPORTACIONES.ULTIMP_].NNDateTime();
         SQLFIN_ = r[d_IMPORTAC_IMPORTACIONES.SQLFIN_].NNString();
         SEPARA_ = r[d_IMPORTAC_IMPORTACIONES.SEPARA_].NNString();
         TIPVAR_ = r[d_IMPORTAC_IMPORTACIONES.TIPVAR_].NNInt32();
      }
      catch (Exception)
      {
      }
   }
   public IMPORTACIONES(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPORTAC_IMPORTACIONES.DataTableName;
      DataColumn c = Columns.Add(d_IMPORTAC_IMPORTACIONES.NUMERO_, Type.GetType(d_IMPORTAC_IMPORTACIONES.NumeroType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionNUMERO_;
      // Only NUMERO_, NOMBRE_ and DESCRI_ forbid DBNull; the other six columns accept it in loaded
      // rows.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.NOMBRE_, Type.GetType(d_IMPORTAC_IMPORTACIONES.StringType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionNOMBRE_;
      c.MaxLength = 50;
      NOMBRE_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.DESCRI_, Type.GetType(d_IMPORTAC_IMPORTACIONES.StringType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionDESCRI_;
      c.MaxLength = 250;
      DESCRI_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.SISTEMA_, Type.GetType(d_IMPORTAC_IMPORTACIONES.ShortType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionSISTEMA_;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.TIPREP_, Type.GetType(d_IMPORTAC_IMPORTACIONES.NumeroType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionTIPREP_;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.ULTIMP_, Type.GetType(d_IMPORTAC_IMPORTACIONES.FechaType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionULTIMP_;
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.SQLFIN_, Type.GetType(d_IMPORTAC_IMPORTACIONES.StringType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionSQLFIN_;
      c.MaxLength = 10240;
      // Because string properties start at "", a fresh object hands Left empty strings rather than
      // null when SetTable runs.
      SQLFIN_ = "";
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.SEPARA_, Type.GetType(d_IMPORTAC_IMPORTACIONES.StringType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionSEPARA_;
      c.MaxLength = 100;
      SEPARA_ = "";
      c = Columns.Add(d_IMPORTAC_IMPORTACIONES.TIPVAR_, Type.GetType(d_IMPORTAC_IMPORTACIONES.NumeroType));
      c.Caption = d_IMPORTAC_IMPORTACIONES.CaptionTIPVAR_;
      // Making NUMERO_ the single-column key also makes it unique, so two rows numbered 12 cannot
      // coexist in the table.
      DataColumn[] p = new DataColumn[] { Columns[d_IMPORTAC_IMPORTACIONES.NUMERO_] };
      PrimaryKey = p;
   }
}
