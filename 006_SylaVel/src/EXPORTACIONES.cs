/*
 * Holds one export definition as typed properties and mirrors it into a one-row table whose
 * columns Nueva declares when the constructor runs. SetTable copies the properties into a fresh
 * row, passing each string through Left with the same length its column is given. SetProperty goes
 * the other way, reading a given row or, when passed null, the table's first row. Both methods
 * look columns up by name, so a new field needs a property, a column in Nueva, a line in SetTable
 * and a line in SetProperty. NUMERO_ is the primary key and may not be null.
 */
using SylaVel;
using System;
using System.Data;
using Comunes;

/// <summary>
/// A new instance starts with every string property empty, set by Nueva, and every int and bool at
/// 0 or false, so SetTable can run right after construction without null strings reaching Left.
/// </summary>
public class EXPORTACIONES : Tabla
{
    public int NUMERO_ { get; set; }
    public string NOMBRE_ { get; set; }
    public string DESCRI_ { get; set; }
    public string FASTRE_ { get; set; }
    public bool SISTEMA_ { get; set; }
    public int TIPREP_ { get; set; }
    public string PARNOC_ { get; set; }
    public string PARCON_ { get; set; }
    public bool CONCHK_ { get; set; }
    public string SQLBT1_ { get; set; }
    public string SQLBT2_ { get; set; }
    public string SQLBT3_ { get; set; }
    public string PARBT1_ { get; set; }
    public string PARBT2_ { get; set; }
    public string PARBT3_ { get; set; }
    public bool ISMODI_ { get; set; }
    public string EDICAM_ { get; set; } //Nombre del campo clave ejemplo:NUMERO_
    //###################################################################################
    //Nuevos parámetros
    public string URL_POST_LOGIN_ { get; set; } 
    public string JSON_POST_LOGIN_ { get; set; } 
    public string JSON_MODEL_POST_ { get; set; } 
    public string URL_POST_TABLE_ { get; set; }
    /// <summary>
    /// ROWS_PER_PAGE_ is a plain int. Its column allows null, but SetTable always writes the
    /// property, so an unset value is stored as 0, not null.
    /// </summary>
    public int ROWS_PER_PAGE_ { get; set; }
    public string CRON_ { get; set; } 
    public string KEY_HEADER_TOKEN_ { get; set; }
    //---------------------------------------
    public bool COMBEXP_ { get; set; }
    public string CODIFI_ { get; set; } //Codificación de la consulta
    public string PRESQL1_ { get; set; } //Código adicional antes del SQL 
    public string PRESQL2_ { get; set; } //Código adicional antes del SQL 
    public string PRESQL3_ { get; set; } //Código adicional antes del SQL 
    public string POSSQL1_ { get; set; } //Código adicional después del SQL 
    public string POSSQL2_ { get; set; } //Código adicional después del SQL 
    public string POSSQL3_ { get; set; } //Código adicional después del SQL 
    //Parámetros de la consulta QuestPdf
    public string QUESTPDF_ { get; set; } //Documento QuestPdf
    public string CONFIGWEB_ { get; set; } //Datos de la estructura del json a enviar
    //#################################################################
    public override void SetTable()
    {
        // Clearing first leaves the new row as the table's only row. If any later step throws, the
        // table is left empty because the clear has already happened.
        Rows.Clear();
        DataRow nr;
        nr = NewRow();

        nr[al.NUMERO_] = this.NUMERO_;
        // Each limit given to Left equals the MaxLength Nueva sets for that column: 50 for NOMBRE_
        // and DESCRI_, 8192 for PARNOC_, PARCON_ and the SQLBT fields, and 1024 for the PARBT
        // fields. Changing one size means changing it in both places.
        nr[al.NOMBRE_] = FuncionesComunes.Left(this.NOMBRE_, 50);
        nr[al.DESCRI_] = FuncionesComunes.Left(this.DESCRI_, 50);
        // FASTRE_ and the PRESQL, POSSQL, QUESTPDF_ and CONFIGWEB_ fields use int.MaxValue both
        // here and as MaxLength, so their length is bounded only by that value.
        nr[al.FASTRE_] = FuncionesComunes.Left(this.FASTRE_, int.MaxValue);
        nr[al.SISTEMA_] = this.SISTEMA_;
        nr[al.TIPREP_] = this.TIPREP_;
        nr[al.PARNOC_] = FuncionesComunes.Left(this.PARNOC_, 8192);
        nr[al.PARCON_] = FuncionesComunes.Left(this.PARCON_, 8192);
        nr[al.CONCHK_] = this.CONCHK_;
        nr[al.SQLBT1_] = FuncionesComunes.Left(this.SQLBT1_, 8192);
        nr[al.SQLBT2_] = FuncionesComunes.Left(this.SQLBT2_, 8192);
        nr[al.SQLBT3_] = FuncionesComunes.Left(this.SQLBT3_, 8192);
        nr[al.PARBT1_] = FuncionesComunes.Left(this.PARBT1_, 1024);
        nr[al.PARBT2_] = FuncionesComunes.Left(this.PARBT2_, 1024);
        nr[al.PARBT3_] = FuncionesComunes.Left(this.PARBT3_, 1024);
        nr[al.ISMODI_] = this.ISMODI_;
        nr[al.EDICAM_] = FuncionesComunes.Left(this.EDICAM_, 200);
        nr[al.URL_POST_LOGIN_] = FuncionesComunes.Left(this.URL_POST_LOGIN_, 500);
        nr[al.JSON_POST_LOGIN_] = FuncionesComunes.Left(this.JSON_POST_LOGIN_, 1024);
        nr[al.JSON_MODEL_POST_] = FuncionesComunes.Left(this.JSON_MODEL_POST_, 1024);
        nr[al.URL_POST_TABLE_] = FuncionesComunes.Left(this.URL_POST_TABLE_, 500);
        nr[al.ROWS_PER_PAGE_] = ROWS_PER_PAGE_;
        nr[al.CRON_] = FuncionesComunes.Left(this.CRON_, 50);
        nr[al.KEY_HEADER_TOKEN_] = FuncionesComunes.Left(this.KEY_HEADER_TOKEN_, 100);
        nr[al.COMBEXP_] = this.COMBEXP_;
        nr[al.CODIFI_] = FuncionesComunes.Left(this.CODIFI_,20 );
        nr[al.PRESQL1_] = FuncionesComunes.Left(this.PRESQL1_, int.MaxValue);
        nr[al.PRESQL2_] = FuncionesComunes.Left(this.PRESQL2_, int.MaxValue);
        nr[al.PRESQL3_] = FuncionesComunes.Left(this.PRESQL3_,int.MaxValue );
        nr[al.POSSQL1_] = FuncionesComunes.Left(this.POSSQL1_, int.MaxValue);
        nr[al.POSSQL2_] = FuncionesComunes.Left(this.POSSQL2_, int.MaxValue);
        nr[al.POSSQL3_] = FuncionesComunes.Left(this.POSSQL3_, int.MaxValue);
        nr[al.QUESTPDF_] = FuncionesComunes.Left(this.QUESTPDF_, int.MaxValue);
        nr[al.CONFIGWEB_] = FuncionesComunes.Left(this.CONFIGWEB_, int.MaxValue);
        // The row joins the table only after every column is filled, so this method never leaves a
        // partly filled row in the table.
        Rows.Add(nr);
    }

    public override void SetProperty(DataRow r)
    {
        try
        {
            // With null, the first row is read, usually the one SetTable last added. If the table
            // is empty, Rows[0] fails and the catch below returns with every property unchanged.
            if (r == null)
            {
                //Cuando no le el registro debe establecer la fila por defecto
                r = Rows[0];
            }
            // Properties are set in this order, so a read can fail part way, for example on a
            // column missing from the row's table. The properties above it then keep the row's
            // values, those below keep their old ones, and the catch reports nothing.
            NUMERO_ = r[al.NUMERO_].NNInt32();
            NOMBRE_ = r[al.NOMBRE_].NNString();
            DESCRI_ = r[al.DESCRI_].NNString();
            FASTRE_ = r[al.FASTRE_].NNString();
            SISTEMA_ = r[al.SISTEMA_].NNBoolean();
            TIPREP_ = r[al.TIPREP_].NNInt32();
            PARNOC_ = r[al.PARNOC_].NNString();
            PARCON_ = r[al.PARCON_].NNString();
            CONCHK_ = r[al.CONCHK_].NNBoolean();
            SQLBT1_ = r[al.SQLBT1_].NNString();
            SQLBT2_ = r[al.SQLBT2_].NNString();
            SQLBT3_ = r[al.SQLBT3_].NNString();
            PARBT1_ = r[al.PARBT1_].NNString();
            PARBT2_ = r[al.PARBT2_].NNString();
            PARBT3_ = r[al.PARBT3_].NNString();
            ISMODI_ = r[al.ISMODI_].NNBoolean();
            EDICAM_ = r[al.EDICAM_].NNString();
            URL_POST_LOGIN_ = r[al.URL_POST_LOGIN_].NNString();
            JSON_POST_LOGIN_ = r[al.JSON_POST_LOGIN_].NNString();
            JSON_MODEL_POST_ = r[al.JSON_MODEL_POST_].NNString();
            URL_POST_TABLE_ = r[al.URL_POST_TABLE_].NNString();
            ROWS_PER_PAGE_ = r[al.ROWS_PER_PAGE_].NNInt32();
            CRON_ = r[al.CRON_].NNString();
            KEY_HEADER_TOKEN_ = r[al.KEY_HEADER_TOKEN_].NNString();
            COMBEXP_ = r[al.COMBEXP_].NNBoolean();
            CODIFI_ = r[al.CODIFI_].NNString();
            PRESQL1_ = r[al.PRESQL1_].NNString();
            PRESQL2_ = r[al.PRESQL2_].NNString();
            PRESQL3_ = r[al.PRESQL3_].NNString();
            POSSQL1_ = r[al.POSSQL1_].NNString();
            POSSQL2_ = r[al.POSSQL2_].NNString();
            POSSQL3_ = r[al.POSSQL3_].NNString();
            QUESTPDF_ = r[al.QUESTPDF_].NNString();
            CONFIGWEB_ = r[al.CONFIGWEB_].NNString();
            //------------------------------------
        }
        catch (Exception e)
        {

        }
    }

    //Constructor
    public EXPORTACIONES(Entorno ENr) : base(ENr) { Nueva(); }

    //Nueva estructura
    private void Nueva()
    {
        // Nueva runs once, from the constructor; running it again would add the same column names
        // a second time.
        TableName = al.EXPORTACIONES;
        //No tiene ORIGEN
        DataColumn c;
        // Column types come from type-name strings through System.Type.GetType, which returns null
        // for a name it cannot resolve.
        c = Columns.Add(al.NUMERO_, System.Type.GetType(al.System_Int32));
        c.Caption = al.Numero_;// "Número";
        // NUMERO_ may not be null, and SetTable always supplies it from an int property, so it is
        // 0 when never set.
        c.AllowDBNull = false;
        c = Columns.Add(al.NOMBRE_, System.Type.GetType(al.System_String));
        c.Caption = al.Nombre_;
        c.MaxLength = 50;
        // The empty string pairs with AllowDBNull = false, so a fresh object already meets the
        // not-null rule for NOMBRE_ and DESCRI_.
        NOMBRE_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.DESCRI_, System.Type.GetType(al.System_String));
        c.Caption = al.Descri_;
        c.MaxLength = 50;
        DESCRI_ = ""; c.AllowDBNull = false;
        c = Columns.Add(al.FASTRE_, System.Type.GetType(al.System_String));
        c.Caption = al.FastRe_;
        // From here on no column sets AllowDBNull, so only NUMERO_, NOMBRE_ and DESCRI_ refuse
        // null; the other string properties still start empty.
        c.MaxLength = int.MaxValue;
        FASTRE_ = "";
        c = Columns.Add(al.SISTEMA_, System.Type.GetType(al.System_Boolean));
        c.Caption = al.Sistema_;
        c = Columns.Add(al.TIPREP_, System.Type.GetType(al.System_Int32));
        c.Caption = al.TipRep_;
        c = Columns.Add(al.PARNOC_, System.Type.GetType(al.System_String));
        c.Caption = al.ParNoCom_;
        c.MaxLength = 8192;
        PARNOC_ = "";
        c = Columns.Add(al.PARCON_, System.Type.GetType(al.System_String));
        c.Caption = al.ParCom_;
        c.MaxLength = 8192;
        PARCON_ = "";
        c = Columns.Add(al.CONCHK_, System.Type.GetType(al.System_Boolean));
        c.Caption = al.ConChk_;
        c = Columns.Add(al.SQLBT1_, System.Type.GetType(al.System_String));
        c.Caption = al.SqlBt1_;
        c.MaxLength = 8192;
        SQLBT1_ = "";
        c = Columns.Add(al.SQLBT2_, System.Type.GetType(al.System_String));
        c.Caption = al.SqlBt2_;
        c.MaxLength = 8192;
        SQLBT2_ = "";
        c = Columns.Add(al.SQLBT3_, System.Type.GetType(al.System_String));
        c.Caption = al.SqlBt3_;
        c.MaxLength = 8192;
        SQLBT3_ = "";
        c = Columns.Add(al.PARBT1_, System.Type.GetType(al.System_String));
        c.Caption = al.ParBt1_;
        c.MaxLength = 1024;
        PARBT1_ = "";
        c = Columns.Add(al.PARBT2_, System.Type.GetType(al.System_String));
        c.Caption = al.ParBt2_;
        c.MaxLength = 1024;
        PARBT2_ = "";
        c = Columns.Add(al.PARBT3_, System.Type.GetType(al.System_String));
        c.Caption = al.ParBt3_;
        c.MaxLength = 1024;
        PARBT3_ = "";

        c = Columns.Add(al.ISMODI_, System.Type.GetType(al.System_Boolean));
        c.Caption = al.IsModi_;//"Es modificación";
        c = Columns.Add(al.EDICAM_, System.Type.GetType(al.System_String));
        c.Caption = al.EdiCam_;
        // EDICAM_ allows 200 characters, the same limit SetTable passes to Left.
        c.MaxLength = 200;
        EDICAM_ = "";
        //-------------------------------------
        //Nuevos campos
        c = Columns.Add(al.URL_POST_LOGIN_, System.Type.GetType(al.System_String));
        c.Caption = al.URL_POST_LOGIN; //"URL POST LOGIN";
        c.MaxLength = 500;
        URL_POST_LOGIN_ = "";

        c = Columns.Add(al.JSON_POST_LOGIN_, System.Type.GetType(al.System_String));
        c.Caption = al.JSON_POST_LOGIN; //"JSON POST LOGIN";
        c.MaxLength = 1024;
        JSON_POST_LOGIN_ = "";

        c = Columns.Add(al.JSON_MODEL_POST_, System.Type.GetType(al.System_String));
        c.Caption = al.JSON_MODEL_POST; //"MODELO JSON POST TABLE";
        c.MaxLength = 1024;
        JSON_MODEL_POST_ = "";

        c = Columns.Add(al.URL_POST_TABLE_, System.Type.GetType(al.System_String));
        c.Caption = al.URL_POST_TABLE; //"URL POST TABLE";
        c.MaxLength = 500;
        URL_POST_TABLE_ = "";
        c = Columns.Add(al.ROWS_PER_PAGE_, System.Type.GetType(al.System_Int32));
        c.Caption = al.ROWS_PER_PAGE; //Registros por página

        c = Columns.Add(al.CRON_, System.Type.GetType(al.System_String));
        c.Caption = al.CRON;
        c.MaxLength = 50;
        CRON_ = "";

        c = Columns.Add(al.KEY_HEADER_TOKEN_, System.Type.GetType(al.System_String));
        c.Caption = al.KEY_HEADER_TOKEN; //"Key Header Token";
        c.MaxLength = 100;
        KEY_HEADER_TOKEN_ = "";

        // COMBEXP_ is a bool like SISTEMA_, CONCHK_ and ISMODI_, so it is written and read without
        // Left and stores false when unset.
        c = Columns.Add(al.COMBEXP_, System.Type.GetType(al.System_Boolean));
        c.Caption = al.SS_COMBEXP_;

        c = Columns.Add(al.CODIFI_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_CODIFI_; //"Codificación";
        // CODIFI_ holds at most 20 characters, matching the Left call for it in SetTable.
        c.MaxLength = 20;
        CODIFI_ = "";
        c = Columns.Add(al.PRESQL1_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_PRESQL1_;
        c.MaxLength = int.MaxValue;
        PRESQL1_ = "";
        c = Columns.Add(al.PRESQL2_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_PRESQL2_;
        c.MaxLength = int.MaxValue;
        PRESQL2_ = "";
        c = Columns.Add(al.PRESQL3_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_PRESQL3_;
        c.MaxLength = int.MaxValue;
        PRESQL3_ = "";
        c = Columns.Add(al.POSSQL1_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_POSSQL1_;
        c.MaxLength = int.MaxValue;
        POSSQL1_ = "";
        c = Columns.Add(al.POSSQL2_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_POSSQL2_;
        c.MaxLength = int.MaxValue;
        POSSQL2_ = "";
        c = Columns.Add(al.POSSQL3_, System.Type.GetType(al.System_String));
        c.Caption = al.SS_POSSQL3_;
        c.MaxLength = int.MaxValue;
        POSSQL3_ = "";
        c = Columns.Add(al.QUESTPDF_, System.Type.GetType(al.System_String));
        // QUESTPDF_ and CONFIGWEB_ are the last columns added. A column added after them also
        // needs matching lines in SetTable and SetProperty, since both find columns by name.
        c.Caption = al.QUESTPDF;
        c.MaxLength = int.MaxValue;
        QUESTPDF_ = "";
        c = Columns.Add(al.CONFIGWEB_, System.Type.GetType(al.System_String));
        c.Caption = al.CONFIGWEB;
        c.MaxLength = int.MaxValue;
        CONFIGWEB_ = "";
        //-----------------------------------------
        DataColumn[] columns = new DataColumn[1];
        // Only NUMERO_ forms the key, so rows in this table are told apart by that number alone.
        columns[0] = Columns[al.NUMERO_];
        PrimaryKey = columns;
    }
}
