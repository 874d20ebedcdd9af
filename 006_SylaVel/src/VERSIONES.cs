/*
 * Keeps one record of the table named by d.VERSIONES and moves it between typed properties and a
 * single DataRow. The constructor runs Nueva, which builds the columns, captions, length limits
 * and the NUMERO_ primary key, and starts each string property at d.vacio. SetTable clears the
 * rows and writes the properties as one new row. SetProperty copies a row back into the
 * properties, and takes the first row when given null, so SetTable followed by SetProperty(null)
 * reads back what was just written.
 */
using SylaVel;
using Comunes;

using System;
using System.Data;
using d = SylaVel.TextosTablas;

public class VERSIONES : Tabla
{
    /// <summary>
    /// N°
    /// </summary>
    public int NUMERO_ { get; set; }

    /// <summary>
    /// FECHA
    /// </summary>
    public DateTime FECHA_ { get; set; }

    /// <summary>
    /// HORA
    /// </summary>
    public string HORA_ { get; set; }

    /// <summary>
    /// USUARIO
    /// </summary>
    public short USUARI_ { get; set; }

    /// <summary>
    /// ORIGEN
    /// </summary>
    public string ORIGEN_ { get; set; }

    /// <summary>
    /// MODELO
    /// </summary>
    public string MODELO_ { get; set; }

    /// <summary>
    /// TIPO
    /// </summary>
    public string TIPO_ { get; set; }

    /// <summary>
    /// ACCION
    /// </summary>
    public string ACCION_ { get; set; }

    /// <summary>
    /// REVIERTE
    /// </summary>
    public int REVIERTE_ { get; set; }

    /// <summary>
    /// REVERTIDO
    /// </summary>
    public int REVERTIDO_ { get; set; }

    /// <summary>
    /// CASO
    /// </summary>
    public string CASOUS_ { get; set; }

    /// <summary>
    /// NUMIMP
    /// </summary>
    public int NUMIMP_ { get; set; }

    /// <summary>
    /// TITULO
    /// </summary>
    public string TITULO_ { get; set; }

    /// <summary>
    /// CAMPOS
    /// </summary>
    public string CAMPOS_ { get; set; }

    /// <summary>
    /// PROVEED
    /// </summary>
    public string PROVEED_ { get; set; }

    /// <summary>
    /// RUBRO
    /// </summary>
    public short RUBRO_ { get; set; }

    /// <summary>
    /// PEDIDO
    /// </summary>
    public string PEDIDO_ { get; set; }

    /// <summary>
    /// CHARLA
    /// </summary>
    public string CHARLA_ { get; set; }

    /// <summary>
    /// BORRADOR
    /// </summary>
    public string BORRADOR_ { get; set; }

    /// <summary>
    /// CANTID
    /// </summary>
    public int CANTID_ { get; set; }

    /// <summary>
    /// DEPURA
    /// </summary>
    public DateTime DEPURA_ { get; set; }



    /// <summary>
    /// Rebuilds the table as one row holding the current property values. Clearing first keeps the
    /// NUMERO_ primary key from clashing with a row left by an earlier call.
    /// </summary>
    public override void SetTable()
    {
        Rows.Clear();
        DataRow dr = NewRow();
        dr[d.NUMERO_] = this.NUMERO_;
        dr[d.FECHA_] = this.FECHA_;
        // Each string goes through FuncionesComunes.Left with the same number as its column's
        // MaxLength in Nueva: 16 here and 10000 for PEDIDO_. DataTable rejects a longer string in
        // such a column, so a change to either number has to be made to both.
        dr[d.HORA_] = FuncionesComunes.Left(this.HORA_, 16);
        dr[d.USUARI_] = this.USUARI_;
        dr[d.ORIGEN_] = FuncionesComunes.Left(this.ORIGEN_, 10);
        dr[d.MODELO_] = FuncionesComunes.Left(this.MODELO_, 60);
        dr[d.TIPO_] = FuncionesComunes.Left(this.TIPO_, 20);
        dr[d.ACCION_] = FuncionesComunes.Left(this.ACCION_, 10);
        dr[d.REVIERTE_] = this.REVIERTE_;
        dr[d.REVERTIDO_] = this.REVERTIDO_;
        dr[d.CASOUS_] = FuncionesComunes.Left(this.CASOUS_, 10);
        dr[d.NUMIMP_] = this.NUMIMP_;
        dr[d.TITULO_] = FuncionesComunes.Left(this.TITULO_, 120);
        dr[d.CAMPOS_] = FuncionesComunes.Left(this.CAMPOS_, 250);
        dr[d.PROVEED_] = FuncionesComunes.Left(this.PROVEED_, 40);
        dr[d.RUBRO_] = this.RUBRO_;
        dr[d.PEDIDO_] = FuncionesComunes.Left(this.PEDIDO_, 10000);
        dr[d.CHARLA_] = FuncionesComunes.Left(this.CHARLA_, 40);
        dr[d.BORRADOR_] = FuncionesComunes.Left(this.BORRADOR_, 40);
        dr[d.CANTID_] = this.CANTID_;
        dr[d.DEPURA_] = this.DEPURA_;

        // Constraints are checked when the row is added. SetTable has no catch, so a failure here
        // reaches the caller.
        Rows.Add(dr);
    }

    /// <summary>
    /// Loads the properties from r, or from this table's first row when r is null. Each cell is
    /// converted with the FuncionesComunes NN helper that matches the property's type.
    /// </summary>
    public override void SetProperty(DataRow r)
    {
        // Any exception is swallowed. With r null and no rows, Rows[0] throws before anything
        // changes. A failure on a later column leaves the properties before it updated and the
        // rest at their old values, and the caller gets no sign of it.
        try
        {
            if (r == null) { r = Rows[0]; }
            this.NUMERO_ = FuncionesComunes.NNInt32(r[d.NUMERO_]);
            this.FECHA_ = FuncionesComunes.NNDateTime(r[d.FECHA_]);
            this.HORA_ = FuncionesComunes.NNString(r[d.HORA_]);
            this.USUARI_ = FuncionesComunes.NNInt16(r[d.USUARI_]);
            this.ORIGEN_ = FuncionesComunes.NNString(r[d.ORIGEN_]);
            this.MODELO_ = FuncionesComunes.NNString(r[d.MODELO_]);
            this.TIPO_ = FuncionesComunes.NNString(r[d.TIPO_]);
            this.ACCION_ = FuncionesComunes.NNString(r[d.ACCION_]);
            this.REVIERTE_ = FuncionesComunes.NNInt32(r[d.REVIERTE_]);
            this.REVERTIDO_ = FuncionesComunes.NNInt32(r[d.REVERTIDO_]);
            this.CASOUS_ = FuncionesComunes.NNString(r[d.CASOUS_]);
            this.NUMIMP_ = FuncionesComunes.NNInt32(r[d.NUMIMP_]);
            this.TITULO_ = FuncionesComunes.NNString(r[d.TITULO_]);
            this.CAMPOS_ = FuncionesComunes.NNString(r[d.CAMPOS_]);
            this.PROVEED_ = FuncionesComunes.NNString(r[d.PROVEED_]);
            this.RUBRO_ = FuncionesComunes.NNInt16(r[d.RUBRO_]);
            this.PEDIDO_ = FuncionesComunes.NNString(r[d.PEDIDO_]);
            this.CHARLA_ = FuncionesComunes.NNString(r[d.CHARLA_]);
            this.BORRADOR_ = FuncionesComunes.NNString(r[d.BORRADOR_]);
            this.CANTID_ = FuncionesComunes.NNInt32(r[d.CANTID_]);
            this.DEPURA_ = FuncionesComunes.NNDateTime(r[d.DEPURA_]);

        }
        catch (Exception) { }

    }

    /// <summary>
    /// Builds the schema at once, so SetTable can be called on a new instance. The Entorno is
    /// passed to the base class.
    /// </summary>
    public VERSIONES(Entorno ENr) : base(ENr)
    {
        Nueva();
    }

    /// <summary>
    /// Adds the columns in a fixed order. It must run once per instance, because adding an existing
    /// column name or extended property key a second time throws.
    /// </summary>
    private void Nueva()
    {
        TableName = d.VERSIONES;
        DataColumn c;

        // Columns with AllowDBNull false, like this one, are never left empty by SetTable, because
        // it assigns every column from a property.
        c = Columns.Add(d.NUMERO_, Type.GetType(d.Int32));
        c.Caption = d.Numero;
        c.AllowDBNull = false;

        c = Columns.Add(d.FECHA_, Type.GetType(d.DateTime_));
        c.Caption = d.Fecha;
        c.AllowDBNull = false;

        c = Columns.Add(d.HORA_, Type.GetType(d.String));
        c.Caption = d.Hora;
        c.MaxLength = 16;
        HORA_ = d.vacio;

        c = Columns.Add(d.USUARI_, Type.GetType(d.Int16));
        c.Caption = d.Usuario;
        c.AllowDBNull = false;

        c = Columns.Add(d.ORIGEN_, Type.GetType(d.String));
        c.Caption = d.Origen;
        c.MaxLength = 10;
        this.ORIGEN_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.MODELO_, Type.GetType(d.String));
        c.Caption = d.Modelo;
        c.MaxLength = 60;
        MODELO_ = d.vacio;

        c = Columns.Add(d.TIPO_, Type.GetType(d.String));
        c.Caption = d.Tipo_Movimiento;
        c.MaxLength = 20;
        TIPO_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.ACCION_, Type.GetType(d.String));
        c.Caption = d.Accion;
        c.MaxLength = 10;
        ACCION_ = d.vacio;
        c.AllowDBNull = false;

        // REVIERTE_ and REVERTIDO_ allow DBNull. SetTable still writes their int properties, so a
        // row it builds holds 0 rather than DBNull when they are unset.
        c = Columns.Add(d.REVIERTE_, Type.GetType(d.Int32));
        c.Caption = d.Revierte;

        c = Columns.Add(d.REVERTIDO_, Type.GetType(d.Int32));
        c.Caption = d.Revertido;

        c = Columns.Add(d.CASOUS_, Type.GetType(d.String));
        c.Caption = d.Caso_Usado;
        c.MaxLength = 10;
        this.CASOUS_ = d.vacio;

        c = Columns.Add(d.NUMIMP_, Type.GetType(d.Int32));
        c.Caption = d.Numero_Impresion;

        c = Columns.Add(d.TITULO_, Type.GetType(d.String));
        c.Caption = d.Titulo;
        c.MaxLength = 120;
        TITULO_ = d.vacio;
        c.AllowDBNull = false;

        c = Columns.Add(d.CAMPOS_, Type.GetType(d.String));
        c.Caption = d.Campos;
        c.MaxLength = 250;
        CAMPOS_ = d.vacio;

        c = Columns.Add(d.PROVEED_, Type.GetType(d.String));
        c.Caption = d.Proveedor;
        c.MaxLength = 40;
        this.PROVEED_ = d.vacio;

        c = Columns.Add(d.RUBRO_, Type.GetType(d.Int16));
        c.Caption = d.Rubro_Socio;

        c = Columns.Add(d.PEDIDO_, Type.GetType(d.String));
        c.Caption = d.Pedido;
        c.MaxLength = 10000;
        this.PEDIDO_ = d.vacio;

        c = Columns.Add(d.CHARLA_, Type.GetType(d.String));
        c.Caption = d.Charla;
        c.MaxLength = 40;
        this.CHARLA_ = d.vacio;

        c = Columns.Add(d.BORRADOR_, Type.GetType(d.String));
        c.Caption = d.Borrador;
        c.MaxLength = 40;
        this.BORRADOR_ = d.vacio;

        c = Columns.Add(d.CANTID_, Type.GetType(d.Int32));
        c.Caption = d.Cantidad;
        c.AllowDBNull = false;

        c = Columns.Add(d.DEPURA_, Type.GetType(d.DateTime_));
        c.Caption = d.Depura;

        // NUMERO_ alone is the key, so each number can appear in only one row.
        PrimaryKey = new DataColumn[] { Columns[d.NUMERO_] };
        // Adds metadata to the USUARI_ column under key d.LIGAR, with the column name d.NUMERO_ as
        // its value. DataTable itself does not act on extended properties.
        Columns[d.USUARI_].ExtendedProperties.Add(d.LIGAR, d.NUMERO_);

    }


}
