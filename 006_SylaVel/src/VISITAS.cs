/*
 * Holds one row of the table named by d.VISITAS: an internal number, a reason number and a code of
 * up to 10 characters. SetTable clears the table and writes the properties as one row. SetProperty
 * copies a row, or the first row when given null, back into them and swallows any exception.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VISITAS : Tabla
{
    public int NUMINT_ { get; set; }
    public int MOTIVO_ { get; set; }
    public string CODIGO_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMINT_] = NUMINT_;
        dr[d.MOTIVO_] = MOTIVO_;
        // The 10 must match CODIGO_'s MaxLength in Nueva, because DataTable rejects longer
        // strings.
        dr[d.CODIGO_] = FuncionesComunes.Left(CODIGO_, 10);
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null) { r = Rows[0]; }

            NUMINT_ = FuncionesComunes.NNInt32(r[d.NUMINT_]);
            MOTIVO_ = FuncionesComunes.NNInt32(r[d.MOTIVO_]);
            CODIGO_ = FuncionesComunes.NNString(r[d.CODIGO_]);
        }
        catch (Exception) { }

    }

    public VISITAS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        TableName = d.VISITAS;
        DataColumn c;

        c = Columns.Add(d.NUMINT_, Type.GetType(d.Int32));
        c.Caption = d.Interno;
        c.AllowDBNull = false;

        c = Columns.Add(d.MOTIVO_, Type.GetType(d.Int32));
        c.Caption = d.Motivo_de_visita;

        c = Columns.Add(d.CODIGO_, Type.GetType(d.String));
        c.Caption = d.Codigo_de_visita;
        c.MaxLength = 10;
        this.CODIGO_ = d.vacio;

        // NUMINT_ alone is the key, so each internal number appears once.
        PrimaryKey = new DataColumn[] { Columns[d.NUMINT_] };
        // Stores metadata on MOTIVO_ under key d.MAESTRO with the value d.NUMERO_.
        Columns[d.MOTIVO_].ExtendedProperties.Add(d.MAESTRO, d.NUMERO_);
    }
}
