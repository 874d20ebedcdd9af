/*
 * Maps a nine-field record keyed by IMPLEM_ and PREGUNTA_ between properties and a DataTable. The
 * constructor builds the schema through Nueva. SetTable replaces the rows with one row built from
 * the properties, and SetProperty loads the properties from a row, or from the first row when
 * given null. IMPLEM_ carries an extended property whose value is the NUMERO_ constant.
 */
using System;
using System.Data;
using Comunes;

public class IMPL_RESPUESTAS: SylaVel.Tabla
{
   public Int32 IMPLEM_ { get; set; }
   public String PREGUNTA_ { get; set; }
   public String RESPUESTA_ { get; set; }
   public String ORIGEN_ { get; set; }
   public Boolean CONFIRMADA_ { get; set; }
   public DateTime FECHA_ { get; set; }
   public Int16 USUARI_ { get; set; }
   public String APLICADA_ { get; set; }
   public DateTime APLICFEC_ { get; set; }
   /// <summary>
   /// Each of the four strings is passed to Left with its column width: PREGUNTA_ 40, RESPUESTA_
   /// 2000, ORIGEN_ 10 and APLICADA_ 20. Any width change in Nueva must be mirrored here.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPL_RESPUESTAS.IMPLEM_] = IMPLEM_;
      r[d_IMPL_RESPUESTAS.PREGUNTA_] = FuncionesComunes.Left(PREGUNTA_, 40);
      r[d_IMPL_RESPUESTAS.RESPUESTA_] = FuncionesComunes.Left(RESPUESTA_, 2000);
      r[d_IMPL_RESPUESTAS.ORIGEN_] = FuncionesComunes.Left(ORIGEN_, 10);
      // CONFIRMADA_ and APLICFEC_ are written with their current values even when these are false
      // or DateTime.MinValue, since nothing here writes DBNull.
      r[d_IMPL_RESPUESTAS.CONFIRMADA_] = CONFIRMADA_;
      r[d_IMPL_RESPUESTAS.FECHA_] = FECHA_;
      r[d_IMPL_RESPUESTAS.USUARI_] = USUARI_;
      r[d_IMPL_RESPUESTAS.APLICADA_] = FuncionesComunes.Left(APLICADA_, 20);
      r[d_IMPL_RESPUESTAS.APLICFEC_] = APLICFEC_;
      Rows.Add(r);
   }
   public override void SetProperty(DataRow r)
   {
      try
      {
         // Falls back to the first row. When the table is empty, Rows[0] throws and the empty
         // catch leaves every property unchanged.
         if (r == null)
         {
            r = Rows[0];
         }
         IMPLEM_ = r[d_IMPL_RESPUESTAS.IMPLEM_].NNInt32();
         PREGUNTA_ = r[d_IMPL_RESPUESTAS.PREGUNTA_].NNString();
         RESPUESTA_ = r[d_IMPL_RESPUESTAS.RESPUESTA_].NNString();
         ORIGEN_ = r[d_IMPL_RESPUESTAS.ORIGEN_].NNString();
         CONFIRMADA_ = r[d_IMPL_RESPUESTAS.CONFIRMADA_].NNBoolean();
         FECHA_ = r[d_IMPL_RESPUESTAS.FECHA_].NNDateTime();
         USUARI_ = r[d_IMPL_RESPUESTAS.USUARI_].NNInt16();
         APLICADA_ = r[d_IMPL_RESPUESTAS.APLICADA_].NNString();
         APLICFEC_ = r[d_IMPL_RESPUESTAS.APLICFEC_].NNDateTime();
      }
      catch (Exception)
      {
      }
   }
   public IMPL_RESPUESTAS(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPL_RESPUESTAS.DataTableName;
      DataColumn c = Columns.Add(d_IMPL_RESPUESTAS.IMPLEM_, Type.GetType(d_IMPL_RESPUESTAS.NumeroType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionIMPLEM_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_RESPUESTAS.PREGUNTA_, Type.GetType(d_IMPL_RESPUESTAS.StringType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionPREGUNTA_;
      c.MaxLength = 40;
      PREGUNTA_ = "";
      // PREGUNTA_ is non-nullable and part of the key, so an implementation can hold only one
      // answer per question text: a second (5, "X") is refused.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_RESPUESTAS.RESPUESTA_, Type.GetType(d_IMPL_RESPUESTAS.StringType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionRESPUESTA_;
      c.MaxLength = 2000;
      RESPUESTA_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_RESPUESTAS.ORIGEN_, Type.GetType(d_IMPL_RESPUESTAS.StringType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionORIGEN_;
      c.MaxLength = 10;
      ORIGEN_ = "";
      // RESPUESTA_ and ORIGEN_ are also non-nullable, which their "" starting values suit.
      // APLICADA_ and APLICFEC_ accept DBNull in loaded rows.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_RESPUESTAS.CONFIRMADA_, Type.GetType(d_IMPL_RESPUESTAS.BoolType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionCONFIRMADA_;
      c = Columns.Add(d_IMPL_RESPUESTAS.FECHA_, Type.GetType(d_IMPL_RESPUESTAS.FechaType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionFECHA_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_RESPUESTAS.USUARI_, Type.GetType(d_IMPL_RESPUESTAS.ShortType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionUSUARI_;
      c = Columns.Add(d_IMPL_RESPUESTAS.APLICADA_, Type.GetType(d_IMPL_RESPUESTAS.StringType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionAPLICADA_;
      c.MaxLength = 20;
      APLICADA_ = "";
      c = Columns.Add(d_IMPL_RESPUESTAS.APLICFEC_, Type.GetType(d_IMPL_RESPUESTAS.FechaType));
      c.Caption = d_IMPL_RESPUESTAS.CaptionAPLICFEC_;
      // Declaring the pair as PrimaryKey makes the DataTable enforce uniqueness of the
      // combination, not of each column on its own.
      DataColumn[] p = new DataColumn[] { Columns[d_IMPL_RESPUESTAS.IMPLEM_],
                                          Columns[d_IMPL_RESPUESTAS.PREGUNTA_]};
      PrimaryKey = p;
      // Runs once, from the constructor path; a second Add with the same key on this column would
      // throw.
      Columns[d_IMPL_RESPUESTAS.IMPLEM_].ExtendedProperties.Add(d_IMPL_RESPUESTAS.Relations, d_IMPL_RESPUESTAS.NUMERO_);
   }
}
