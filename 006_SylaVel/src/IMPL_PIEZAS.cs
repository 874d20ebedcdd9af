/*
 * Maps a ten-field record keyed by IMPLEM_ and PIEZA_ between properties and a DataTable. Nueva is
 * called from the constructor and defines the columns, the non-null rules, the composite key and
 * an extended property on IMPLEM_. SetTable replaces the table's rows with one row built from the
 * properties. SetProperty fills the properties from a given row, or from the first row when given
 * null.
 */
using System;
using System.Data;
using Comunes;

public class IMPL_PIEZAS: SylaVel.Tabla
{
   public Int32 IMPLEM_ { get; set; }
   public String PIEZA_ { get; set; }
   public String ESTADO_ { get; set; }
   public String BASE_ { get; set; }
   /// <summary>
   /// LLEVA_ is a Boolean whose column is built from BoolType; if it is never set, its default of
   /// false is stored.
   /// </summary>
   public Boolean LLEVA_ { get; set; }
   public String ORIGEN_ { get; set; }
   public String PRUEBA_ { get; set; }
   public DateTime PRUEBAFEC_ { get; set; }
   public DateTime FECHA_ { get; set; }
   public Int16 USUARI_ { get; set; }
   /// <summary>
   /// The five strings pass through Left with limits 30, 12, 20, 10 and 10, the same widths as the
   /// MaxLength values in Nueva. A longer string reaching the row would make ADO.NET throw.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPL_PIEZAS.IMPLEM_] = IMPLEM_;
      r[d_IMPL_PIEZAS.PIEZA_] = FuncionesComunes.Left(PIEZA_, 30);
      r[d_IMPL_PIEZAS.ESTADO_] = FuncionesComunes.Left(ESTADO_, 12);
      r[d_IMPL_PIEZAS.BASE_] = FuncionesComunes.Left(BASE_, 20);
      r[d_IMPL_PIEZAS.LLEVA_] = LLEVA_;
      r[d_IMPL_PIEZAS.ORIGEN_] = FuncionesComunes.Left(ORIGEN_, 10);
      r[d_IMPL_PIEZAS.PRUEBA_] = FuncionesComunes.Left(PRUEBA_, 10);
      r[d_IMPL_PIEZAS.PRUEBAFEC_] = PRUEBAFEC_;
      r[d_IMPL_PIEZAS.FECHA_] = FECHA_;
      r[d_IMPL_PIEZAS.USUARI_] = USUARI_;
      Rows.Add(r);
   }
   /// <summary>
   /// A null r means the first row is read. Any exception is swallowed, including the one from an
   /// empty table, and properties set before the failing column stay updated.
   /// </summary>
   public override void SetProperty(DataRow r)
   {
      try
      {
         if (r == null)
         {
            r = Rows[0];
         }
         IMPLEM_ = r[d_IMPL_PIEZAS.IMPLEM_].NNInt32();
         PIEZA_ = r[d_IMPL_PIEZAS.PIEZA_].NNString();
         ESTADO_ = r[d_IMPL_PIEZAS.ESTADO_].NNString();
         BASE_ = r[d_IMPL_PIEZAS.BASE_].NNString();
         LLEVA_ = r[d_IMPL_PIEZAS.LLEVA_].NNBoolean();
         ORIGEN_ = r[d_IMPL_PIEZAS.ORIGEN_].NNString();
         PRUEBA_ = r[d_IMPL_PIEZAS.PRUEBA_].NNString();
         PRUEBAFEC_ = r[d_IMPL_PIEZAS.PRUEBAFEC_].NNDateTime();
         FECHA_ = r[d_IMPL_PIEZAS.FECHA_].NNDateTime();
         USUARI_ = r[d_IMPL_PIEZAS.USUARI_].NNInt16();
      }
      catch (Exception)
      {
      }
   }
   public IMPL_PIEZAS(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPL_PIEZAS.DataTableName;
      DataColumn c = Columns.Add(d_IMPL_PIEZAS.IMPLEM_, Type.GetType(d_IMPL_PIEZAS.NumeroType));
      c.Caption = d_IMPL_PIEZAS.CaptionIMPLEM_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PIEZAS.PIEZA_, Type.GetType(d_IMPL_PIEZAS.StringType));
      c.Caption = d_IMPL_PIEZAS.CaptionPIEZA_;
      // PIEZA_ is part of the primary key, so it is non-null and limited to 30 characters.
      // Starting it at "" avoids passing null to Left for this key column.
      c.MaxLength = 30;
      PIEZA_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PIEZAS.ESTADO_, Type.GetType(d_IMPL_PIEZAS.StringType));
      c.Caption = d_IMPL_PIEZAS.CaptionESTADO_;
      c.MaxLength = 12;
      ESTADO_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PIEZAS.BASE_, Type.GetType(d_IMPL_PIEZAS.StringType));
      c.Caption = d_IMPL_PIEZAS.CaptionBASE_;
      c.MaxLength = 20;
      BASE_ = "";
      c = Columns.Add(d_IMPL_PIEZAS.LLEVA_, Type.GetType(d_IMPL_PIEZAS.BoolType));
      c.Caption = d_IMPL_PIEZAS.CaptionLLEVA_;
      c = Columns.Add(d_IMPL_PIEZAS.ORIGEN_, Type.GetType(d_IMPL_PIEZAS.StringType));
      c.Caption = d_IMPL_PIEZAS.CaptionORIGEN_;
      c.MaxLength = 10;
      ORIGEN_ = "";
      c = Columns.Add(d_IMPL_PIEZAS.PRUEBA_, Type.GetType(d_IMPL_PIEZAS.StringType));
      c.Caption = d_IMPL_PIEZAS.CaptionPRUEBA_;
      c.MaxLength = 10;
      PRUEBA_ = "";
      c = Columns.Add(d_IMPL_PIEZAS.PRUEBAFEC_, Type.GetType(d_IMPL_PIEZAS.FechaType));
      c.Caption = d_IMPL_PIEZAS.CaptionPRUEBAFEC_;
      c = Columns.Add(d_IMPL_PIEZAS.FECHA_, Type.GetType(d_IMPL_PIEZAS.FechaType));
      c.Caption = d_IMPL_PIEZAS.CaptionFECHA_;
      // FECHA_ is non-nullable and PRUEBAFEC_ is not, yet SetTable writes both, so this class
      // never puts DBNull in either.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_PIEZAS.USUARI_, Type.GetType(d_IMPL_PIEZAS.ShortType));
      c.Caption = d_IMPL_PIEZAS.CaptionUSUARI_;
      // Uniqueness applies to the pair: piece "A" may appear under implementations 3 and 4, but
      // not twice under 3.
      DataColumn[] p = new DataColumn[] { Columns[d_IMPL_PIEZAS.IMPLEM_],
                                          Columns[d_IMPL_PIEZAS.PIEZA_]};
      PrimaryKey = p;
      // The Hashtable behind ExtendedProperties rejects a duplicate key, so this must run only
      // once per instance, as it does when called from the constructor.
      Columns[d_IMPL_PIEZAS.IMPLEM_].ExtendedProperties.Add(d_IMPL_PIEZAS.Relations, d_IMPL_PIEZAS.NUMERO_);
   }
}
