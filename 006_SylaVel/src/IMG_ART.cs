/*
 * Maps a two-column d.IMG_ART row, a CODART string paired with an IMAGEN number, to and from
 * properties. The constructor builds the schema, SetTable writes the pair as the table's only row,
 * and SetProperty reads it back from a given row or the first row, swallowing any failure.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IMG_ART : Tabla
{
    public string CODART_ { get; set; }
    public int IMAGEN_ { get; set; }

    public override void SetTable()
    {
        this.Rows.Clear();

        var newRow = this.NewRow();
        // CODART is cut with Left to 20, the column's MaxLength, so the assignment is not refused.
        newRow[d.CODART] = Left(CODART_, 20);
        newRow[d.IMAGEN] = IMAGEN_;
        this.Rows.Add(newRow);
    }

    public override void SetProperty(System.Data.DataRow? r)
    {
        try
        {
            if (r == null)
            {
                r = this.Rows[0];
            }

            CODART_ = NNString(r[d.CODART]);
            IMAGEN_ = NNInt32(r[d.IMAGEN]);

        }
        catch (Exception)
        {
        }
    }

    public IMG_ART(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IMG_ART;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.CODART, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.CODART_;
        DCOLUMN.MaxLength = 20; CODART_ = d.NULLSTRING;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.IMAGEN, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.IMAGEN_;
        DCOLUMN.AllowDBNull = false;
        // The key spans both columns. A CODART may appear with many IMAGEN values and an IMAGEN
        // with many CODART values, but each pair only once. The ExtendedProperties markers below
        // enforce nothing.
        this.PrimaryKey = new System.Data.DataColumn[]
        {
            this.Columns[d.CODART],
            this.Columns[d.IMAGEN]
        };
        /*FOREING KEYS*/
        this.Columns[d.CODART].ExtendedProperties.Add(d.FK_CODART, d.CODIGO);
        this.Columns[d.IMAGEN].ExtendedProperties.Add(d.FK_IMAGEN, d.NUMERO);

    }

}
