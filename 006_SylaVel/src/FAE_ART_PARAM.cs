/*
 * Keeps one record of six fields as properties mirrored in a one-row table: a key number, a
 * 20-character ARTICU_, three one-character codes and an Int16 ORDEN_. The constructor calls Nueva
 * to declare the columns and key. SetTable writes the properties into a new sole row, and
 * SetProperty reads a row, or the first row when given null, back into them, swallowing any error.
 */
using System;
using System.Data;
using SylaVel;
using Comunes;

public class FAE_ART_PARAM : Tabla
{
    public int NUMERO_ { get; set; }
    public string ARTICU_ { get; set; }
    public string CATEGO_ { get; set; }
    public string FAMILI_ { get; set; }
    public Int16 ORDEN_ { get; set; }
    public string ACTIVO_ { get; set; }
    public override void SetTable()
    {
        Rows.Clear();
        DataRow nr;
        nr = NewRow();

        nr[al.NUMERO_] = NUMERO_;
        nr[al.ARTICU_] = FuncionesComunes.Left(ARTICU_, 20);
        // CATEGO_, FAMILI_ and ACTIVO_ are one-character columns that refuse null. Nueva starts
        // them as empty strings, and SetTable passes a limit of 1 to Left to match.
        nr[al.CATEGO_] = FuncionesComunes.Left(CATEGO_, 1);
        nr[al.FAMILI_] = FuncionesComunes.Left(FAMILI_, 1);
        nr[al.ORDEN_] = ORDEN_;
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
            ARTICU_ = r[al.ARTICU_].NNString();
            CATEGO_ = r[al.CATEGO_].NNString();
            FAMILI_ = r[al.FAMILI_].NNString();
            // ORDEN_ is read with NNInt16 to match its Int16 property and column.
            ORDEN_ = r[al.ORDEN_].NNInt16();
            ACTIVO_ = r[al.ACTIVO_].NNString();
        }
        catch (Exception )
        {

        }
    }

    //Constructor
    public FAE_ART_PARAM(Entorno ENr) : base(ENr) { Nueva(); }


    //Nueva estructura
    private void Nueva()
    {
        TableName = al.FAE_ART_PARAM;
        DataColumn c;
        c = Columns.Add(al.NUMERO_, System.Type.GetType(al.System_Int32));
        c.Caption = al.Numero_; //"Número";
        c.AllowDBNull = false;
        c = Columns.Add(al.ARTICU_, System.Type.GetType(al.System_String));
        c.Caption = al.sArticulo; //"Artículo";
        c.MaxLength = 20; ARTICU_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.CATEGO_, System.Type.GetType(al.System_String));
        c.Caption = al.sCategoria; //"Categoría";
        c.MaxLength = 1;
        CATEGO_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.FAMILI_, System.Type.GetType(al.System_String));
        c.Caption = al.sFamilia; //"Familia";
        c.MaxLength = 1;
        FAMILI_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.ORDEN_, System.Type.GetType(al.System_Int16));
        c.Caption = al.Orden_;
        c = Columns.Add(al.ACTIVO_, System.Type.GetType(al.System_String));
        c.Caption = al.Activo_;
        c.MaxLength = 1;
        ACTIVO_ = ""; c.AllowDBNull = false;
        DataColumn[] columns = new DataColumn[1];
        columns[0] = Columns[al.NUMERO_];
        PrimaryKey = columns;
        // After the columns exist, ARTICU_ gets an extended property keyed by al.DataSource with
        // the value al.CODIGO_. Nothing in this class reads it. Because Add is used, the key must
        // not already be present on that column.
        Columns[al.ARTICU_].ExtendedProperties.Add(al.DataSource, al.CODIGO_);

    }
}
