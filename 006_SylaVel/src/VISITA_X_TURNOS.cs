/*
 * Holds one row of the table named by d.VISITA_X_TURNOS, which pairs a visit number with a turn
 * number. SetTable replaces the table's contents with that pair as one row, and SetProperty reads
 * a row, or the first one when given null, back into the two properties.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VISITA_X_TURNOS : Tabla
{
    public int VISITA_ { get; set; }
    public int TURNO_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.VISITA_] = VISITA_;
        dr[d.TURNO_] = TURNO_;
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null) { r = Rows[0]; }

            VISITA_ = FuncionesComunes.NNInt32(r[d.VISITA_]);
            TURNO_ = FuncionesComunes.NNInt32(r[d.TURNO_]);
        }
        catch (Exception) { }

    }

    public VISITA_X_TURNOS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        TableName = d.VISITA_X_TURNOS;
        DataColumn c;

        c = Columns.Add(d.VISITA_, Type.GetType(d.Int32));
        c.Caption = d.Visita_;
        c.AllowDBNull = false;

        c = Columns.Add(d.TURNO_, Type.GetType(d.Int32));
        c.Caption = d.Turno;
        c.AllowDBNull = false;

        // The key is the pair, so one visit can link to many turns, but each pair appears only
        // once. An example is (5, 1) and (5, 2).
        PrimaryKey = new DataColumn[] { Columns[d.VISITA_], Columns[d.TURNO_] };
        // Stores metadata on VISITA_ under key d.FORANEA with the value d.NUMINT_.
        Columns[d.VISITA_].ExtendedProperties.Add(d.FORANEA, d.NUMINT_);
    }
}
