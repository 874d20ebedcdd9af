/*
 * Holds one numbered record with two 15-character codes, a 60-character description, six decimal
 * amounts and two one-character flags, mirrored between properties and a one-row table. The
 * constructor runs Nueva to declare the columns and make NUMERO_ the key. SetTable clears the
 * table and adds one row built from the properties, and SetProperty copies a row, or the first row
 * when null is passed, back into them. Fields are matched by column name, so each new field needs
 * a property, a column and a line in both methods.
 */
using System;
using System.Data;
using SylaVel;
using Comunes;

public class FAE_CAJAS : Tabla
{
    public int NUMERO_ { get; set; }
    public string CODIGO_ { get; set; }
    public string CODFRI_ { get; set; }
    public string DESCRI_ { get; set; }
    public decimal CTAPA_ { get; set; }
    public decimal CFONDO_ { get; set; }
    public decimal CBOLFO_ { get; set; }
    public decimal CETIQ_ { get; set; }
    public decimal CCINTA_ { get; set; }
    public decimal COSTO_ { get; set; }
    public string PENDIE_ { get; set; }
    public string ACTIVO_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        DataRow nr;
        nr = NewRow();

        nr[al.NUMERO_] = NUMERO_;
        nr[al.CODIGO_] = FuncionesComunes.Left(CODIGO_, 15);
        nr[al.CODFRI_] = FuncionesComunes.Left(CODFRI_, 15);
        nr[al.DESCRI_] = FuncionesComunes.Left(DESCRI_, 60);
        // The five component amounts and COSTO_ are copied as separate values. Nothing in this
        // class adds CTAPA_ through CCINTA_ into COSTO_, so COSTO_ holds whatever the caller put
        // there.
        nr[al.CTAPA_] = CTAPA_;
        nr[al.CFONDO_] = CFONDO_;
        nr[al.CBOLFO_] = CBOLFO_;
        nr[al.CETIQ_] = CETIQ_;
        nr[al.CCINTA_] = CCINTA_;
        nr[al.COSTO_] = COSTO_;
        // PENDIE_ and ACTIVO_ refuse null, which the empty strings from Nueva satisfy until a
        // caller changes them.
        nr[al.PENDIE_] = FuncionesComunes.Left(PENDIE_, 1);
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
            // A failure at any column stops reading there, for example on a row from a table
            // without CFONDO_. Earlier fields keep the new values, later ones keep the old, and
            // the catch hides the error.
            NUMERO_ = r[al.NUMERO_].NNInt32();
            CODIGO_ = r[al.CODIGO_].NNString();
            CODFRI_ = r[al.CODFRI_].NNString();
            DESCRI_ = r[al.DESCRI_].NNString();
            CTAPA_ = r[al.CTAPA_].NNDecimal();
            CFONDO_ = r[al.CFONDO_].NNDecimal();
            CBOLFO_ = r[al.CBOLFO_].NNDecimal();
            CETIQ_ = r[al.CETIQ_].NNDecimal();
            CCINTA_ = r[al.CCINTA_].NNDecimal();
            COSTO_ = r[al.COSTO_].NNDecimal();
            PENDIE_ = r[al.PENDIE_].NNString();
            ACTIVO_ = r[al.ACTIVO_].NNString();
        }
        catch (Exception )
        {

        }
    }
    //Constructor
    public FAE_CAJAS(Entorno ENr) : base(ENr) { Nueva(); }

    //Nueva estructura
    private void Nueva()
    {
        TableName = al.FAE_CAJAS;
        DataColumn c;
        c = Columns.Add(al.NUMERO_, System.Type.GetType(al.System_Int32));
        c.Caption = al.Numero_; //"Número";
        c.AllowDBNull = false;
        c = Columns.Add(al.CODIGO_, System.Type.GetType(al.System_String));
        c.Caption = al.SsCodigo; //"Código";
        c.MaxLength = 15;
        CODIGO_ = "";
        c = Columns.Add(al.CODFRI_, System.Type.GetType(al.System_String));
        c.Caption = al.sCodigoFriendly; // "Código Friendly";
        c.MaxLength = 15;
        CODFRI_ = "";
        c = Columns.Add(al.DESCRI_, System.Type.GetType(al.System_String));
        c.Caption = al.Descri_; //"Descripción";
        c.MaxLength = 60;
        DESCRI_ = "";
        // Decimal columns get no MaxLength and allow null. Their properties start at 0, so
        // SetTable writes 0 for any amount never set.
        c = Columns.Add(al.CTAPA_, System.Type.GetType(al.System_Decimal));
        c.Caption = "Caja ApiLaboral";
        c = Columns.Add(al.CFONDO_, System.Type.GetType(al.System_Decimal));
        c.Caption = "Caja Fondo Pantalla";
        c = Columns.Add(al.CBOLFO_, System.Type.GetType(al.System_Decimal));
        c.Caption = "Caja Bolsa Hoja";
        c = Columns.Add(al.CETIQ_, System.Type.GetType(al.System_Decimal));
        c.Caption = "Caja Etiqueta";
        c = Columns.Add(al.CCINTA_, System.Type.GetType(al.System_Decimal));
        c.Caption = "Caja Cinta";
        c = Columns.Add(al.COSTO_, System.Type.GetType(al.System_Decimal));
        c.Caption = al.SsCosto; //"Costo";
        c = Columns.Add(al.PENDIE_, System.Type.GetType(al.System_String));
        c.Caption = al.sPendientes; //"Pendientes";
        c.MaxLength = 1;
        PENDIE_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.ACTIVO_, System.Type.GetType(al.System_String));
        c.Caption = al.Activo_;
        c.MaxLength = 1;
        ACTIVO_ = ""; c.AllowDBNull = false;
        DataColumn[] columns = new DataColumn[1];
        columns[0] = Columns[al.NUMERO_];
        PrimaryKey = columns;
    }
}
