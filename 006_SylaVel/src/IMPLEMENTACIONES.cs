/*
 * Maps one eighteen-field record between typed properties and a single-table DataTable derived
 * from SylaVel.Tabla. The constructor calls Nueva, which names the table and adds one typed,
 * captioned column per property. Nueva also marks some columns non-nullable, sets NUMERO_ as the
 * primary key and starts each string property at "". SetTable then replaces the table's rows with
 * one row built from the properties. SetProperty copies a row back into the properties, or the
 * first row when given null. Column widths appear twice, as MaxLength in Nueva and as the Left
 * limit in SetTable, and must be kept equal.
 */
using System;
using System.Data;
using Comunes;

public class IMPLEMENTACIONES: SylaVel.Tabla
{
   /// <summary>
   /// NUMERO_ is the table's only primary-key column; if it is never set, SetTable writes its Int32
   /// default of 0.
   /// </summary>
   public Int32 NUMERO_ { get; set; }
   public String NOMBRE_ { get; set; }
   public Int32 CUENTA_ { get; set; }
   public String CONTACTO_ { get; set; }
   public String ESTADO_ { get; set; }
   public String ORIGEN_ { get; set; }
   public String PLANTILLA_ { get; set; }
   public String SUBPLANTILLA_ { get; set; }
   public String MOTOR_ { get; set; }
   public String ALIAS_ { get; set; }
   /// <summary>
   /// IMPLEMENTADOR_ and USUARI_ are Int16 because Nueva creates their columns from ShortType.
   /// </summary>
   public Int16 IMPLEMENTADOR_ { get; set; }
   public Int32 TICKET_ { get; set; }
   public Int32 TIPOPLAN_ { get; set; }
   /// <summary>
   /// FECALTA_ backs a non-nullable column, so if it is never assigned, the language default
   /// DateTime.MinValue is what gets written.
   /// </summary>
   public DateTime FECALTA_ { get; set; }
   public DateTime FECSALIDA_ { get; set; }
   public String PEDIDO_ { get; set; }
   public Int16 USUARI_ { get; set; }
   public String CUIT_ { get; set; }
   /// <summary>
   /// Rows.Clear comes first, so after this call the table holds exactly one row, built from the
   /// current properties, and any rows loaded before are discarded.
   /// </summary>
   public override void SetTable()
   {
      Rows.Clear();
      DataRow r = NewRow();
      r[d_IMPL_IMPLEMENTACIONES.NUMERO_] = NUMERO_;
      // Each string goes through FuncionesComunes.Left with the same number as its column's
      // MaxLength, 80 here. ADO.NET throws ArgumentException when a string longer than MaxLength
      // is stored, so changing a width means changing it in both places.
      r[d_IMPL_IMPLEMENTACIONES.NOMBRE_] = FuncionesComunes.Left(NOMBRE_, 80);
      r[d_IMPL_IMPLEMENTACIONES.CUENTA_] = CUENTA_;
      r[d_IMPL_IMPLEMENTACIONES.CONTACTO_] = FuncionesComunes.Left(CONTACTO_, 120);
      r[d_IMPL_IMPLEMENTACIONES.ESTADO_] = FuncionesComunes.Left(ESTADO_, 10);
      r[d_IMPL_IMPLEMENTACIONES.ORIGEN_] = FuncionesComunes.Left(ORIGEN_, 10);
      r[d_IMPL_IMPLEMENTACIONES.PLANTILLA_] = FuncionesComunes.Left(PLANTILLA_, 40);
      r[d_IMPL_IMPLEMENTACIONES.SUBPLANTILLA_] = FuncionesComunes.Left(SUBPLANTILLA_, 40);
      r[d_IMPL_IMPLEMENTACIONES.MOTOR_] = FuncionesComunes.Left(MOTOR_, 10);
      r[d_IMPL_IMPLEMENTACIONES.ALIAS_] = FuncionesComunes.Left(ALIAS_, 20);
      r[d_IMPL_IMPLEMENTACIONES.IMPLEMENTADOR_] = IMPLEMENTADOR_;
      r[d_IMPL_IMPLEMENTACIONES.TICKET_] = TICKET_;
      r[d_IMPL_IMPLEMENTACIONES.TIPOPLAN_] = TIPOPLAN_;
      r[d_IMPL_IMPLEMENTACIONES.FECALTA_] = FECALTA_;
      r[d_IMPL_IMPLEMENTACIONES.FECSALIDA_] = FECSALIDA_;
      r[d_IMPL_IMPLEMENTACIONES.PEDIDO_] = FuncionesComunes.Left(PEDIDO_, 1000);
      r[d_IMPL_IMPLEMENTACIONES.USUARI_] = USUARI_;
      r[d_IMPL_IMPLEMENTACIONES.CUIT_] = FuncionesComunes.Left(CUIT_, 13);
      // Rows.Add enforces the primary key and the non-null rules. Because the table was just
      // cleared, the key cannot collide with another row.
      Rows.Add(r);
   }
   /// <summary>
   /// Copies column values into properties through the NN conversion helpers. When r is null, the
   /// first row of this table is used, such as the one SetTable built or one loaded into the table.
   /// </summary>
   public override void SetProperty(DataRow r)
   {
      // Any exception is swallowed, including Rows[0] failing on an empty table. Properties
      // assigned before the failing column keep their new values, the rest keep their old ones,
      // and the caller gets no signal.
      try
      {
         if (r == null)
         {
            r = Rows[0];
         }
         NUMERO_ = r[d_IMPL_IMPLEMENTACIONES.NUMERO_].NNInt32();
         NOMBRE_ = r[d_IMPL_IMPLEMENTACIONES.NOMBRE_].NNString();
         CUENTA_ = r[d_IMPL_IMPLEMENTACIONES.CUENTA_].NNInt32();
         CONTACTO_ = r[d_IMPL_IMPLEMENTACIONES.CONTACTO_].NNString();
         ESTADO_ = r[d_IMPL_IMPLEMENTACIONES.ESTADO_].NNString();
         ORIGEN_ = r[d_IMPL_IMPLEMENTACIONES.ORIGEN_].NNString();
         PLANTILLA_ = r[d_IMPL_IMPLEMENTACIONES.PLANTILLA_].NNString();
         SUBPLANTILLA_ = r[d_IMPL_IMPLEMENTACIONES.SUBPLANTILLA_].NNString();
         MOTOR_ = r[d_IMPL_IMPLEMENTACIONES.MOTOR_].NNString();
         ALIAS_ = r[d_IMPL_IMPLEMENTACIONES.ALIAS_].NNString();
         IMPLEMENTADOR_ = r[d_IMPL_IMPLEMENTACIONES.IMPLEMENTADOR_].NNInt16();
         TICKET_ = r[d_IMPL_IMPLEMENTACIONES.TICKET_].NNInt32();
         TIPOPLAN_ = r[d_IMPL_IMPLEMENTACIONES.TIPOPLAN_].NNInt32();
         FECALTA_ = r[d_IMPL_IMPLEMENTACIONES.FECALTA_].NNDateTime();
         FECSALIDA_ = r[d_IMPL_IMPLEMENTACIONES.FECSALIDA_].NNDateTime();
         PEDIDO_ = r[d_IMPL_IMPLEMENTACIONES.PEDIDO_].NNString();
         USUARI_ = r[d_IMPL_IMPLEMENTACIONES.USUARI_].NNInt16();
         CUIT_ = r[d_IMPL_IMPLEMENTACIONES.CUIT_].NNString();
      }
      catch (Exception)
      {
      }
   }
   /// <summary>
   /// The schema is built once per instance here, because Nueva is only called from this
   /// constructor.
   /// </summary>
   public IMPLEMENTACIONES(SylaVel.Entorno ENr) : base(ENr)
   {
      Nueva();
   }
   private void Nueva()
   {
      TableName = d_IMPL_IMPLEMENTACIONES.DataTableName;
      // Type.GetType turns the type-name constants into column types. The order of these Add calls
      // sets the order of the DataTable's columns.
      DataColumn c = Columns.Add(d_IMPL_IMPLEMENTACIONES.NUMERO_, Type.GetType(d_IMPL_IMPLEMENTACIONES.NumeroType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionNUMERO_;
      // This table's non-nullable columns are NUMERO_, NOMBRE_, ESTADO_, ORIGEN_ and FECALTA_; the
      // other columns accept DBNull.
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.NOMBRE_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionNOMBRE_;
      c.MaxLength = 80;
      // Starting string properties at "" means that SetTable on a fresh object passes "" rather
      // than null to Left, including for columns such as NOMBRE_ that forbid null.
      NOMBRE_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.CUENTA_, Type.GetType(d_IMPL_IMPLEMENTACIONES.NumeroType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionCUENTA_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.CONTACTO_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionCONTACTO_;
      c.MaxLength = 120;
      CONTACTO_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.ESTADO_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionESTADO_;
      c.MaxLength = 10;
      ESTADO_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.ORIGEN_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionORIGEN_;
      c.MaxLength = 10;
      ORIGEN_ = "";
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.PLANTILLA_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionPLANTILLA_;
      c.MaxLength = 40;
      PLANTILLA_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.SUBPLANTILLA_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionSUBPLANTILLA_;
      c.MaxLength = 40;
      SUBPLANTILLA_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.MOTOR_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionMOTOR_;
      c.MaxLength = 10;
      MOTOR_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.ALIAS_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionALIAS_;
      c.MaxLength = 20;
      ALIAS_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.IMPLEMENTADOR_, Type.GetType(d_IMPL_IMPLEMENTACIONES.ShortType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionIMPLEMENTADOR_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.TICKET_, Type.GetType(d_IMPL_IMPLEMENTACIONES.NumeroType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionTICKET_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.TIPOPLAN_, Type.GetType(d_IMPL_IMPLEMENTACIONES.NumeroType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionTIPOPLAN_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.FECALTA_, Type.GetType(d_IMPL_IMPLEMENTACIONES.FechaType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionFECALTA_;
      c.AllowDBNull = false;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.FECSALIDA_, Type.GetType(d_IMPL_IMPLEMENTACIONES.FechaType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionFECSALIDA_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.PEDIDO_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionPEDIDO_;
      c.MaxLength = 1000;
      PEDIDO_ = "";
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.USUARI_, Type.GetType(d_IMPL_IMPLEMENTACIONES.ShortType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CaptionUSUARI_;
      c = Columns.Add(d_IMPL_IMPLEMENTACIONES.CUIT_, Type.GetType(d_IMPL_IMPLEMENTACIONES.StringType));
      c.Caption = d_IMPL_IMPLEMENTACIONES.CUIT_;
      c.MaxLength = 13;
      CUIT_ = "";
      // Setting PrimaryKey also makes NUMERO_ unique, so a table holding several loaded rows
      // rejects a second row with the same number.
      DataColumn[] p = new DataColumn[] { Columns[d_IMPL_IMPLEMENTACIONES.NUMERO_] };
      PrimaryKey = p;
   }
}
