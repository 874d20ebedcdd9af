/*
 * Maps a two-column d.IMG_CUENTAS row, a CUENTA number paired with an IMAGEN number, to and from
 * properties. Nueva builds the schema from the constructor, SetTable replaces the table with one
 * row from the two properties, and SetProperty reads a given row or the first row back, ignoring
 * failures.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IMG_CUENTAS : Tabla
{
    public int CUENTA_ { get; set; }
    public int IMAGEN_ { get; set; }

    public override void SetTable()
    {
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.CUENTA] = CUENTA_;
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

            CUENTA_ = NNInt32(r[d.CUENTA]);
            IMAGEN_ = NNInt32(r[d.IMAGEN]);

        }
        catch (Exception)
        {
        }
    }

    public IMG_CUENTAS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.IMG_CUENTAS;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.CUENTA, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.CUENTA_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.IMAGEN, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.IMAGEN_;
        DCOLUMN.AllowDBNull = false;
        // Both columns form the key, so either may repeat but the pair may not. CUENTA is marked
        // through d.FK_CUENTA with d.CLAVE and IMAGEN through d.FK_IMAGEN with d.NUMERO, as
        // ExtendedProperties entries only.
        this.PrimaryKey = new System.Data.DataColumn[]
        {
            this.Columns[d.CUENTA],
            this.Columns[d.IMAGEN]
        };
        /*FOREING KEYS*/
        this.Columns[d.CUENTA].ExtendedProperties.Add(d.FK_CUENTA, d.CLAVE);
        this.Columns[d.IMAGEN].ExtendedProperties.Add(d.FK_IMAGEN, d.NUMERO);

    }

}
