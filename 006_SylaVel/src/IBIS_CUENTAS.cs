/*
 * Holds one record of the d.IBIS_CUENTAS table as typed properties and converts it to and from a
 * single DataRow. Nueva, run from the constructor, defines the columns, the NUMERO primary key and
 * one foreign-key marker. SetTable then replaces the table's contents with a row built from the
 * properties, and SetProperty reads a row back, taking the first row when none is given.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class IBIS_CUENTAS : Tabla
{
    public int NUMERO_ { get; set; }
    public int CTACTE_ { get; set; }
    public int CONTAC_ { get; set; }
    public DateTime FECALT_ { get; set; }
    public string ORIGEN_ { get; set; }
    public string FICHA_ { get; set; }
    public DateTime FICVEN_ { get; set; }
    public DateTime FECCON_ { get; set; }
    public string ALIAS_ { get; set; }
    public string SERVID_ { get; set; }
    public DateTime PRUHAS_ { get; set; }
    public int TICKET_ { get; set; }
    public DateTime FECBAJ_ { get; set; }

    public IBIS_CUENTAS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    public override void SetTable()
    {
        // Clearing before the Add leaves only this row and avoids a primary-key clash with an
        // earlier row that has the same NUMERO.
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.NUMERO] = NUMERO_;
        newRow[d.CTACTE] = CTACTE_;
        newRow[d.CONTAC] = CONTAC_;
        newRow[d.FECALT] = FECALT_;
        // Strings are cut with Left to the MaxLength that Nueva sets (ORIGEN 200, FICHA 64, ALIAS
        // 30, SERVID 60), since the column would refuse a longer value.
        newRow[d.ORIGEN] = Left(ORIGEN_, 200);
        newRow[d.FICHA] = Left(FICHA_, 64);
        // DateTime properties cannot be null, so an unset date is written as default(DateTime),
        // not as DBNull.
        newRow[d.FICVEN] = FICVEN_;
        newRow[d.FECCON] = FECCON_;
        newRow[d.ALIAS] = Left(ALIAS_, 30);
        newRow[d.SERVID] = Left(SERVID_, 60);
        newRow[d.PRUHAS] = PRUHAS_;
        newRow[d.TICKET] = TICKET_;
        newRow[d.FECBAJ] = FECBAJ_;
        this.Rows.Add(newRow);
    }

    /// <summary>
    /// With r null, Rows[0] is read. On an empty table, or when any conversion throws, the catch
    /// silently ends the copy, and properties not yet reached keep their previous values.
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
            CTACTE_ = NNInt32(r[d.CTACTE]);
            CONTAC_ = NNInt32(r[d.CONTAC]);
            FECALT_ = NNDateTime(r[d.FECALT]);
            ORIGEN_ = NNString(r[d.ORIGEN]);
            FICHA_ = NNString(r[d.FICHA]);
            FICVEN_ = NNDateTime(r[d.FICVEN]);
            FECCON_ = NNDateTime(r[d.FECCON]);
            ALIAS_ = NNString(r[d.ALIAS]);
            SERVID_ = NNString(r[d.SERVID]);
            PRUHAS_ = NNDateTime(r[d.PRUHAS]);
            TICKET_ = NNInt32(r[d.TICKET]);
            FECBAJ_ = NNDateTime(r[d.FECBAJ]);

        }
        catch (Exception)
        {
        }
    }

    private void Nueva()
    {
        this.TableName = d.IBIS_CUENTAS;

        System.Data.DataColumn DCOLUMN;
        DCOLUMN = this.Columns.Add(d.NUMERO, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.NUMERO_;
        // NUMERO, CTACTE and FECALT refuse DBNull. SetTable fills all three from value-type
        // properties, so Rows.Add does not fail on them for being null.
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.CTACTE, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.CUENTA_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.CONTAC, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.CONTAC_;
        DCOLUMN = this.Columns.Add(d.FECALT, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.FECALT_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.ORIGEN, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.ORIGEN_;
        DCOLUMN.MaxLength = 200; ORIGEN_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.FICHA, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.FICHA_;
        DCOLUMN.MaxLength = 64; FICHA_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.FICVEN, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.FICVEN_;
        DCOLUMN = this.Columns.Add(d.FECCON, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.FECCON_;
        DCOLUMN = this.Columns.Add(d.ALIAS, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.ALIAS_;
        DCOLUMN.MaxLength = 30; ALIAS_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.SERVID, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.SERVID_;
        DCOLUMN.MaxLength = 60; SERVID_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.PRUHAS, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.PRUHAS_;
        DCOLUMN = this.Columns.Add(d.TICKET, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.TICKET_;
        DCOLUMN = this.Columns.Add(d.FECBAJ, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.FECBAJ_;
        // Only NUMERO forms the key. CTACTE gets its foreign-key marker under d.FK_CUENTA, which
        // is an ExtendedProperties entry only, with no constraint enforced.
        this.PrimaryKey = new System.Data.DataColumn[] { this.Columns[d.NUMERO] };
        /*FOREING KEYS*/
        this.Columns[d.CTACTE].ExtendedProperties.Add(d.FK_CUENTA, d.CLAVE);

    }

}
