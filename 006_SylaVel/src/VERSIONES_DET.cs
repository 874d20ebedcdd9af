/*
 * Holds one row of the table named by d.VERSIONES_MOV, which pairs a version number and order with
 * a table name, a record key, an operation, a field, and before and after values kept both as
 * decimals and as text. Nueva defines the schema once from the constructor. SetTable replaces the
 * table's contents with a single row built from the properties, and SetProperty loads a row, or
 * the first one when given null, back into them.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VERSIONES_DET : Tabla
{
    public int NUMVER_ { get; set; }
    public int ORDEN_ { get; set; }
    public string TABLA_ { get; set; }
    public string CLAVE_ { get; set; }
    public string OPERAC_ { get; set; }
    public string CAMPO_ { get; set; }
    public decimal ANTNUM_ { get; set; }
    public decimal DESNUM_ { get; set; }
    public string ANTTEX_ { get; set; }
    public string DESTEX_ { get; set; }
    public string FOTO_ { get; set; }

    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMVER_] = this.NUMVER_;
        dr[d.ORDEN_] = this.ORDEN_;
        // Each string is passed through Left with the same number as its column's MaxLength. An
        // example is OPERAC_, which is limited to 4 characters. DataTable refuses longer strings
        // in these columns, so the two numbers must stay in step.
        dr[d.TABLA_] = FuncionesComunes.Left(this.TABLA_, 31);
        dr[d.CLAVE_] = FuncionesComunes.Left(this.CLAVE_, 40);
        dr[d.OPERAC_] = FuncionesComunes.Left(this.OPERAC_, 4);
        dr[d.CAMPO_] = FuncionesComunes.Left(this.CAMPO_, 31);
        // The numeric before and after columns allow DBNull, but the decimal properties are
        // written directly, so an unset value is stored as 0.
        dr[d.ANTNUM_] = this.ANTNUM_;
        dr[d.DESNUM_] = this.DESNUM_;
        dr[d.ANTTEX_] = FuncionesComunes.Left(this.ANTTEX_, 1000);
        dr[d.DESTEX_] = FuncionesComunes.Left(this.DESTEX_, 1000);
        // FOTO_ uses Int32.MaxValue both here and as its MaxLength, so in practice its length is
        // not limited.
        dr[d.FOTO_] = FuncionesComunes.Left(this.FOTO_, Int32.MaxValue);
        Rows.Add(dr);
    }

    public override void SetProperty(DataRow r)
    {
        // Exceptions are swallowed. A bad cell stops the copy there and leaves the earlier
        // properties updated and the later ones as they were.
        try
        {
            if (r == null) { r = Rows[0]; }

            this.NUMVER_ = FuncionesComunes.NNInt32(r[d.NUMVER_]);
            this.ORDEN_ = FuncionesComunes.NNInt32(r[d.ORDEN_]);
            this.TABLA_ = FuncionesComunes.NNString(r[d.TABLA_]);
            this.CLAVE_ = FuncionesComunes.NNString(r[d.CLAVE_]);
            this.OPERAC_ = FuncionesComunes.NNString(r[d.OPERAC_]);
            this.CAMPO_ = FuncionesComunes.NNString(r[d.CAMPO_]);
            this.ANTNUM_ = FuncionesComunes.NNDecimal(r[d.ANTNUM_]);
            this.DESNUM_ = FuncionesComunes.NNDecimal(r[d.DESNUM_]);
            this.ANTTEX_ = FuncionesComunes.NNString(r[d.ANTTEX_]);
            this.DESTEX_ = FuncionesComunes.NNString(r[d.DESTEX_]);
            this.FOTO_ = FuncionesComunes.NNString(r[d.FOTO_]);
        }
        catch (Exception) { }

    }

    public VERSIONES_DET(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        // The table name comes from d.VERSIONES_MOV, not a name that matches the class.
        TableName = d.VERSIONES_MOV;
        DataColumn c;

        c = Columns.Add(d.NUMVER_, Type.GetType(d.Int32));
        c.Caption = d.Numero_Version;
        c.AllowDBNull = false;

        c = Columns.Add(d.ORDEN_, Type.GetType(d.Int32));
        c.Caption = d.Orden;
        c.AllowDBNull = false;

        c = Columns.Add(d.TABLA_, Type.GetType(d.String));
        c.Caption = d.Tabla_de_datos;
        c.MaxLength = 31;
        TABLA_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.CLAVE_, Type.GetType(d.String));
        c.Caption = d.Clave_del_registro;
        c.MaxLength = 40;
        CLAVE_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.OPERAC_, Type.GetType(d.String));
        c.Caption = d.Modo_de_Edición;
        c.MaxLength = 4;
        OPERAC_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.CAMPO_, Type.GetType(d.String));
        c.Caption = d.Campo_a_modificar;
        c.MaxLength = 31;
        CAMPO_ = d.vacio;

        c = Columns.Add(d.ANTNUM_, Type.GetType(d.Decimal));
        c.Caption = d.Valor_Anterior_Numerico;

        c = Columns.Add(d.DESNUM_, Type.GetType(d.Decimal));
        c.Caption = d.Valor_Actual_Numerico;

        c = Columns.Add(d.ANTTEX_, Type.GetType(d.String));
        c.Caption = d.Valor_Anterior_Texto;
        c.MaxLength = 1000;
        ANTTEX_ = d.vacio;

        c = Columns.Add(d.DESTEX_, Type.GetType(d.String));
        c.Caption = d.Valor_Actual_Texto;
        c.MaxLength = 1000;
        DESTEX_ = d.vacio;

        c = Columns.Add(d.FOTO_, Type.GetType(d.String));
        c.Caption = d.Foto;
        c.MaxLength = Int32.MaxValue;
        FOTO_ = d.vacio;

        // The key is NUMVER_ plus ORDEN_, so many rows can share one version number as long as
        // their order values differ.
        PrimaryKey = new DataColumn[] { Columns[d.NUMVER_], Columns[d.ORDEN_] };
        // Stores metadata on NUMVER_ under key d.MAESTRO, with the column name d.NUMERO_ as its
        // value.
        Columns[d.NUMVER_].ExtendedProperties.Add(d.MAESTRO, d.NUMERO_);
    }
}
