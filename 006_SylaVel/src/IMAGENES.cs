/*
 * Represents one entry of the d.IMAGENES table, including the binary IMAGEN payload, as properties
 * that round-trip through a single DataRow. Nueva, called by the constructor, declares the
 * columns, the NUMERO key, a d.CHILDREN marker on NUMERO and a foreign-key marker on TIPO.
 * SetTable rebuilds the table as one row from the properties, and SetProperty copies a given row,
 * or the first row, back.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IMAGENES : Tabla
{
    public int NUMERO_ { get; set; }
    public short TIPO_ { get; set; }
    public string NOMBRE_ { get; set; }
    public string PATORI_ { get; set; }
    public byte[] IMAGEN_ { get; set; }
    public int WOOID_ { get; set; }
    public string ALT_ { get; set; }
    public string URL_ { get; set; }
    public short ORDEN_ { get; set; }

    public override void SetTable()
    {
        // Clearing first keeps exactly one row and prevents a duplicate-key error on NUMERO.
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.NUMERO] = NUMERO_;
        newRow[d.TIPO] = TIPO_;
        newRow[d.NOMBRE] = Left(NOMBRE_, 60);
        newRow[d.PATORI] = Left(PATORI_, 250);
        // The byte array is assigned without trimming because the binary column has no MaxLength.
        // Only NOMBRE (60), PATORI (250), ALT (100) and URL (250) are cut with Left to their
        // column limits.
        newRow[d.IMAGEN] = IMAGEN_;
        newRow[d.WOOID] = WOOID_;
        newRow[d.ALT] = Left(ALT_, 100);
        newRow[d.URL] = Left(URL_, 250);
        newRow[d.ORDEN] = ORDEN_;
        this.Rows.Add(newRow);
    }

    /// <summary>
    /// Reads r, or Rows[0] when r is null. An exception at any column is caught and silently ends
    /// the copy, so the remaining properties stay as they were.
    /// </summary>
    public override void SetProperty(System.Data.DataRow? r)
    {
        try
        {
            if (r == null)
            {
                r = this.Rows[0];
            }

            NUMERO_ = NNInt32(r[d.NUMERO]);
            TIPO_ = NNInt16(r[d.TIPO]);
            NOMBRE_ = NNString(r[d.NOMBRE]);
            PATORI_ = NNString(r[d.PATORI]);
            IMAGEN_ = NNByte(r[d.IMAGEN]);
            WOOID_ = NNInt32(r[d.WOOID]);
            ALT_ = NNString(r[d.ALT]);
            URL_ = NNString(r[d.URL]);
            ORDEN_ = NNInt16(r[d.ORDEN]);

        }
        catch (Exception)
        {
        }
    }

    public IMAGENES(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IMAGENES;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.NUMERO, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.NUMERO_;
        DCOLUMN.AllowDBNull = false;
        // Tags the key column with a d.CHILDREN entry in ExtendedProperties whose value is
        // d.IMG_ARTICULO. This is metadata only and adds no relation or constraint.
        this.Columns[d.NUMERO].ExtendedProperties.Add(d.CHILDREN, d.IMG_ARTICULO);
        DCOLUMN = this.Columns.Add(d.TIPO, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.TIPO_;
        // NUMERO and TIPO refuse DBNull. SetTable always fills both from value-type properties.
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.NOMBRE, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.NOMBRE_;
        DCOLUMN.MaxLength = 60; NOMBRE_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.PATORI, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.PATORI_;
        DCOLUMN.MaxLength = 250; PATORI_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.IMAGEN, System.Type.GetType(d.BINARYTYPE));
        DCOLUMN.Caption = d.IMAGEN_;
        DCOLUMN = this.Columns.Add(d.WOOID, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.WOOID_;
        DCOLUMN = this.Columns.Add(d.ALT, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.ALT_;
        DCOLUMN.MaxLength = 100; ALT_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.URL, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.URL_;
        DCOLUMN.MaxLength = 250; URL_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.ORDEN, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.ORDEN_;
        this.PrimaryKey = new System.Data.DataColumn[] { this.Columns[d.NUMERO] };
        /*FOREING KEYS*/
        this.Columns[d.TIPO].ExtendedProperties.Add(d.FK_TIPO, d.NUMERO);

    }

}
