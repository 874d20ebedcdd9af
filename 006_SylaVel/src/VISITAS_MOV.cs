/*
 * Holds one row of the table named by d.VISITAS_MOV, made of an internal number, a visit, a date,
 * a time of day, a state, a TV zone, a user, a box number and a TV display flag. Nueva builds the
 * schema from the constructor. SetTable clears the table and writes the properties as a single
 * row, and SetProperty reads a row, or the first one, back into them.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VISITAS_MOV : Tabla
{
    public int NUMINT_ { get; set; }
    public int VISITA_ { get; set; }
    public DateTime FECHA_ { get; set; }
    public TimeSpan HORA_ { get; set; }
    public int ESTADO_ { get; set; }
    public int ZONATV_ { get; set; }
    public short USUARI_ { get; set; }
    public int NROBOX_ { get; set; }
    public Boolean SHOWTV_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMINT_] = NUMINT_;
        dr[d.VISITA_] = VISITA_;
        dr[d.FECHA_] = FECHA_;
        // No column here is a string, so no Left call is needed. HORA_ is a TimeSpan, stored in a
        // TimeSpan column.
        dr[d.HORA_] = HORA_;
        dr[d.ESTADO_] = ESTADO_;
        dr[d.ZONATV_] = ZONATV_;
        dr[d.USUARI_] = USUARI_;
        dr[d.NROBOX_] = NROBOX_;
        dr[d.SHOWTV_] = SHOWTV_;
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            // With r null and no rows, Rows[0] throws. The catch then leaves every property as it
            // was.
            if (r == null) { r = Rows[0]; }

            NUMINT_ = FuncionesComunes.NNInt32(r[d.NUMINT_]);
            VISITA_ = FuncionesComunes.NNInt32(r[d.VISITA_]);
            FECHA_ = FuncionesComunes.NNDateTime(r[d.FECHA_]);
            HORA_ = FuncionesComunes.NNTimeSpan(r[d.HORA_]);
            ESTADO_ = FuncionesComunes.NNInt32(r[d.ESTADO_]);
            ZONATV_ = FuncionesComunes.NNInt32(r[d.ZONATV_]);
            USUARI_ = FuncionesComunes.NNInt16(r[d.USUARI_]);
            NROBOX_ = FuncionesComunes.NNInt32(r[d.NROBOX_]);
            // A failure on any column stops the copy there, and the catch hides it.
            SHOWTV_ = FuncionesComunes.NNBoolean(r[d.SHOWTV_]);
        }
        catch (Exception) { }

    }

    public VISITAS_MOV(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        TableName = d.VISITAS_MOV;
        DataColumn c;

        c = Columns.Add(d.NUMINT_, Type.GetType(d.Int32));
        c.Caption = d.Interno;
        c.AllowDBNull = false;

        c = Columns.Add(d.VISITA_, Type.GetType(d.Int32));
        c.Caption = d.Visita_;

        c = Columns.Add(d.FECHA_, Type.GetType(d.DateTime_));
        c.Caption = d.Fecha;

        c = Columns.Add(d.HORA_, Type.GetType(d.TimeSpan));
        c.Caption = d.Hora;

        c = Columns.Add(d.ESTADO_, Type.GetType(d.Int32));
        c.Caption = d.Estado;

        c = Columns.Add(d.ZONATV_, Type.GetType(d.Int32));
        c.Caption = d.Zona_TV;

        // USUARI_ is an Int16 column and does not allow DBNull. SetTable always fills it from the
        // short property, so it is 0 when unset.
        c = Columns.Add(d.USUARI_, Type.GetType(d.Int16));
        c.Caption = d.Usuario;
        c.AllowDBNull = false;

        c = Columns.Add(d.NROBOX_, Type.GetType(d.Int32));
        c.Caption = d.Nro__Box;

        c = Columns.Add(d.SHOWTV_, Type.GetType(d.Boolean));
        c.Caption = d.Showtv;

        PrimaryKey = new DataColumn[] { Columns[d.NUMINT_] };
        // Four columns get metadata. ESTADO_ and ZONATV_ get key d.MAESTRO, USUARI_ gets d.LIGAR,
        // and VISITA_ gets d.FORANEA pointing at d.NUMINT_. Each key can be added only once per
        // column.
        Columns[d.ESTADO_].ExtendedProperties.Add(d.MAESTRO, d.NUMERO_);
        Columns[d.USUARI_].ExtendedProperties.Add(d.LIGAR,d.NUMERO_);
        Columns[d.VISITA_].ExtendedProperties.Add(d.FORANEA,d.NUMINT_);
        Columns[d.ZONATV_].ExtendedProperties.Add(d.MAESTRO,d.NUMERO_);
    }
}
