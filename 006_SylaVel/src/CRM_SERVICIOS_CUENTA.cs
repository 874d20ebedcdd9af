/*
 * Holds one record tied to the CUENTA_, NROSER_ and SUCURSAL_ values, as typed properties and as a
 * one-row DataTable. The constructor calls Nueva, which declares fifteen columns with captions,
 * length limits and non-null rules, sets a four-column composite key and adds five relation
 * entries across four columns. SetTable overwrites the table with a single row built from the
 * properties. SetProperty copies a given row, or the first row for null, back into the properties
 * and swallows any exception.
 */
using System;
using System.Data;
using Comunes;

public class CRM_SERVICIOS_CUENTA : SylaVel.Tabla
{
    public int CUENTA_ { get; set; }
    public int NROSER_ { get; set; }
    public string NOMBRE_ { get; set; }
    public int CANTID_ { get; set; }
    public string URLAPI_ { get; set; }
    public string URLWEB_ { get; set; }
    public short PARADO_ { get; set; }
    public short ESTEST_ { get; set; }
    public int VERSION_ { get; set; }
    public int SUCURSAL_ { get; set; }
    public string CONFIG_ { get; set; }
    public string SVG_LOGO_HORIZONTAL_ { get; set; }
    public string SVG_LOGO_VERTICAL_ { get; set; }
    public string SVG_ICON_ { get; set; }
    public string LICENCE_KEY_ { get; set; }
    public override void SetTable()
    {
        // Keeping a single row means the four-part key is always unique within this table when
        // SetTable is the only writer.
        Rows.Clear();
        var f = NewRow();
        f[Textos.CUENTA_()] = CUENTA_;
        f[Textos.NROSER_()] = NROSER_;
        f[Textos.NOMBRE_()] = FuncionesComunes.Left(NOMBRE_, 40);
        f[Textos.CANTID_()] = CANTID_;
        f[Textos.URLAPI_()] = FuncionesComunes.Left(URLAPI_, 250);
        f[Textos.URLWEB_()] = FuncionesComunes.Left(URLWEB_, 250);
        f[Textos.PARADO_()] = PARADO_;
        f[Textos.ESTEST_()] = ESTEST_;
        f[Textos.VERSION_()] = VERSION_;
        f[Textos.SUCURSAL_()] = SUCURSAL_;
        // int.MaxValue matches the MaxLength that Nueva gives these four text columns, which
        // leaves them effectively unbounded while they still use the same Left call as the bounded
        // fields.
        f[Textos.CONFIG_()] = FuncionesComunes.Left(CONFIG_, int.MaxValue);
        f[Textos.SVG_LOGO_HORIZONTAL_()] = FuncionesComunes.Left(SVG_LOGO_HORIZONTAL_, int.MaxValue);
        f[Textos.SVG_LOGO_VERTICAL_()] = FuncionesComunes.Left(SVG_LOGO_VERTICAL_, int.MaxValue);
        f[Textos.SVG_ICON_()] = FuncionesComunes.Left(SVG_ICON_, int.MaxValue);
        // The 40 here must stay equal to the column's MaxLength, or longer values would make the
        // assignment throw.
        f[Textos.LICENCE_KEY_()] = FuncionesComunes.Left(LICENCE_KEY_, 40);
        Rows.Add(f);
    }
    public override void SetProperty(DataRow r)
    {
        try
        {
            // For a null row the table's first row is used; on an empty table that lookup throws
            // and the catch leaves all properties as they were.
            if (r == null) r = Rows[0];
            // Assignments run in column order. An exception at any field stops the copy there, so
            // earlier properties are updated and later ones keep their previous values.
            CUENTA_ = FuncionesComunes.NNInt32(r[Textos.CUENTA_()]);
            NROSER_ = FuncionesComunes.NNInt32(r[Textos.NROSER_()]);
            NOMBRE_ = FuncionesComunes.NNString(r[Textos.NOMBRE_()]);
            CANTID_ = FuncionesComunes.NNInt32(r[Textos.CANTID_()]);
            URLAPI_ = FuncionesComunes.NNString(r[Textos.URLAPI_()]);
            URLWEB_ = FuncionesComunes.NNString(r[Textos.URLWEB_()]);
            PARADO_ = FuncionesComunes.NNInt16(r[Textos.PARADO_()]);
            ESTEST_ = FuncionesComunes.NNInt16(r[Textos.ESTEST_()]);
            VERSION_ = FuncionesComunes.NNInt32(r[Textos.VERSION_()]);
            SUCURSAL_ = FuncionesComunes.NNInt32(r[Textos.SUCURSAL_()]);
            CONFIG_ = FuncionesComunes.NNString(r[Textos.CONFIG_()]);
            SVG_LOGO_HORIZONTAL_ = FuncionesComunes.NNString(r[Textos.SVG_LOGO_HORIZONTAL_()]);
            SVG_LOGO_VERTICAL_ = FuncionesComunes.NNString(r[Textos.SVG_LOGO_VERTICAL_()]);
            SVG_ICON_ = FuncionesComunes.NNString(r[Textos.SVG_ICON_()]);
            LICENCE_KEY_ = FuncionesComunes.NNString(r[Textos.LICENCE_KEY_()]);
        }
        catch (Exception) { }
    }
    public CRM_SERVICIOS_CUENTA(SylaVel.Entorno ENr) : base(ENr)
    {
        Nueva();
    }
    void Nueva()
    {
        // INICIALIZAR TABLA ADAPTADOR
        TableName = Textos.TABLA_CRM_SERVICIOS_CUENTA();
        // DECLARAR COLUMNAS
        DataColumn c0 = Columns.Add(Textos.CUENTA_(), Type.GetType(Textos.TIPO_INT()));
        c0.Caption = Textos.CUENTA_CAPTION();
        // CUENTA_, NROSER_, NOMBRE_, VERSION_ and SUCURSAL_ are non-null. CANTID_, PARADO_ and
        // ESTEST_ accept nulls, but SetTable always writes numbers into them.
        c0.AllowDBNull = false;
        DataColumn c1 = Columns.Add(Textos.NROSER_(), Type.GetType(Textos.TIPO_INT()));
        c1.Caption = Textos.NROSER_CAPTION();
        c1.AllowDBNull = false;
        DataColumn c2 = Columns.Add(Textos.NOMBRE_(), Type.GetType(Textos.TIPO_STRING()));
        c2.Caption = Textos.NOMBRE_CAPTION();
        c2.MaxLength = 40;
        NOMBRE_ = Textos.VACIO();
        c2.AllowDBNull = false;
        DataColumn c5 = Columns.Add(Textos.CANTID_(), Type.GetType(Textos.TIPO_INT()));
        c5.Caption = Textos.CANTID_CAPTION();
        DataColumn c6 = Columns.Add(Textos.URLAPI_(), Type.GetType(Textos.TIPO_STRING()));
        c6.Caption = Textos.URLAPI_CAPTION();
        c6.MaxLength = 250;
        URLAPI_ = Textos.VACIO();
        DataColumn c7 = Columns.Add(Textos.URLWEB_(), Type.GetType(Textos.TIPO_STRING()));
        c7.Caption = Textos.URLWEB_CAPTION();
        c7.MaxLength = 250;
        URLWEB_ = Textos.VACIO();
        DataColumn c9 = Columns.Add(Textos.PARADO_(), Type.GetType(Textos.TIPO_SHORT()));
        c9.Caption = Textos.PARADO_CAPTION();
        DataColumn c15 = Columns.Add(Textos.ESTEST_(), Type.GetType(Textos.TIPO_SHORT()));
        c15.Caption = Textos.ESTEST_CAPTION();
        DataColumn c22 = Columns.Add(Textos.VERSION_(), Type.GetType(Textos.TIPO_INT()));
        c22.Caption = Textos.VERSION_CAPTION();
        c22.AllowDBNull = false;
        DataColumn c24 = Columns.Add(Textos.SUCURSAL_(), Type.GetType(Textos.TIPO_INT()));
        c24.Caption = Textos.SUCURSAL_CAPTION();
        c24.AllowDBNull = false;
        DataColumn c29 = Columns.Add(Textos.CONFIG_(), Type.GetType(Textos.TIPO_STRING()));
        c29.Caption = Textos.CONFIG_CAPTION();
        c29.MaxLength = int.MaxValue;
        CONFIG_ = Textos.VACIO();
        DataColumn c31 = Columns.Add(Textos.SVG_LOGO_HORIZONTAL_(), Type.GetType(Textos.TIPO_STRING()));
        c31.Caption = Textos.SVG_LOGO_HORIZONTAL_CAPTION();
        c31.MaxLength = int.MaxValue;
        SVG_LOGO_HORIZONTAL_ = Textos.VACIO();
        DataColumn c33 = Columns.Add(Textos.SVG_LOGO_VERTICAL_(), Type.GetType(Textos.TIPO_STRING()));
        c33.Caption = Textos.SVG_LOGO_VERTICAL_CAPTION();
        c33.MaxLength = int.MaxValue;
        SVG_LOGO_VERTICAL_ = Textos.VACIO();
        DataColumn c35 = Columns.Add(Textos.SVG_ICON_(), Type.GetType(Textos.TIPO_STRING()));
        c35.Caption = Textos.SVG_ICON_CAPTION();
        c35.MaxLength = int.MaxValue;
        SVG_ICON_ = Textos.VACIO();
        DataColumn c37 = Columns.Add(Textos.LICENCE_KEY_(), Type.GetType(Textos.TIPO_STRING()));
        c37.Caption = Textos.LICENCE_KEY_CAPTION();
        c37.MaxLength = 40;
        LICENCE_KEY_ = Textos.VACIO();
        // Two rows conflict only when all four values match. Rows (CUENTA_ 5, NROSER_ 2, NOMBRE_
        // "A", SUCURSAL_ 1) and (5, 2, "A", 3) can coexist, while repeating all four raises a
        // ConstraintException. VERSION_ stays outside the key even though it is non-null.
        this.PrimaryKey = new DataColumn[4]
        {
              Columns[Textos.CUENTA_()], Columns[Textos.NROSER_()], Columns[Textos.NOMBRE_()], Columns[Textos.SUCURSAL_()]
        };
        // Each entry stores a relation key from Textos and the name of the related column.
        // DataTable itself ignores ExtendedProperties.
        Columns[Textos.CUENTA_()].ExtendedProperties.Add(Textos.REL_CUENTA(), Textos.CUENTA_CLAVE());
        Columns[Textos.NROSER_()].ExtendedProperties.Add(Textos.REL_NROSER(), Textos.NUMERO_());
        Columns[Textos.SUCURSAL_()].ExtendedProperties.Add(Textos.REL_SUCURSALES(), Textos.NUMERO_());
        // CUENTA_ gets a second entry, so REL_SUCURSALES appears on two columns, pairing CUENTA_
        // with CUENTA_ and SUCURSAL_ with NUMERO_. The two keys on CUENTA_ must differ, or the
        // collection's Add throws.
        Columns[Textos.CUENTA_()].ExtendedProperties.Add(Textos.REL_SUCURSALES(), Textos.CUENTA_());
        Columns[Textos.VERSION_()].ExtendedProperties.Add(Textos.REL_VERSION(), Textos.NUMERO_());
    }
}
