/*
 * Holds one row of the table named by d.VERSIONES_ARC: a version number, an order, a name, a type
 * and binary content. Nueva builds the schema. SetTable writes the properties into a single row
 * after clearing the table, and SetProperty reads a given row, or the first one, back into them
 * while swallowing any exception.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VERSIONES_ARC : Tabla
{
    public int NUMVER_ { get; set; }
    public short ORDEN_ { get; set; }
    public string NOMBRE_ { get; set; }
    public string TIPO_ { get; set; }
    public byte[] DATA_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMVER_] = this.NUMVER_;
        dr[d.ORDEN_] = this.ORDEN_;
        // The numbers 250 and 20 match the MaxLength of NOMBRE_ and TIPO_ in Nueva and must stay
        // equal to them. DATA_ has no cap.
        dr[d.NOMBRE_] = FuncionesComunes.Left(this.NOMBRE_, 250);
        dr[d.TIPO_] = FuncionesComunes.Left(this.TIPO_, 20);
        dr[d.DATA_] = this.DATA_;
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            // With no rows, Rows[0] throws and the catch leaves every property unchanged.
            if (r == null) { r = Rows[0]; }

            this.NUMVER_ = FuncionesComunes.NNInt32(r[d.NUMVER_]);
            this.ORDEN_ = FuncionesComunes.NNInt16(r[d.ORDEN_]);
            this.NOMBRE_ = FuncionesComunes.NNString(r[d.NOMBRE_]);
            this.TIPO_ = FuncionesComunes.NNString(r[d.TIPO_]);
            this.DATA_ = FuncionesComunes.NNByte(r[d.DATA_]);
        }
        catch (Exception) { }

    }

    public VERSIONES_ARC(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        TableName = d.VERSIONES_ARC;
        DataColumn c;

        c = Columns.Add(d.NUMVER_, Type.GetType(d.Int32));
        c.Caption = d.Numero_Version;
        c.AllowDBNull = false;

        c = Columns.Add(d.ORDEN_, Type.GetType(d.Int16));
        c.Caption = d.Orden;
        c.AllowDBNull = false;

        c = Columns.Add(d.NOMBRE_, Type.GetType(d.String));
        c.Caption = d.Nombre;
        c.MaxLength = 250;
        NOMBRE_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.TIPO_, Type.GetType(d.String));
        c.Caption = d.Tipo_Movimiento;
        c.MaxLength = 20;
        this.TIPO_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.DATA_, Type.GetType(d.ByteArray));
        c.Caption = d.Contenido;
        c.AllowDBNull = false;

        // The key is the pair NUMVER_ and ORDEN_. One version number can therefore hold several
        // rows told apart by ORDEN_, such as (7, 1) and (7, 2).
        PrimaryKey = new DataColumn[] { Columns[d.NUMVER_], Columns[d.ORDEN_] };
        // Tags NUMVER_ with metadata under key d.MAESTRO whose value is the column name d.NUMERO_.
        Columns[d.NUMVER_].ExtendedProperties.Add(d.MAESTRO, d.NUMERO_);
    }
}
