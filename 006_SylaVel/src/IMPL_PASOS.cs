/*
 * Maps a five-field record between properties and a DataTable, following the same SetTable and
 * SetProperty pattern. The record is keyed by the pair IMPLEM_ and PASO_, and IMPLEM_ is tagged
 * with an extended property whose value is the NUMERO_ constant.
 */
using System;
using System.Data;
using Comunes;

public class IMPL_PASOS : SylaVel.Tabla
{
   public Int32 IMPLEM_ { get; set; }
   public Int16 PASO_ { get; set; }
   public String ESTADO_ { get; set; }
   public DateTime DESDE_ { get; set; }
   public DateTime HASTA_ { get; set; }
   /// <summary>
   /// ESTADO_ is the only string here and passes through Left with 10, matching its MaxLength.
   /// DESDE_ and HASTA_ are written even when never set, as DateTime.MinValue.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPL_PASOS.IMPLEM_] = IMPLEM_;
      r[d_IMPL_PASOS.PASO_] = PASO_;
      r[d_IMPL_PASOS.ESTADO_] = FuncionesComunes.Left(ESTADO_, 10);
      r[d_IMPL_PASOS.DESDE_] = DESDE_;
      r[d_IMPL_PASOS.HASTA_] = HASTA_;
      Rows.Add(r);
   }
   public override void SetProperty(DataRow r)
   {
      try
      {
         if (r == null)
         {
            // On an empty table this throws, the catch below hides it, and all properties stay as
            // they were.
            r = Rows[0];
         }
         IMPLEM_ = r[d_IMPL_PASOS.IMPLEM_].NNInt32();
         PASO_ = r[d_IMPL_PASOS.PASO_].NNInt16();
         ESTADO_ = r[d_IMPL_PASOS.ESTADO_].NNString();
         DESDE_ = r[d_IMPL_PASOS.DESDE_].NNDateTime();
         HASTA_ = r[d_IMPL_PASOS.HASTA_].NNDateTime();
      }
      catch (Exception)
      {
      }
   }
   public IMPL_PASOS(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPL_PASOS.DataTableName;
      DataColumn c = Columns.Add(d_IMPL_PASOS.IMPLEM_, Type.GetType(d_IMPL_PASOS.NumeroType));
      c.Caption = d_IMPL_PASOS.CaptionIMPLEM_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PASOS.PASO_, Type.GetType(d_IMPL_PASOS.ShortType));
      c.Caption = d_IMPL_PASOS.CaptionPASO_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PASOS.ESTADO_, Type.GetType(d_IMPL_PASOS.StringType));
      c.Caption = d_IMPL_PASOS.CaptionESTADO_;
      c.MaxLength = 10;
      ESTADO_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PASOS.DESDE_, Type.GetType(d_IMPL_PASOS.FechaType));
      c.Caption = d_IMPL_PASOS.CaptionDESDE_;
      c = Columns.Add(d_IMPL_PASOS.HASTA_, Type.GetType(d_IMPL_PASOS.FechaType));
      c.Caption = d_IMPL_PASOS.CaptionHASTA_;
      // The key is composite: rows (7, 1) and (7, 2) can coexist, while a second (7, 1) is
      // rejected. Both key columns are also non-nullable.
      DataColumn[] p = new DataColumn[] { Columns[d_IMPL_PASOS.IMPLEM_],
                                          Columns[d_IMPL_PASOS.PASO_] };
      PrimaryKey = p;
      Columns[d_IMPL_PASOS.IMPLEM_].ExtendedProperties.Add(d_IMPL_PASOS.Relations, d_IMPL_PASOS.NUMERO_);
   }
}
