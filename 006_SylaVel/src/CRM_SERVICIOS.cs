/*
 * Stores a numbered, named record with a short flag, moving it between properties and a one-row
 * DataTable. Nueva builds the schema with NUMERO_ as the key, SetTable writes the properties as
 * the single row, and SetProperty reads a row back, ignoring any exception.
 */
using System;
using System.Data;
using Comunes;

public class CRM_SERVICIOS : SylaVel.Tabla
{
    public int NUMERO_ { get; set; }
    public string NOMBRE_ { get; set; }
    public short PARADO_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        var f = NewRow();
        f[Textos.NUMERO_()] = NUMERO_;
        f[Textos.NOMBRE_()] = FuncionesComunes.Left(NOMBRE_, 100);
        f[Textos.PARADO_()] = PARADO_;
        Rows.Add(f);
    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null) r = Rows[0];
            NUMERO_ = FuncionesComunes.NNInt32(r[Textos.NUMERO_()]);
            NOMBRE_ = FuncionesComunes.NNString(r[Textos.NOMBRE_()]);
            PARADO_ = FuncionesComunes.NNInt16(r[Textos.PARADO_()]);
        }
        catch (Exception) { }
    }
    public CRM_SERVICIOS(SylaVel.Entorno ENr) : base(ENr)
    {
        Nueva();
    }
    void Nueva()
    {
        // INICIALIZAR TABLA ADAPTADOR
        TableName = Textos.TABLA_CRM_SERVICIOS();
        // DECLARAR COLUMNAS
        DataColumn c0 = Columns.Add(Textos.NUMERO_(), Type.GetType(Textos.TIPO_INT()));
        c0.Caption = Textos.NUMERO_CAPTION();
        c0.AllowDBNull = false;
        DataColumn c2 = Columns.Add(Textos.NOMBRE_(), Type.GetType(Textos.TIPO_STRING()));
        c2.Caption = Textos.NOMBRE_CAPTION();
        c2.MaxLength = 100;
        NOMBRE_ = Textos.VACIO();
        // NOMBRE_ and PARADO_ stay nullable, unlike NUMERO_. SetTable always writes a short, 0
        // when never set, so a null can appear here only in rows loaded some other way.
        DataColumn c3 = Columns.Add(Textos.PARADO_(), Type.GetType(Textos.TIPO_SHORT()));
        c3.Caption = Textos.PARADO_CAPTION();
        this.PrimaryKey = new DataColumn[1] { Columns[Textos.NUMERO_()] };
    }
}
