/*
 * Maps a two-column d.IMG_MOVCONTA row, a CONTA number paired with an IMAGEN number, to and from
 * properties. Nueva builds the schema from the constructor, SetTable replaces the table with one
 * row from the two properties, and SetProperty reads a given row or the first row back, ignoring
 * failures.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IMG_MOVCONTA : Tabla
{
    public int CONTA_ { get; set; }
    public int IMAGEN_ { get; set; }

    public override void SetTable()
    {
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.CONTA] = CONTA_;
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

            CONTA_ = NNInt32(r[d.CONTA]);
            IMAGEN_ = NNInt32(r[d.IMAGEN]);

        }
        catch (Exception)
        {
        }
    }

    public IMG_MOVCONTA(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IMG_MOVCONTA;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.CONTA, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.CONTA_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.IMAGEN, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.IMAGEN_;
        DCOLUMN.AllowDBNull = false;
        // Both columns form the key, so either may repeat but the pair may not. CONTA is marked
        // through d.FK_CONTA with d.ASIENTO and IMAGEN through d.FK_IMAGEN with d.NUMERO, as
        // ExtendedProperties entries only.
        this.PrimaryKey = new System.Data.DataColumn[]
        {
            this.Columns[d.CONTA],
            this.Columns[d.IMAGEN]
        };
        /*FOREING KEYS*/
        this.Columns[d.CONTA].ExtendedProperties.Add(d.FK_CONTA, d.ASIENTO);
        this.Columns[d.IMAGEN].ExtendedProperties.Add(d.FK_IMAGEN, d.NUMERO);

    }

}
