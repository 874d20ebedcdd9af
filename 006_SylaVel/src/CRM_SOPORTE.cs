/*
 * Holds one record keyed by the string RUSTID_, moving it between typed properties and a one-row
 * DataTable. Nueva, run from the constructor, declares thirteen columns with captions, length
 * limits and non-null rules, makes RUSTID_ the primary key and adds relation entries on CUENTA_
 * and EQUIPO_ID_. SetTable writes the properties as the table's only row. SetProperty copies a
 * row, or the first row for null, back into the properties and discards any exception.
 */
using System;
using System.Data;
using Comunes;

public class CRM_SOPORTE : SylaVel.Tabla
{
    public string RUSTID_ { get; set; }
    public string NOMBRE_ { get; set; }
    public string CUIT_ { get; set; }
    public int CUENTA_ { get; set; }
    public int SUCURSAL_ { get; set; }
    public string EQUIPO_ID_ { get; set; }
    public string HARDID_ { get; set; }
    public string MAQUINA_ { get; set; }
    public string IPPUBLICA_ { get; set; }
    public string VERSION_ { get; set; }
    public short ESTADO_ { get; set; }
    public DateTime ALTA_ { get; set; }
    public DateTime ULTAVISO_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        var f = NewRow();
        // RUSTID_ is the primary key, and its Left limit of 20 equals the column's MaxLength. A
        // key longer than that makes this assignment throw before the row is added.
        f[Textos.RUSTID_()] = FuncionesComunes.Left(RUSTID_, 20);
        f[Textos.NOMBRE_()] = FuncionesComunes.Left(NOMBRE_, 60);
        // The 13 here and the MaxLength of 13 in Nueva must stay equal, and so must the other Left
        // limits in this method.
        f[Textos.CUIT_()] = FuncionesComunes.Left(CUIT_, 13);
        // The CUENTA_ and SUCURSAL_ columns accept nulls, yet these int properties always write a
        // number: 0 for an object whose values were never set.
        f[Textos.CUENTA_()] = CUENTA_;
        f[Textos.SUCURSAL_()] = SUCURSAL_;
        f[Textos.EQUIPO_ID_()] = FuncionesComunes.Left(EQUIPO_ID_, 32);
        f[Textos.HARDID_()] = FuncionesComunes.Left(HARDID_, 32);
        f[Textos.MAQUINA_()] = FuncionesComunes.Left(MAQUINA_, 60);
        f[Textos.IPPUBLICA_()] = FuncionesComunes.Left(IPPUBLICA_, 40);
        f[Textos.VERSION_()] = FuncionesComunes.Left(VERSION_, 20);
        f[Textos.ESTADO_()] = ESTADO_;
        // Dates never assigned are written as DateTime.MinValue rather than as nulls.
        f[Textos.ALTA_()] = ALTA_;
        f[Textos.ULTAVISO_()] = ULTAVISO_;
        Rows.Add(f);
    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            // When r is null the first row of this table is read, and an empty table makes that
            // lookup throw into the catch, leaving every property unchanged.
            if (r == null) r = Rows[0];
            // Properties are assigned one by one, so an exception part way leaves the earlier ones
            // updated and the later ones as they were.
            RUSTID_ = FuncionesComunes.NNString(r[Textos.RUSTID_()]);
            NOMBRE_ = FuncionesComunes.NNString(r[Textos.NOMBRE_()]);
            CUIT_ = FuncionesComunes.NNString(r[Textos.CUIT_()]);
            CUENTA_ = FuncionesComunes.NNInt32(r[Textos.CUENTA_()]);
            SUCURSAL_ = FuncionesComunes.NNInt32(r[Textos.SUCURSAL_()]);
            EQUIPO_ID_ = FuncionesComunes.NNString(r[Textos.EQUIPO_ID_()]);
            HARDID_ = FuncionesComunes.NNString(r[Textos.HARDID_()]);
            MAQUINA_ = FuncionesComunes.NNString(r[Textos.MAQUINA_()]);
            IPPUBLICA_ = FuncionesComunes.NNString(r[Textos.IPPUBLICA_()]);
            VERSION_ = FuncionesComunes.NNString(r[Textos.VERSION_()]);
            ESTADO_ = FuncionesComunes.NNInt16(r[Textos.ESTADO_()]);
            ALTA_ = FuncionesComunes.NNDateTime(r[Textos.ALTA_()]);
            ULTAVISO_ = FuncionesComunes.NNDateTime(r[Textos.ULTAVISO_()]);
        }
        catch (Exception) { }
    }
    public CRM_SOPORTE(SylaVel.Entorno ENr) : base(ENr)
    {
        Nueva();
    }
    void Nueva()
    {
        // INICIALIZAR TABLA ADAPTADOR
        TableName = Textos.TABLA_CRM_SOPORTE();
        // DECLARAR COLUMNAS
        DataColumn c0 = Columns.Add(Textos.RUSTID_(), Type.GetType(Textos.TIPO_STRING()));
        c0.Caption = Textos.RUSTID_CAPTION();
        c0.MaxLength = 20;
        // RUSTID_ is seeded from Textos.VACIO(), and because it is the non-null key, SetTable on a
        // fresh object writes that value as the key.
        RUSTID_ = Textos.VACIO();
        c0.AllowDBNull = false;
        DataColumn c1 = Columns.Add(Textos.NOMBRE_(), Type.GetType(Textos.TIPO_STRING()));
        c1.Caption = Textos.NOMBRE_CAPTION();
        c1.MaxLength = 60;
        NOMBRE_ = Textos.VACIO();
        DataColumn c2 = Columns.Add(Textos.CUIT_(), Type.GetType(Textos.TIPO_STRING()));
        c2.Caption = Textos.CUIT_CAPTION();
        c2.MaxLength = 13;
        CUIT_ = Textos.VACIO();
        c2.AllowDBNull = false;
        DataColumn c3 = Columns.Add(Textos.CUENTA_(), Type.GetType(Textos.TIPO_INT()));
        c3.Caption = Textos.CUENTA_CAPTION();
        DataColumn c4 = Columns.Add(Textos.SUCURSAL_(), Type.GetType(Textos.TIPO_INT()));
        c4.Caption = Textos.SUCURSAL_CAPTION();
        DataColumn c5 = Columns.Add(Textos.EQUIPO_ID_(), Type.GetType(Textos.TIPO_STRING()));
        c5.Caption = Textos.EQUIPO_ID_CAPTION();
        c5.MaxLength = 32;
        EQUIPO_ID_ = Textos.VACIO();
        DataColumn c6 = Columns.Add(Textos.HARDID_(), Type.GetType(Textos.TIPO_STRING()));
        c6.Caption = Textos.HARDID_CAPTION();
        c6.MaxLength = 32;
        HARDID_ = Textos.VACIO();
        DataColumn c7 = Columns.Add(Textos.MAQUINA_(), Type.GetType(Textos.TIPO_STRING()));
        c7.Caption = Textos.MAQUINA_CAPTION();
        c7.MaxLength = 60;
        MAQUINA_ = Textos.VACIO();
        DataColumn c8 = Columns.Add(Textos.IPPUBLICA_(), Type.GetType(Textos.TIPO_STRING()));
        c8.Caption = Textos.IPPUBLICA_CAPTION();
        c8.MaxLength = 40;
        IPPUBLICA_ = Textos.VACIO();
        DataColumn c9 = Columns.Add(Textos.VERSION_(), Type.GetType(Textos.TIPO_STRING()));
        c9.Caption = Textos.VERSION_CAPTION();
        c9.MaxLength = 20;
        VERSION_ = Textos.VACIO();
        DataColumn c11 = Columns.Add(Textos.ESTADO_(), Type.GetType(Textos.TIPO_SHORT()));
        c11.Caption = Textos.ESTADO_CAPTION();
        // ESTADO_ is non-null, while CUENTA_, SUCURSAL_ and the date columns are not. SetTable
        // still fills every one of them from its property.
        c11.AllowDBNull = false;
        DataColumn c13 = Columns.Add(Textos.ALTA_(), Type.GetType(Textos.TIPO_DATETIME()));
        c13.Caption = Textos.ALTA_CAPTION();
        DataColumn c14 = Columns.Add(Textos.ULTAVISO_(), Type.GetType(Textos.TIPO_DATETIME()));
        c14.Caption = Textos.ULTAVISO_CAPTION();
        // RUSTID_ alone identifies a row, and setting it as the PrimaryKey also makes it unique
        // and non-null.
        this.PrimaryKey = new DataColumn[1] { Columns[Textos.RUSTID_()] };
        Columns[Textos.CUENTA_()].ExtendedProperties.Add(Textos.REL_CUENTA(), Textos.CUENTA_CLAVE());
        // EQUIPO_ID_ records EQUIPO_ID_CLAVE as its related column, while CUENTA_ records
        // CUENTA_CLAVE. Each key can be added only once per column.
        Columns[Textos.EQUIPO_ID_()].ExtendedProperties.Add(Textos.REL_EQUIPO_ID(), Textos.EQUIPO_ID_CLAVE());
    }
}
