/*
 * Holds one record with a key number, a 15-character CODIGO_, a 20-character MEDIDA_, a decimal
 * PREUSD_ and a one-character ACTIVO_, mirrored between properties and a one-row table. Nueva, run
 * from the constructor, declares the columns and the NUMERO_ key. SetTable rebuilds the table's
 * only row from the properties, and SetProperty copies a row, or the first row when given null,
 * back, swallowing any error.
 */
using System;
using System.Data;
using SylaVel;
using Comunes;

public class FAE_BOLSAS : Tabla
{
    public int NUMERO_ { get; set; }
    public string CODIGO_ { get; set; }
    public string MEDIDA_ { get; set; }
    public decimal PREUSD_ { get; set; }
    public string ACTIVO_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        DataRow nr;
        nr = NewRow();

        nr[al.NUMERO_] = NUMERO_;
        nr[al.CODIGO_] = FuncionesComunes.Left(CODIGO_, 15);
        nr[al.MEDIDA_] = FuncionesComunes.Left(MEDIDA_, 20);
        // PREUSD_ is written as it stands. Its decimal column sets no scale or range, so a value
        // such as 12.345 keeps all its digits.
        nr[al.PREUSD_] = PREUSD_;
        nr[al.ACTIVO_] = FuncionesComunes.Left(ACTIVO_, 1);
        Rows.Add(nr);

    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            if (r == null)
            {
                //Cuando no le el registro debe establecer la fila por defecto
                r = Rows[0];
            }
            NUMERO_ = r[al.NUMERO_].NNInt32();
            CODIGO_ = r[al.CODIGO_].NNString();
            MEDIDA_ = r[al.MEDIDA_].NNString();
            PREUSD_ = r[al.PREUSD_].NNDecimal();
            ACTIVO_ = r[al.ACTIVO_].NNString();
        }
        catch (Exception )
        {

        }
    }
    //Constructor
    public FAE_BOLSAS(Entorno ENr) : base(ENr) { Nueva(); }

    //Nueva estructura
    private void Nueva()
    {
        TableName = al.FAE_BOLSAS;
        DataColumn c;
        c = Columns.Add(al.NUMERO_, System.Type.GetType(al.System_Int32));
        c.Caption = al.Numero_; // "Número";
        c.AllowDBNull = false;
        // CODIGO_ and MEDIDA_ keep AllowDBNull at its default, unlike NUMERO_ and ACTIVO_. Their
        // properties start as empty strings, so SetTable writes empty text rather than null unless
        // a caller sets null.
        c = Columns.Add(al.CODIGO_, System.Type.GetType(al.System_String));
        c.Caption = al.SsCodigo; //"Código";
        c.MaxLength = 15;
        CODIGO_ = "";
        c = Columns.Add(al.MEDIDA_, System.Type.GetType(al.System_String));
        c.Caption = al.SsMedida; //"Medida";
        c.MaxLength = 20;
        MEDIDA_ = "";
        c = Columns.Add(al.PREUSD_, System.Type.GetType(al.System_Decimal));
        c.Caption = al.SsPreUsd; //"Pre Usd.";
        c = Columns.Add(al.ACTIVO_, System.Type.GetType(al.System_String));
        c.Caption = al.Activo_;
        c.MaxLength = 1;
        ACTIVO_ = ""; c.AllowDBNull = false;
        DataColumn[] columns = new DataColumn[1];
        columns[0] = Columns[al.NUMERO_];
        PrimaryKey = columns;
    }
}
