/*
 * Converts one record of the d.GUIAS table between typed properties and a DataRow, using the
 * DataTable-based Tabla as a one-row buffer. The constructor runs Nueva, which builds the columns,
 * the NUMERO primary key and the foreign-key markers. That schema must exist before SetTable or
 * SetProperty index any column by name. SetTable replaces the table's contents with one row built
 * from the properties, and SetProperty copies a row, or the buffered first row, back through the
 * NN* converters.
 */
using System;
using SylaVel;
using static Comunes.FuncionesComunes;
using d = SylaVel.DefinicionesTablas;

public class GUIAS : Tabla
{
    public int NUMERO_ { get; set; }
    public int CUENTA_ { get; set; }
    public int REMITO_ { get; set; }
    public int FACTUR_ { get; set; }
    public int TRANSP_ { get; set; }
    public short VEHICU_ { get; set; }
    public short CHOFER_ { get; set; }
    public DateTime FECCAR_ { get; set; }
    public string DESCRI_ { get; set; }
    public int BULTOS_ { get; set; }
    public decimal KILOS_ { get; set; }
    public string DESPAG_ { get; set; }
    public string ENVASE_ { get; set; }
    public decimal MONTO_ { get; set; }
    public int NUMRUT_ { get; set; }
    public short ORIGEN_ { get; set; }
    public int DESTIN_ { get; set; }

    public override void SetTable()
    {
        // Clearing first keeps the table at exactly one row after the Add. NUMERO is the primary
        // key, so an earlier row with the same NUMERO left in place would make Rows.Add throw a
        // ConstraintException.
        this.Rows.Clear();

        var newRow = this.NewRow();
        newRow[d.NUMERO] = NUMERO_;
        newRow[d.CUENTA] = CUENTA_;
        newRow[d.REMITO] = REMITO_;
        newRow[d.FACTUR] = FACTUR_;
        newRow[d.TRANSP] = TRANSP_;
        newRow[d.VEHICU] = VEHICU_;
        newRow[d.CHOFER] = CHOFER_;
        newRow[d.FECCAR] = FECCAR_;
        // DESCRI is cut with Left to 1024, the MaxLength that Nueva gives the column, because a
        // DataColumn with MaxLength refuses longer strings. DESPAG and ENVASE follow the same rule
        // with 40.
        newRow[d.DESCRI] = Left(DESCRI_, 1024);
        newRow[d.BULTOS] = BULTOS_;
        newRow[d.KILOS] = KILOS_;
        newRow[d.DESPAG] = Left(DESPAG_, 40);
        newRow[d.ENVASE] = Left(ENVASE_, 40);
        newRow[d.MONTO] = MONTO_;
        newRow[d.NUMRUT] = NUMRUT_;
        newRow[d.ORIGEN] = ORIGEN_;
        newRow[d.DESTIN] = DESTIN_;
        this.Rows.Add(newRow);
    }

    /// <summary>
    /// If r is null, Rows[0] (the row SetTable leaves) is read instead, and on an empty table that
    /// index throws. Any exception ends the copy at that column and is swallowed. Properties read
    /// before the failure hold new values, and later ones keep their previous values.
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
            CUENTA_ = NNInt32(r[d.CUENTA]);
            REMITO_ = NNInt32(r[d.REMITO]);
            FACTUR_ = NNInt32(r[d.FACTUR]);
            TRANSP_ = NNInt32(r[d.TRANSP]);
            VEHICU_ = NNInt16(r[d.VEHICU]);
            CHOFER_ = NNInt16(r[d.CHOFER]);
            FECCAR_ = NNDateTime(r[d.FECCAR]);
            DESCRI_ = NNString(r[d.DESCRI]);
            BULTOS_ = NNInt32(r[d.BULTOS]);
            KILOS_ = NNDecimal(r[d.KILOS]);
            DESPAG_ = NNString(r[d.DESPAG]);
            ENVASE_ = NNString(r[d.ENVASE]);
            MONTO_ = NNDecimal(r[d.MONTO]);
            NUMRUT_ = NNInt32(r[d.NUMRUT]);
            ORIGEN_ = NNInt16(r[d.ORIGEN]);
            DESTIN_ = NNInt32(r[d.DESTIN]);

        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds the schema immediately, so a new instance has every column, and its string properties
    /// set to d.NULLSTRING, before any other call.
    /// </summary>
    public GUIAS(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    private void Nueva()
    {
        this.TableName = d.GUIAS;

        System.Data.DataColumn DCOLUMN;
        // Each column's data type is resolved from a type-name string with Type.GetType. NUMERO is
        // the only column here that refuses DBNull.
        DCOLUMN = this.Columns.Add(d.NUMERO, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.NUMERO_;
        DCOLUMN.AllowDBNull = false;
        DCOLUMN = this.Columns.Add(d.CUENTA, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.CUENTA_;
        DCOLUMN = this.Columns.Add(d.REMITO, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.REMITO_;
        DCOLUMN = this.Columns.Add(d.FACTUR, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.FACTUR_;
        DCOLUMN = this.Columns.Add(d.TRANSP, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.TRANSP_;
        DCOLUMN = this.Columns.Add(d.VEHICU, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.VEHICU_;
        DCOLUMN = this.Columns.Add(d.CHOFER, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.CHOFER_;
        DCOLUMN = this.Columns.Add(d.FECCAR, System.Type.GetType(d.DATETYPE));
        DCOLUMN.Caption = d.FECCAR_;
        DCOLUMN = this.Columns.Add(d.DESCRI, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.DESCRI_;
        DCOLUMN.MaxLength = 1024; DESCRI_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.BULTOS, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.BULTOS_;
        DCOLUMN = this.Columns.Add(d.KILOS, System.Type.GetType(d.FLOATTYPE));
        DCOLUMN.Caption = d.KILOS_;
        DCOLUMN = this.Columns.Add(d.DESPAG, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.DESPAG_;
        DCOLUMN.MaxLength = 40; DESPAG_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.ENVASE, System.Type.GetType(d.STRINGTYPE));
        DCOLUMN.Caption = d.ENVASE_;
        DCOLUMN.MaxLength = 40; ENVASE_ = d.NULLSTRING;
        DCOLUMN = this.Columns.Add(d.MONTO, System.Type.GetType(d.FLOATTYPE));
        DCOLUMN.Caption = d.MONTO_;
        DCOLUMN = this.Columns.Add(d.NUMRUT, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.NUMRUT_;
        DCOLUMN = this.Columns.Add(d.ORIGEN, System.Type.GetType(d.SHORTTYPE));
        DCOLUMN.Caption = d.ORIGEN_;
        DCOLUMN = this.Columns.Add(d.DESTIN, System.Type.GetType(d.DECIMALTYPE));
        DCOLUMN.Caption = d.DESTIN_;
        // The single-column key makes NUMERO unique. The foreign keys below are only
        // ExtendedProperties entries, keyed by a d.FK_* name with a column-name constant as value.
        // No ForeignKeyConstraint is created, so referenced rows are not checked here.
        this.PrimaryKey = new System.Data.DataColumn[] { this.Columns[d.NUMERO] };
        /*FOREING KEYS*/
        this.Columns[d.CHOFER].ExtendedProperties.Add(d.FK_CHOFER, d.NUMERO);
        this.Columns[d.CUENTA].ExtendedProperties.Add(d.FK_CUENTA, d.CLAVE);
        this.Columns[d.ORIGEN].ExtendedProperties.Add(d.FK_ORIGEN, d.NUMERO);
        this.Columns[d.NUMRUT].ExtendedProperties.Add(d.FK_NUMRUT, d.NUMERO);
        this.Columns[d.TRANSP].ExtendedProperties.Add(d.FK_TRANSP, d.CUENTA);
        this.Columns[d.VEHICU].ExtendedProperties.Add(d.FK_VEHICU, d.NUMERO);

    }

}
