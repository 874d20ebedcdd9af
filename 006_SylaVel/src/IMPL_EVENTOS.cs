/*
 * Maps a six-field record between properties and a DataTable, in the same way as the other
 * SylaVel.Tabla classes. NUMERO_ is the primary key, and the IMPLEM_ column carries an extended
 * property whose value is the NUMERO_ constant. SetTable writes the properties as the table's
 * single row, and SetProperty reads a row back into them, or the first row when given null.
 */
using System;
using System.Data;
using Comunes;

public class IMPL_EVENTOS : SylaVel.Tabla
{
   public Int32 NUMERO_ { get; set; }
   public Int32 IMPLEM_ { get; set; }
   public DateTime FECHA_ { get; set; }
   public String TIPO_ { get; set; }
   public String DETALLE_ { get; set; }
   public Int16 USUARI_ { get; set; }
   /// <summary>
   /// Clears the table first, so it ends up holding only this row. TIPO_ and DETALLE_ pass through
   /// Left with 12 and 400, matching the MaxLength values set in Nueva.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPL_EVENTOS.NUMERO_] = NUMERO_;
      r[d_IMPL_EVENTOS.IMPLEM_] = IMPLEM_;
      r[d_IMPL_EVENTOS.FECHA_] = FECHA_;
      r[d_IMPL_EVENTOS.TIPO_] = FuncionesComunes.Left(TIPO_, 12);
      r[d_IMPL_EVENTOS.DETALLE_] = FuncionesComunes.Left(DETALLE_, 400);
      r[d_IMPL_EVENTOS.USUARI_] = USUARI_;
      Rows.Add(r);
   }
   public override void SetProperty(DataRow r)
   {
      try
      {
         // With no row given, the first row is read. On an empty table, Rows[0] throws, the catch
         // swallows the exception and every property keeps its old value.
         if (r == null)
         {
            r = Rows[0];
         }
         NUMERO_ = r[d_IMPL_EVENTOS.NUMERO_].NNInt32();
         IMPLEM_ = r[d_IMPL_EVENTOS.IMPLEM_].NNInt32();
         FECHA_ = r[d_IMPL_EVENTOS.FECHA_].NNDateTime();
         TIPO_ = r[d_IMPL_EVENTOS.TIPO_].NNString();
         DETALLE_ = r[d_IMPL_EVENTOS.DETALLE_].NNString();
         USUARI_ = r[d_IMPL_EVENTOS.USUARI_].NNInt16();
      }
      catch (Exception)
      {
      }
   }
   public IMPL_EVENTOS(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPL_EVENTOS.DataTableName;
      DataColumn c = Columns.Add(d_IMPL_EVENTOS.NUMERO_, Type.GetType(d_IMPL_EVENTOS.NumeroType));
      c.Caption = d_IMPL_EVENTOS.CaptionNUMERO_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_EVENTOS.IMPLEM_, Type.GetType(d_IMPL_EVENTOS.NumeroType));
      c.Caption = d_IMPL_EVENTOS.CaptionIMPLEM_;
      // NUMERO_, IMPLEM_, FECHA_ and TIPO_ are non-nullable; DETALLE_ and USUARI_ may hold DBNull
      // in loaded rows.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_EVENTOS.FECHA_, Type.GetType(d_IMPL_EVENTOS.FechaType));
      c.Caption = d_IMPL_EVENTOS.CaptionFECHA_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_EVENTOS.TIPO_, Type.GetType(d_IMPL_EVENTOS.StringType));
      c.Caption = d_IMPL_EVENTOS.CaptionTIPO_;
      c.MaxLength = 12;
      TIPO_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_EVENTOS.DETALLE_, Type.GetType(d_IMPL_EVENTOS.StringType));
      c.Caption = d_IMPL_EVENTOS.CaptionDETALLE_;
      c.MaxLength = 400;
      DETALLE_ = "";
      c = Columns.Add(d_IMPL_EVENTOS.USUARI_, Type.GetType(d_IMPL_EVENTOS.ShortType));
      c.Caption = d_IMPL_EVENTOS.CaptionUSUARI_;
      DataColumn[] p = new DataColumn[] { Columns[d_IMPL_EVENTOS.NUMERO_] };
      PrimaryKey = p;
      // The entry is keyed by the Relations constant, with the NUMERO_ constant as its value.
      // ExtendedProperties is a Hashtable, so repeating this Add on the same column would throw.
      // It runs once per instance because Nueva is only called from the constructor.
      Columns[d_IMPL_EVENTOS.IMPLEM_].ExtendedProperties.Add(d_IMPL_EVENTOS.Relations, d_IMPL_EVENTOS.NUMERO_);
   }
}
