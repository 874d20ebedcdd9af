/*
 * Holds one record as typed properties and mirrors it in a one-row DataTable whose schema is built
 * at construction. The constructor runs Nueva, which names the table, declares sixteen typed
 * columns with captions, length limits and non-null rules, makes NUMERO_ the primary key and tags
 * six columns with relation entries. SetTable copies the properties into the table as its only
 * row, and SetProperty copies a row back into the properties. Both index rows by the column names
 * Nueva declared.
 */
using System;
using System.Data;
using Comunes;

public class CRM_RELACIONES : SylaVel.Tabla
{
    public int NUMERO_ { get; set; }
    public string TITULO_ { get; set; }
    public int TIPORELACION_ { get; set; }
    public string DESCRIPCION_ { get; set; }
    public int ESTADO_ { get; set; }
    public int CUENTA_ { get; set; }
    public int MOTIVO_ { get; set; }
    public short PRIORIDAD_ { get; set; }
    public int AGENTE_ { get; set; }
    public string CANAL_ { get; set; }
    public string ORIGEN_ { get; set; }
    public Decimal IMPORTE_ { get; set; }
    public int CLICANUNCIO_ { get; set; }
    public string CONTACTORED_ { get; set; }
    /// <summary>
    /// A DateTime property that is never assigned stays at DateTime.MinValue, and SetTable writes
    /// that value into the row rather than a null.
    /// </summary>
    public DateTime METALEAD_ { get; set; }
    public DateTime METACOMPRA_ { get; set; }
    public override void SetTable()
    {
        // Clearing first leaves the table with exactly one row after a successful call. That row
        // cannot collide with an earlier one on NUMERO_, and SetProperty(null) later reads it
        // back.
        Rows.Clear();
        var f = NewRow();
        f[Textos.NUMERO_()] = NUMERO_;
        // The 250 passed to Left matches the MaxLength that Nueva gives this column. A string
        // longer than a column's MaxLength makes the row assignment throw, so each pair of limits
        // must change together, as must 1024, 20, 120 and 80 below.
        f[Textos.TITULO_()] = FuncionesComunes.Left(TITULO_, 250);
        f[Textos.TIPORELACION_()] = TIPORELACION_;
        f[Textos.DESCRIPCION_()] = FuncionesComunes.Left(DESCRIPCION_, 1024);
        f[Textos.ESTADO_()] = ESTADO_;
        f[Textos.CUENTA_()] = CUENTA_;
        f[Textos.MOTIVO_()] = MOTIVO_;
        f[Textos.PRIORIDAD_()] = PRIORIDAD_;
        f[Textos.AGENTE_()] = AGENTE_;
        f[Textos.CANAL_()] = FuncionesComunes.Left(CANAL_, 20);
        f[Textos.ORIGEN_()] = FuncionesComunes.Left(ORIGEN_, 120);
        f[Textos.IMPORTE_()] = IMPORTE_;
        f[Textos.CLICANUNCIO_()] = CLICANUNCIO_;
        f[Textos.CONTACTORED_()] = FuncionesComunes.Left(CONTACTORED_, 80);
        f[Textos.METALEAD_()] = METALEAD_;
        f[Textos.METACOMPRA_()] = METACOMPRA_;
        Rows.Add(f);
    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            // A null row means the table's own first row, normally the one SetTable added. On an
            // empty table Rows[0] throws, and the catch ends the call with every property
            // unchanged.
            if (r == null) r = Rows[0];
            // Fields are copied in column order. If any read throws, for example because the row
            // lacks a column, the exception is discarded: properties assigned before that point
            // keep their new values and the rest keep their old ones.
            NUMERO_ = FuncionesComunes.NNInt32(r[Textos.NUMERO_()]);
            TITULO_ = FuncionesComunes.NNString(r[Textos.TITULO_()]);
            TIPORELACION_ = FuncionesComunes.NNInt32(r[Textos.TIPORELACION_()]);
            DESCRIPCION_ = FuncionesComunes.NNString(r[Textos.DESCRIPCION_()]);
            ESTADO_ = FuncionesComunes.NNInt32(r[Textos.ESTADO_()]);
            CUENTA_ = FuncionesComunes.NNInt32(r[Textos.CUENTA_()]);
            MOTIVO_ = FuncionesComunes.NNInt32(r[Textos.MOTIVO_()]);
            PRIORIDAD_ = FuncionesComunes.NNInt16(r[Textos.PRIORIDAD_()]);
            AGENTE_ = FuncionesComunes.NNInt32(r[Textos.AGENTE_()]);
            CANAL_ = FuncionesComunes.NNString(r[Textos.CANAL_()]);
            ORIGEN_ = FuncionesComunes.NNString(r[Textos.ORIGEN_()]);
            IMPORTE_ = FuncionesComunes.NNDecimal(r[Textos.IMPORTE_()]);
            CLICANUNCIO_ = FuncionesComunes.NNInt32(r[Textos.CLICANUNCIO_()]);
            CONTACTORED_ = FuncionesComunes.NNString(r[Textos.CONTACTORED_()]);
            METALEAD_ = FuncionesComunes.NNDateTime(r[Textos.METALEAD_()]);
            METACOMPRA_ = FuncionesComunes.NNDateTime(r[Textos.METACOMPRA_()]);
        }
        catch (Exception) { }
    }
    public CRM_RELACIONES(SylaVel.Entorno ENr) : base(ENr)
    {
        // Nueva has to run before SetTable or SetProperty can work, because both look up columns
        // by the names it adds.
        Nueva();
    }
    void Nueva()
    {
        // INICIALIZAR TABLA ADAPTADOR
        TableName = Textos.TABLA_CRM_RELACIONES();
        // DECLARAR COLUMNAS
        DataColumn c0 = Columns.Add(Textos.NUMERO_(), Type.GetType(Textos.TIPO_INT()));
        c0.Caption = Textos.NUMERO_CAPTION();
        // Every int column except CLICANUNCIO_ is non-null. SetTable always writes an int, 0 when
        // never set, so only rows filled some other way can break these rules.
        c0.AllowDBNull = false;
        DataColumn c2 = Columns.Add(Textos.TITULO_(), Type.GetType(Textos.TIPO_STRING()));
        c2.Caption = Textos.TITULO_CAPTION();
        c2.MaxLength = 250;
        // Seeding the string properties from Textos.VACIO() here means a fresh object hands that
        // value to SetTable for each of them.
        TITULO_ = Textos.VACIO();
        c2.AllowDBNull = false;
        DataColumn c4 = Columns.Add(Textos.TIPORELACION_(), Type.GetType(Textos.TIPO_INT()));
        c4.Caption = Textos.TIPORELACION_CAPTION();
        c4.AllowDBNull = false;
        DataColumn c7 = Columns.Add(Textos.DESCRIPCION_(), Type.GetType(Textos.TIPO_STRING()));
        c7.Caption = Textos.DESCRIPCION_CAPTION();
        c7.MaxLength = 1024;
        DESCRIPCION_ = Textos.VACIO();
        DataColumn c10 = Columns.Add(Textos.ESTADO_(), Type.GetType(Textos.TIPO_INT()));
        c10.Caption = Textos.ESTADO_CAPTION();
        c10.AllowDBNull = false;
        DataColumn c11 = Columns.Add(Textos.CUENTA_(), Type.GetType(Textos.TIPO_INT()));
        c11.Caption = Textos.CUENTA_CAPTION();
        c11.AllowDBNull = false;
        DataColumn c14 = Columns.Add(Textos.MOTIVO_(), Type.GetType(Textos.TIPO_INT()));
        c14.Caption = Textos.MOTIVO_CAPTION();
        c14.AllowDBNull = false;
        DataColumn c15 = Columns.Add(Textos.PRIORIDAD_(), Type.GetType(Textos.TIPO_SHORT()));
        c15.Caption = Textos.PRIORIDAD_CAPTION();
        DataColumn c16 = Columns.Add(Textos.AGENTE_(), Type.GetType(Textos.TIPO_INT()));
        c16.Caption = Textos.AGENTE_CAPTION();
        c16.AllowDBNull = false;
        DataColumn c19 = Columns.Add(Textos.CANAL_(), Type.GetType(Textos.TIPO_STRING()));
        c19.Caption = Textos.CANAL_CAPTION();
        c19.MaxLength = 20;
        CANAL_ = Textos.VACIO();
        DataColumn c22 = Columns.Add(Textos.ORIGEN_(), Type.GetType(Textos.TIPO_STRING()));
        c22.Caption = Textos.ORIGEN_CAPTION();
        c22.MaxLength = 120;
        ORIGEN_ = Textos.VACIO();
        DataColumn c25 = Columns.Add(Textos.IMPORTE_(), Type.GetType(Textos.TIPO_DECIMAL()));
        c25.Caption = Textos.IMPORTE_CAPTION();
        DataColumn c27 = Columns.Add(Textos.CLICANUNCIO_(), Type.GetType(Textos.TIPO_INT()));
        c27.Caption = Textos.CLICANUNCIO_CAPTION();
        DataColumn c30 = Columns.Add(Textos.CONTACTORED_(), Type.GetType(Textos.TIPO_STRING()));
        c30.Caption = Textos.CONTACTORED_CAPTION();
        c30.MaxLength = 80;
        CONTACTORED_ = Textos.VACIO();
        DataColumn c33 = Columns.Add(Textos.METALEAD_(), Type.GetType(Textos.TIPO_DATETIME()));
        c33.Caption = Textos.METALEAD_CAPTION();
        DataColumn c35 = Columns.Add(Textos.METACOMPRA_(), Type.GetType(Textos.TIPO_DATETIME()));
        c35.Caption = Textos.METACOMPRA_CAPTION();
        // Making NUMERO_ the PrimaryKey also forces the column to be unique and non-null in the
        // DataTable.
        this.PrimaryKey = new DataColumn[1] { Columns[Textos.NUMERO_()] };
        // Each entry stores, under a relation key from Textos, the name of the column on the
        // related side. DataTable does not act on ExtendedProperties, and its Add throws if the
        // same key is added twice to one column.
        Columns[Textos.AGENTE_()].ExtendedProperties.Add(Textos.REL_AGENTE(), Textos.NUMERO_());
        Columns[Textos.CLICANUNCIO_()].ExtendedProperties.Add(Textos.REL_CLICANUNCIO(), Textos.NUMERO_());
        Columns[Textos.CUENTA_()].ExtendedProperties.Add(Textos.REL_CUENTA(), Textos.CUENTA_CLAVE());
        Columns[Textos.ESTADO_()].ExtendedProperties.Add(Textos.REL_ESTADO(), Textos.NUMERO_());
        Columns[Textos.MOTIVO_()].ExtendedProperties.Add(Textos.REL_MOTIVO(), Textos.NUMERO_());
        Columns[Textos.TIPORELACION_()].ExtendedProperties.Add(Textos.REL_TIPORELACION(), Textos.NUMERO_());
    }
}
