/*
 * Binds the four columns of d.IDENTIFICADORES to short and string properties. The constructor
 * builds the schema through Nueva, SetTable replaces the table with one row built from the
 * properties, and SetProperty reads a given row, or the first row, back into them.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IDENTIFICADORES : Tabla
{
    public short NUMERO_ { get; set; }
    public string NOMBRE_ { get; set; }
    public short VALIDA_ { get; set; }
    public short CODIVA_ { get; set; }

    public override void SetTable()
    {
        // Clearing first leaves a single row and keeps the NUMERO key from seeing a duplicate.
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.NUMERO] = NUMERO_;
        // NOMBRE is cut with Left to 40, matching its column MaxLength, which would otherwise
        // refuse a longer value.
        newRow[d.NOMBRE] = Left(NOMBRE_, 40);
        newRow[d.VALIDA] = VALIDA_;
        newRow[d.CODIVA] = CODIVA_;
        this.Rows.Add(newRow);
    }

    /// <summary>
    /// An empty table or a failing conversion is swallowed, and properties after the failing one
    /// stay unchanged.
    /// </summary>
    public override void SetProperty(System.Data.DataRow? r)
    {
        try
        {
            if (r == null)
            {
                r = this.Rows[0];
            }

            NUMERO_ = NNInt16(r[d.NUMERO]);
            NOMBRE_ = NNString(r[d.NOMBRE]);
            VALIDA_ = NNInt16(r[d.VALIDA]);
            CODIVA_ = NNInt16(r[d.CODIVA]);

        }
        catch (Exception)
        {
        }
    }

    public IDENTIFICADORES(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IDENTIFICADORES;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.NUMERO, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.NUMERO_;
        DCOLUMN.AllowDBNull = false;

        DCOLUMN = this.Columns.Add(d.NOMBRE, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.NOMBRE_;
        DCOLUMN.MaxLength = 40; NOMBRE_ = d.NULLSTRING;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.VALIDA, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.VALIDA_;
        DCOLUMN = this.Columns.Add(d.CODIVA, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.CODIVA_;
        // NUMERO is the key and, together with NOMBRE, is one of the two columns that refuse
        // DBNull.
        this.PrimaryKey = new System.Data.DataColumn[] { this.Columns[d.NUMERO] };

    }

}
