/*
 * Maps a two-column d.IMG_MOVNOCONTA row, an NCONTA number paired with an IMAGEN number, to and
 * from properties. Nueva builds the schema from the constructor, SetTable replaces the table with
 * one row from the two properties, and SetProperty reads a given row or the first row back,
 * ignoring failures.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IMG_MOVNOCONTA : Tabla
{
    public int NCONTA_ { get; set; }
    public int IMAGEN_ { get; set; }

    public override void SetTable()
    {
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.NCONTA] = NCONTA_;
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

            NCONTA_ = NNInt32(r[d.NCONTA]);
            IMAGEN_ = NNInt32(r[d.IMAGEN]);

        }
        catch (Exception)
        {
        }
    }

    public IMG_MOVNOCONTA(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IMG_MOVNOCONTA;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.NCONTA, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.NCONTA_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.IMAGEN, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.IMAGEN_;
        DCOLUMN.AllowDBNull = false;
        // Both columns form the key, so either may repeat but the pair may not. IMAGEN is marked
        // through d.FK_IMAGEN with d.NUMERO and NCONTA through d.FK_NCONTA with d.CLAVE, as
        // ExtendedProperties entries only.
        this.PrimaryKey = new System.Data.DataColumn[]
        {
            this.Columns[d.NCONTA],
            this.Columns[d.IMAGEN]
        };
        /*FOREING KEYS*/
        this.Columns[d.IMAGEN].ExtendedProperties.Add(d.FK_IMAGEN, d.NUMERO);
        this.Columns[d.NCONTA].ExtendedProperties.Add(d.FK_NCONTA, d.CLAVE);

    }

}
