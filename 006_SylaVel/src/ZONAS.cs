/*
 * Holds one row of the table named by d.ZONAS: a short number and a name of up to 40 characters.
 * SetTable clears the table and writes the two properties as one row. SetProperty reads a row, or
 * the first one, back into them and swallows any exception.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class ZONAS : Tabla
{
    public short NUMERO_ { get; set; }
    public string NOMBRE_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMERO_] = NUMERO_;
        // The 40 must match NOMBRE_'s MaxLength in Nueva, or DataTable rejects the value.
        dr[d.NOMBRE_] = FuncionesComunes.Left(NOMBRE_, 40);
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null) { r = Rows[0]; }

            NUMERO_ = FuncionesComunes.NNInt16(r[d.NUMERO_]);
            NOMBRE_ = FuncionesComunes.NNString(r[d.NOMBRE_]);
        }
        catch (Exception) { }
    }

    public ZONAS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        TableName = d.ZONAS;
        DataColumn c;

        c = Columns.Add(d.NUMERO_, Type.GetType(d.Int16));
        c.Caption = d.Numero;
        c.AllowDBNull = false;

        c = Columns.Add(d.NOMBRE_, Type.GetType(d.String));
        c.Caption = d.Nombre;
        c.MaxLength = 40;
        NOMBRE_ = d.vacio;
        c.AllowDBNull = false;

        // NUMERO_ is the key, so each zone number appears only once.
        PrimaryKey = new DataColumn[] { Columns[d.NUMERO_] };
    }
}
