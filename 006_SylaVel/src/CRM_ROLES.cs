/*
 * Keeps a numbered, named record both as properties and as a one-row DataTable whose schema Nueva
 * builds at construction. SetTable replaces the table's rows with one built from the properties,
 * and SetProperty reads a given row, or the first row when given null, back into them.
 */
using System;
using System.Data;
using Comunes;

public class CRM_ROLES : SylaVel.Tabla
{
    public int NUMERO_ { get; set; }
    public string NOMBRE_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        var f = NewRow();
        f[Textos.NUMERO_()] = NUMERO_;
        // The 40 given to Left is the column's MaxLength, so this assignment stays within the
        // limit the column enforces.
        f[Textos.NOMBRE_()] = FuncionesComunes.Left(NOMBRE_, 40);
        Rows.Add(f);
    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null) r = Rows[0];
            NUMERO_ = FuncionesComunes.NNInt32(r[Textos.NUMERO_()]);
            NOMBRE_ = FuncionesComunes.NNString(r[Textos.NOMBRE_()]);
        }
        catch (Exception) { }
    }
    public CRM_ROLES(SylaVel.Entorno ENr) : base(ENr)
    {
        Nueva();
    }
    void Nueva()
    {
        // INICIALIZAR TABLA ADAPTADOR
        TableName = Textos.TABLA_CRM_ROLES();
        // DECLARAR COLUMNAS
        DataColumn c0 = Columns.Add(Textos.NUMERO_(), Type.GetType(Textos.TIPO_INT()));
        c0.Caption = Textos.NUMERO_CAPTION();
        c0.AllowDBNull = false;
        DataColumn c2 = Columns.Add(Textos.NOMBRE_(), Type.GetType(Textos.TIPO_STRING()));
        c2.Caption = Textos.NOMBRE_CAPTION();
        c2.MaxLength = 40;
        NOMBRE_ = Textos.VACIO();
        c2.AllowDBNull = false;
        this.PrimaryKey = new DataColumn[1] { Columns[Textos.NUMERO_()] };
    }
}
