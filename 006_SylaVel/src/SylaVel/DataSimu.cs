/*
 * Defines five record classes; each keeps one record's fields as properties and mirrors them into
 * a single-row table whose columns are described by CAMPOS metadata. The constructor passes the
 * Entorno to Tabla and then calls Nueva. Nueva names the table from TABLAS, adds typed columns
 * with captions, length limits and null rules, makes NUMERO_ the primary key and tags some columns
 * with extended properties. SetTable copies the properties into a fresh row after clearing all
 * existing rows. SetProperty copies a given row, or the first row when passed null, back into the
 * properties. The string widths passed to FuncionesComunes.Left in SetTable repeat the MaxLength
 * values set in Nueva, so each pair must change together.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using SqlKata;
using Dapper;

using Comunes; 

namespace SylaVel
{
    // -------------------------
    //  TABLA: FAE_SIMUL
    // -------------------------
    public class FAE_SIMUL : Tabla
    {
        // PK
        public int NUMERO_ { get; set; }
        // Datos
        public string NOMBRE_ { get; set; }
        public DateTime FECHA_ { get; set; }
        public int CABEZA_ { get; set; }
        public decimal PESPRO_ { get; set; }
        public string MODCOM_ { get; set; }
        /// <summary>
        /// PARJSON_ and RESJSON_ map to columns whose MaxLength is int.MaxValue, so the Left call
        /// in SetTable sets no practical width for them, while NOMBRE_ is held to 60 characters and
        /// MODCOM_ to 1.
        /// </summary>
        public string PARJSON_ { get; set; }
        public decimal MERC1_ { get; set; }
        public decimal MERCUA_ { get; set; }
        public decimal MERPRO_ { get; set; }
        public string RESJSON_ { get; set; }
        // Auditoría
        public short USUCAR_ { get; set; }
        /// <summary>
        /// The FECCAR_ column rejects DBNull but the USUCAR_ column accepts it; SetTable writes
        /// both anyway, so USUCAR_ left unset is stored as 0.
        /// </summary>
        public DateTime FECCAR_ { get; set; }

        /// <summary>
        /// Rows.Clear runs first, so after this call the table holds exactly one row built from the
        /// current properties; a table that held five loaded rows ends with one. Every column gets
        /// the property value and never DBNull, so an unset FECHA_ goes in as default(DateTime) and
        /// an unset CABEZA_ as 0.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow row = NewRow();

            row[CAMPOS.NUMERO_.Name] = NUMERO_;
            // The width 60 equals NOMBRE_'s MaxLength in Nueva; a DataColumn throws when assigned
            // a string longer than its MaxLength, so changing one number without the other makes
            // this assignment fail.
            row[CAMPOS.NOMBRE_.Name] = FuncionesComunes.Left(NOMBRE_, 60);
            row[CAMPOS.FECHA_.Name] = FECHA_;
            row[CAMPOS.CABEZA_.Name] = CABEZA_;
            row[CAMPOS.PESPRO_.Name] = PESPRO_;
            row[CAMPOS.MODCOM_.Name] = FuncionesComunes.Left(MODCOM_, 1);
            row[CAMPOS.PARJSON_.Name] = FuncionesComunes.Left(PARJSON_, int.MaxValue);
            row[CAMPOS.MERC1_.Name] = MERC1_;
            row[CAMPOS.MERCUA_.Name] = MERCUA_;
            row[CAMPOS.MERPRO_.Name] = MERPRO_;
            row[CAMPOS.RESJSON_.Name] = FuncionesComunes.Left(RESJSON_, int.MaxValue);
            row[CAMPOS.USUCAR_.Name] = USUCAR_;
            row[CAMPOS.FECCAR_.Name] = FECCAR_;

            // Rows.Add enforces the constraints set up in Nueva, that is the non-null columns and
            // the NUMERO_ key; because the table was just cleared, the key cannot clash with
            // another row.
            Rows.Add(row);
        }

        /// <summary>
        /// Passing a row reads that row; passing null reads the table's first row, so SetTable
        /// followed by SetProperty(null) loads the same values back. Each column goes through the
        /// FuncionesComunes NN converter that matches the property's type, for example NNInt16 for
        /// the short USUCAR_.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            // Any exception is swallowed with no report; a failure partway leaves the properties
            // assigned before it updated and the rest unchanged.
            try
            {
                // On an empty table, Rows[0] throws before any assignment, so with r null every
                // property keeps its previous value.
                if (r == null) r = Rows[0];

                NUMERO_ = FuncionesComunes.NNInt32(r[CAMPOS.NUMERO_.Name]);
                NOMBRE_ = FuncionesComunes.NNString(r[CAMPOS.NOMBRE_.Name]);
                FECHA_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECHA_.Name]);
                CABEZA_ = FuncionesComunes.NNInt32(r[CAMPOS.CABEZA_.Name]);
                PESPRO_ = FuncionesComunes.NNDecimal(r[CAMPOS.PESPRO_.Name]);
                MODCOM_ = FuncionesComunes.NNString(r[CAMPOS.MODCOM_.Name]);
                PARJSON_ = FuncionesComunes.NNString(r[CAMPOS.PARJSON_.Name]);
                MERC1_ = FuncionesComunes.NNDecimal(r[CAMPOS.MERC1_.Name]);
                MERCUA_ = FuncionesComunes.NNDecimal(r[CAMPOS.MERCUA_.Name]);
                MERPRO_ = FuncionesComunes.NNDecimal(r[CAMPOS.MERPRO_.Name]);
                RESJSON_ = FuncionesComunes.NNString(r[CAMPOS.RESJSON_.Name]);
                USUCAR_ = FuncionesComunes.NNInt16(r[CAMPOS.USUCAR_.Name]);
                FECCAR_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECCAR_.Name]);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The base constructor receives ENr before Nueva builds the schema, so every new instance
        /// already has its columns when SetTable or SetProperty address them by name.
        /// </summary>
        public FAE_SIMUL(Entorno ENr) : base(ENr)
        {
            Nueva();
        }

        /// <summary>
        /// Column types come from Type.GetType on the CAMPOS TypeName strings, so each column's
        /// runtime type follows CAMPOS rather than the property declared above. String properties
        /// are set to an empty string next to their columns, so a fresh object starts with ""
        /// rather than null.
        /// </summary>
        private void Nueva()
        {
            TableName = TABLAS.FAE_SIMUL_;

            DataColumn dc = Columns.Add(CAMPOS.NUMERO_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.NUMERO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.NOMBRE_.Name, Type.GetType(CAMPOS.NOMBRE_.TypeName));
            dc.Caption = CAMPOS.NOMBRE_.Caption; dc.MaxLength = 60; NOMBRE_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.FECHA_.Name, Type.GetType(CAMPOS.FECHA_.TypeName));
            dc.Caption = CAMPOS.FECHA_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.CABEZA_.Name, Type.GetType(CAMPOS.CABEZA_.TypeName));
            // CABEZA_, PESPRO_ and the three MER columns keep the default AllowDBNull of true, yet
            // SetTable never writes DBNull into them.
            dc.Caption = CAMPOS.CABEZA_.Caption;

            dc = Columns.Add(CAMPOS.PESPRO_.Name, Type.GetType(CAMPOS.PESPRO_.TypeName));
            dc.Caption = CAMPOS.PESPRO_.Caption;

            dc = Columns.Add(CAMPOS.MODCOM_.Name, Type.GetType(CAMPOS.MODCOM_.TypeName));
            dc.Caption = CAMPOS.MODCOM_.Caption; dc.MaxLength = 1; MODCOM_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.PARJSON_.Name, Type.GetType(CAMPOS.PARJSON_.TypeName));
            dc.Caption = CAMPOS.PARJSON_.Caption; dc.MaxLength = int.MaxValue; PARJSON_ = "";

            dc = Columns.Add(CAMPOS.MERC1_.Name, Type.GetType(CAMPOS.MERC1_.TypeName));
            dc.Caption = CAMPOS.MERC1_.Caption;

            dc = Columns.Add(CAMPOS.MERCUA_.Name, Type.GetType(CAMPOS.MERCUA_.TypeName));
            dc.Caption = CAMPOS.MERCUA_.Caption;

            dc = Columns.Add(CAMPOS.MERPRO_.Name, Type.GetType(CAMPOS.MERPRO_.TypeName));
            dc.Caption = CAMPOS.MERPRO_.Caption;

            dc = Columns.Add(CAMPOS.RESJSON_.Name, Type.GetType(CAMPOS.RESJSON_.TypeName));
            dc.Caption = CAMPOS.RESJSON_.Caption; dc.MaxLength = int.MaxValue; RESJSON_ = "";

            dc = Columns.Add(CAMPOS.USUCAR_.Name, Type.GetType(CAMPOS.USUCAR_.TypeName));
            dc.Caption = CAMPOS.USUCAR_.Caption;

            dc = Columns.Add(CAMPOS.FECCAR_.Name, Type.GetType(CAMPOS.FECCAR_.TypeName));
            dc.Caption = CAMPOS.FECCAR_.Caption; dc.AllowDBNull = false;

            // Making NUMERO_ the primary key also makes that column unique and non-null, so two
            // rows with the same NUMERO_ cannot sit in this table together.
            DataColumn[] l = { this.Columns[CAMPOS.NUMERO_.Name] };
            this.PrimaryKey = l;

            // The USUCAR_ column gets an extended property keyed by CAMPOS.TABNAME's name that
            // holds NUMERO_'s column name. ExtendedProperties.Add throws when the key is already
            // present on the column, so Nueva must run only once per instance.
            this.Columns[CAMPOS.USUCAR_.Name].ExtendedProperties.Add(CAMPOS.TABNAME.Name, CAMPOS.NUMERO_.Name);
        }
    }

    // -------------------------
    //  TABLA: FAE_TROPAS
    // -------------------------
    public class FAE_TROPAS : Tabla
    {
        // PK
        public int NUMERO_ { get; set; }
        // Datos
        public int FAENA_ { get; set; }
        /// <summary>
        /// SERIE_ and TROPA_ are limited to 15 characters, matching their Left widths in SetTable;
        /// among the data columns only FAENA_ rejects DBNull.
        /// </summary>
        public string SERIE_ { get; set; }
        public string TROPA_ { get; set; }
        public int PRODUC_ { get; set; }
        public int CABEZA_ { get; set; }
        public decimal KGVIVO_ { get; set; }

        /// <summary>
        /// The same single-row rule holds here: clearing first means a set of loaded rows is
        /// replaced by one row made from the seven properties.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow row = NewRow();

            row[CAMPOS.NUMERO_.Name] = NUMERO_;
            row[CAMPOS.FAENA_.Name] = FAENA_;
            row[CAMPOS.SERIE_.Name] = FuncionesComunes.Left(SERIE_, 15);
            row[CAMPOS.TROPA_.Name] = FuncionesComunes.Left(TROPA_, 15);
            row[CAMPOS.PRODUC_.Name] = PRODUC_;
            row[CAMPOS.CABEZA_.Name] = CABEZA_;
            row[CAMPOS.KGVIVO_.Name] = KGVIVO_;

            // Adding the row checks that NUMERO_ and FAENA_ are non-null and that SERIE_ and
            // TROPA_ fit in 15 characters.
            Rows.Add(row);
        }

        /// <summary>
        /// Reads the given row, or row 0 when r is null, into the seven properties; any exception,
        /// such as from an empty table, ends the copy silently.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null) r = Rows[0];

                NUMERO_ = FuncionesComunes.NNInt32(r[CAMPOS.NUMERO_.Name]);
                FAENA_ = FuncionesComunes.NNInt32(r[CAMPOS.FAENA_.Name]);
                SERIE_ = FuncionesComunes.NNString(r[CAMPOS.SERIE_.Name]);
                TROPA_ = FuncionesComunes.NNString(r[CAMPOS.TROPA_.Name]);
                PRODUC_ = FuncionesComunes.NNInt32(r[CAMPOS.PRODUC_.Name]);
                CABEZA_ = FuncionesComunes.NNInt32(r[CAMPOS.CABEZA_.Name]);
                KGVIVO_ = FuncionesComunes.NNDecimal(r[CAMPOS.KGVIVO_.Name]);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The schema is built right after the base constructor, so the column names used by
        /// SetTable exist from the start.
        /// </summary>
        public FAE_TROPAS(Entorno ENr) : base(ENr)
        {
            Nueva();
        }

        /// <summary>
        /// The columns are added in the same order as the properties; SetTable and SetProperty
        /// address them by name, so that order does not affect them.
        /// </summary>
        private void Nueva()
        {
            TableName = TABLAS.FAE_TROPAS_;

            DataColumn dc = Columns.Add(CAMPOS.NUMERO_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.NUMERO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.FAENA_.Name, Type.GetType(CAMPOS.FAENA_.TypeName));
            dc.Caption = CAMPOS.FAENA_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.SERIE_.Name, Type.GetType(CAMPOS.SERIE_.TypeName));
            dc.Caption = CAMPOS.SERIE_.Caption; dc.MaxLength = 15; SERIE_ = "";

            dc = Columns.Add(CAMPOS.TROPA_.Name, Type.GetType(CAMPOS.TROPA_.TypeName));
            dc.Caption = CAMPOS.TROPA_.Caption; dc.MaxLength = 15; TROPA_ = "";

            dc = Columns.Add(CAMPOS.PRODUC_.Name, Type.GetType(CAMPOS.PRODUC_.TypeName));
            dc.Caption = CAMPOS.PRODUC_.Caption;

            dc = Columns.Add(CAMPOS.CABEZA_.Name, Type.GetType(CAMPOS.CABEZA_.TypeName));
            dc.Caption = CAMPOS.CABEZA_.Caption;

            dc = Columns.Add(CAMPOS.KGVIVO_.Name, Type.GetType(CAMPOS.KGVIVO_.TypeName));
            dc.Caption = CAMPOS.KGVIVO_.Caption;

            DataColumn[] l = { this.Columns[CAMPOS.NUMERO_.Name] };
            this.PrimaryKey = l;

            // FAENA_ is tagged under CAMPOS.TABFAE_'s name with NUMERO_, and PRODUC_ under
            // CAMPOS.TABPROD_'s name with CODPRO_; the tags sit on different columns, so neither
            // Add collides with the other.
            this.Columns[CAMPOS.FAENA_.Name].ExtendedProperties.Add(CAMPOS.TABFAE_.Name, CAMPOS.NUMERO_.Name);
            this.Columns[CAMPOS.PRODUC_.Name].ExtendedProperties.Add(CAMPOS.TABPROD_.Name, CAMPOS.CODPRO_.Name);
        }
    }

    // ---------------------------
    //  TABLA: FAE_SUC_PARAM
    // ---------------------------
    public class FAE_SUC_PARAM : Tabla
    {
        /// <summary>
        /// This table has no audit columns. Besides NUMERO_, the columns that reject DBNull are
        /// DEPOSI_ and the one-character TIPDES_, TIPCOB_, TRACAR_, ESVIRT_ and ACTIVO_.
        /// </summary>
        public int NUMERO_ { get; set; }
        public short DEPOSI_ { get; set; }
        public string CODSUC_ { get; set; }
        public string MARCA_ { get; set; }
        public string ZONA_ { get; set; }
        public string TIPDES_ { get; set; }
        public string TIPCOB_ { get; set; }
        /// <summary>
        /// PREKM_, PREKG_ and DISTAN_ are decimals whose columns allow DBNull, but SetTable writes
        /// 0 for any of them left unset.
        /// </summary>
        public decimal PREKM_ { get; set; }
        public decimal PREKG_ { get; set; }
        public decimal DISTAN_ { get; set; }
        public string TRACAR_ { get; set; }
        public string ESVIRT_ { get; set; }
        public string ACTIVO_ { get; set; }

        /// <summary>
        /// Widths here are 6 for CODSUC_, 30 for MARCA_ and ZONA_ and 1 for each flag column, each
        /// equal to the MaxLength in Nueva. The clear-then-add order again leaves exactly one row.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow row = NewRow();

            row[CAMPOS.NUMERO_.Name] = NUMERO_;
            row[CAMPOS.DEPOSI_.Name] = DEPOSI_;
            row[CAMPOS.CODSUC_.Name] = FuncionesComunes.Left(CODSUC_, 6);
            row[CAMPOS.MARCA_.Name] = FuncionesComunes.Left(MARCA_, 30);
            row[CAMPOS.ZONA_.Name] = FuncionesComunes.Left(ZONA_, 30);
            row[CAMPOS.TIPDES_.Name] = FuncionesComunes.Left(TIPDES_, 1);
            row[CAMPOS.TIPCOB_.Name] = FuncionesComunes.Left(TIPCOB_, 1);
            row[CAMPOS.PREKM_.Name] = PREKM_;
            row[CAMPOS.PREKG_.Name] = PREKG_;
            row[CAMPOS.DISTAN_.Name] = DISTAN_;
            row[CAMPOS.TRACAR_.Name] = FuncionesComunes.Left(TRACAR_, 1);
            row[CAMPOS.ESVIRT_.Name] = FuncionesComunes.Left(ESVIRT_, 1);
            row[CAMPOS.ACTIVO_.Name] = FuncionesComunes.Left(ACTIVO_, 1);

            Rows.Add(row);
        }

        /// <summary>
        /// DEPOSI_ is read with NNInt16 to fit its short property, while NUMERO_ uses NNInt32. With
        /// r null and no rows, the swallowed exception leaves every property as it was.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null) r = Rows[0];

                NUMERO_ = FuncionesComunes.NNInt32(r[CAMPOS.NUMERO_.Name]);
                DEPOSI_ = FuncionesComunes.NNInt16(r[CAMPOS.DEPOSI_.Name]);
                CODSUC_ = FuncionesComunes.NNString(r[CAMPOS.CODSUC_.Name]);
                MARCA_ = FuncionesComunes.NNString(r[CAMPOS.MARCA_.Name]);
                ZONA_ = FuncionesComunes.NNString(r[CAMPOS.ZONA_.Name]);
                TIPDES_ = FuncionesComunes.NNString(r[CAMPOS.TIPDES_.Name]);
                TIPCOB_ = FuncionesComunes.NNString(r[CAMPOS.TIPCOB_.Name]);
                PREKM_ = FuncionesComunes.NNDecimal(r[CAMPOS.PREKM_.Name]);
                PREKG_ = FuncionesComunes.NNDecimal(r[CAMPOS.PREKG_.Name]);
                DISTAN_ = FuncionesComunes.NNDecimal(r[CAMPOS.DISTAN_.Name]);
                TRACAR_ = FuncionesComunes.NNString(r[CAMPOS.TRACAR_.Name]);
                ESVIRT_ = FuncionesComunes.NNString(r[CAMPOS.ESVIRT_.Name]);
                ACTIVO_ = FuncionesComunes.NNString(r[CAMPOS.ACTIVO_.Name]);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Nueva runs after the base constructor, so a new instance has its thirteen columns and
        /// its key before any other call.
        /// </summary>
        public FAE_SUC_PARAM(Entorno ENr) : base(ENr)
        {
            Nueva();
        }

        /// <summary>
        /// Five string properties are initialised to an empty string here, next to their
        /// one-character columns, so a fresh object passes "" rather than null to Left in SetTable.
        /// </summary>
        private void Nueva()
        {
            TableName = TABLAS.FAE_SUC_PARAM_;

            DataColumn dc = Columns.Add(CAMPOS.NUMERO_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.NUMERO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.DEPOSI_.Name, Type.GetType(CAMPOS.DEPOSI_.TypeName));
            dc.Caption = CAMPOS.DEPOSI_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.CODSUC_.Name, Type.GetType(CAMPOS.CODSUC_.TypeName));
            dc.Caption = CAMPOS.CODSUC_.Caption; dc.MaxLength = 6; CODSUC_ = "";

            dc = Columns.Add(CAMPOS.MARCA_.Name, Type.GetType(CAMPOS.MARCA_.TypeName));
            dc.Caption = CAMPOS.MARCA_.Caption; dc.MaxLength = 30; MARCA_ = "";

            dc = Columns.Add(CAMPOS.ZONA_.Name, Type.GetType(CAMPOS.ZONA_.TypeName));
            dc.Caption = CAMPOS.ZONA_.Caption; dc.MaxLength = 30; ZONA_ = "";

            dc = Columns.Add(CAMPOS.TIPDES_.Name, Type.GetType(CAMPOS.TIPDES_.TypeName));
            dc.Caption = CAMPOS.TIPDES_.Caption; dc.MaxLength = 1; TIPDES_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.TIPCOB_.Name, Type.GetType(CAMPOS.TIPCOB_.TypeName));
            dc.Caption = CAMPOS.TIPCOB_.Caption; dc.MaxLength = 1; TIPCOB_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.PREKM_.Name, Type.GetType(CAMPOS.PREKM_.TypeName));
            dc.Caption = CAMPOS.PREKM_.Caption;

            dc = Columns.Add(CAMPOS.PREKG_.Name, Type.GetType(CAMPOS.PREKG_.TypeName));
            dc.Caption = CAMPOS.PREKG_.Caption;

            dc = Columns.Add(CAMPOS.DISTAN_.Name, Type.GetType(CAMPOS.DISTAN_.TypeName));
            dc.Caption = CAMPOS.DISTAN_.Caption;

            dc = Columns.Add(CAMPOS.TRACAR_.Name, Type.GetType(CAMPOS.TRACAR_.TypeName));
            dc.Caption = CAMPOS.TRACAR_.Caption; dc.MaxLength = 1; TRACAR_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.ESVIRT_.Name, Type.GetType(CAMPOS.ESVIRT_.TypeName));
            dc.Caption = CAMPOS.ESVIRT_.Caption; dc.MaxLength = 1; ESVIRT_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.ACTIVO_.Name, Type.GetType(CAMPOS.ACTIVO_.TypeName));
            dc.Caption = CAMPOS.ACTIVO_.Caption; dc.MaxLength = 1; ACTIVO_ = ""; dc.AllowDBNull = false;

            DataColumn[] l = { this.Columns[CAMPOS.NUMERO_.Name] };
            this.PrimaryKey = l;

            // Only DEPOSI_ carries an extended property here, keyed by CAMPOS.TABPRIM_'s name with
            // NUMERO_'s column name as value.
            this.Columns[CAMPOS.DEPOSI_.Name].ExtendedProperties.Add(CAMPOS.TABPRIM_.Name, CAMPOS.NUMERO_.Name);
        }
    }

    // -------------------------
    //  TABLA: FAE_SEMANAS
    // -------------------------
    public class FAE_SEMANAS : Tabla
    {
        // PK
        public int NUMERO_ { get; set; }
        // Datos
        public short ANIO_ { get; set; }
        /// <summary>
        /// ANIO_, SEMANA_, FECDES_, FECHAS_ and the one-character ESTADO_ reject DBNull, while the
        /// FECCIE_, USUCIE_ and OBSERV_ columns accept it.
        /// </summary>
        public short SEMANA_ { get; set; }
        public DateTime FECDES_ { get; set; }
        public DateTime FECHAS_ { get; set; }
        public string ESTADO_ { get; set; }
        /// <summary>
        /// Because SetTable always writes FECCIE_ and USUCIE_, a row it builds with these two never
        /// set holds default(DateTime) and 0 rather than DBNull.
        /// </summary>
        public DateTime FECCIE_ { get; set; }
        public short USUCIE_ { get; set; }
        public string OBSERV_ { get; set; }
        // Auditoría
        public short USUCAR_ { get; set; }
        public DateTime FECCAR_ { get; set; }

        /// <summary>
        /// Rows.Clear comes first, so calling this twice still leaves a single row that holds the
        /// second call's values.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow row = NewRow();

            row[CAMPOS.NUMERO_.Name] = NUMERO_;
            row[CAMPOS.ANIO_.Name] = ANIO_;
            row[CAMPOS.SEMANA_.Name] = SEMANA_;
            row[CAMPOS.FECDES_.Name] = FECDES_;
            row[CAMPOS.FECHAS_.Name] = FECHAS_;
            row[CAMPOS.ESTADO_.Name] = FuncionesComunes.Left(ESTADO_, 1);
            row[CAMPOS.FECCIE_.Name] = FECCIE_;
            row[CAMPOS.USUCIE_.Name] = USUCIE_;
            // OBSERV_ is unbounded: its column MaxLength and the Left width are both int.MaxValue.
            row[CAMPOS.OBSERV_.Name] = FuncionesComunes.Left(OBSERV_, int.MaxValue);
            row[CAMPOS.USUCAR_.Name] = USUCAR_;
            row[CAMPOS.FECCAR_.Name] = FECCAR_;

            Rows.Add(row);
        }

        /// <summary>
        /// The given row, or row 0 when r is null, is copied field by field; ANIO_, SEMANA_,
        /// USUCIE_ and USUCAR_ use NNInt16 to fit their short properties.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null) r = Rows[0];

                NUMERO_ = FuncionesComunes.NNInt32(r[CAMPOS.NUMERO_.Name]);
                ANIO_ = FuncionesComunes.NNInt16(r[CAMPOS.ANIO_.Name]);
                SEMANA_ = FuncionesComunes.NNInt16(r[CAMPOS.SEMANA_.Name]);
                FECDES_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECDES_.Name]);
                FECHAS_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECHAS_.Name]);
                ESTADO_ = FuncionesComunes.NNString(r[CAMPOS.ESTADO_.Name]);
                FECCIE_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECCIE_.Name]);
                USUCIE_ = FuncionesComunes.NNInt16(r[CAMPOS.USUCIE_.Name]);
                OBSERV_ = FuncionesComunes.NNString(r[CAMPOS.OBSERV_.Name]);
                USUCAR_ = FuncionesComunes.NNInt16(r[CAMPOS.USUCAR_.Name]);
                FECCAR_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECCAR_.Name]);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The base receives ENr first; Nueva then defines the eleven columns and the NUMERO_ key.
        /// </summary>
        public FAE_SEMANAS(Entorno ENr) : base(ENr)
        {
            Nueva();
        }

        /// <summary>
        /// Only ESTADO_ and OBSERV_ get an empty-string default here; the dates stay at
        /// default(DateTime) until set.
        /// </summary>
        private void Nueva()
        {
            TableName = TABLAS.FAE_SEMANAS_;

            DataColumn dc = Columns.Add(CAMPOS.NUMERO_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.NUMERO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.ANIO_.Name, Type.GetType(CAMPOS.ANIO_.TypeName));
            dc.Caption = CAMPOS.ANIO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.SEMANA_.Name, Type.GetType(CAMPOS.SEMANA_.TypeName));
            dc.Caption = CAMPOS.SEMANA_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.FECDES_.Name, Type.GetType(CAMPOS.FECDES_.TypeName));
            dc.Caption = CAMPOS.FECDES_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.FECHAS_.Name, Type.GetType(CAMPOS.FECHAS_.TypeName));
            dc.Caption = CAMPOS.FECHAS_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.ESTADO_.Name, Type.GetType(CAMPOS.ESTADO_.TypeName));
            dc.Caption = CAMPOS.ESTADO_.Caption; dc.MaxLength = 1; ESTADO_ = ""; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.FECCIE_.Name, Type.GetType(CAMPOS.FECCIE_.TypeName));
            dc.Caption = CAMPOS.FECCIE_.Caption;

            dc = Columns.Add(CAMPOS.USUCIE_.Name, Type.GetType(CAMPOS.USUCIE_.TypeName));
            dc.Caption = CAMPOS.USUCIE_.Caption;

            dc = Columns.Add(CAMPOS.OBSERV_.Name, Type.GetType(CAMPOS.OBSERV_.TypeName));
            dc.Caption = CAMPOS.OBSERV_.Caption; dc.MaxLength = int.MaxValue; OBSERV_ = "";

            dc = Columns.Add(CAMPOS.USUCAR_.Name, Type.GetType(CAMPOS.USUCAR_.TypeName));
            dc.Caption = CAMPOS.USUCAR_.Caption;

            dc = Columns.Add(CAMPOS.FECCAR_.Name, Type.GetType(CAMPOS.FECCAR_.TypeName));
            dc.Caption = CAMPOS.FECCAR_.Caption; dc.AllowDBNull = false;

            DataColumn[] l = { this.Columns[CAMPOS.NUMERO_.Name] };
            this.PrimaryKey = l;

            // USUCAR_ and USUCIE_ both get an extended property under CAMPOS.TABNAME's name
            // pointing at NUMERO_. Repeating the key is allowed because each column has its own
            // ExtendedProperties collection.
            this.Columns[CAMPOS.USUCAR_.Name].ExtendedProperties.Add(CAMPOS.TABNAME.Name, CAMPOS.NUMERO_.Name);
            this.Columns[CAMPOS.USUCIE_.Name].ExtendedProperties.Add(CAMPOS.TABNAME.Name, CAMPOS.NUMERO_.Name);
        }
    }

    // -------------------------
    //  TABLA: FAE_STOCK_SEM
    // -------------------------
    public class FAE_STOCK_SEM : Tabla
    {
        // PK
        public int NUMERO_ { get; set; }
        // Datos
        public int SEMANA_ { get; set; }
        /// <summary>
        /// ARTICU_ is limited to 20 characters and CATCOL_ and DEPCAS_ to one; those three columns
        /// accept DBNull, unlike ORDCAS_ and the counters.
        /// </summary>
        public string ARTICU_ { get; set; }
        public string CATCOL_ { get; set; }
        public short ORDCAS_ { get; set; }
        public string DEPCAS_ { get; set; }

        /// <summary>
        /// The five int counters, STKREM_ through SALDO_, all reject DBNull. SetTable copies them
        /// as given and works out none of them from the others.
        /// </summary>
        public int STKREM_ { get; set; }
        public int MEDPRO_ { get; set; }
        public int TOTDIS_ { get; set; }
        public int PEDIDO_ { get; set; }
        public int SALDO_ { get; set; }
        // Auditoría
        public short USUCAR_ { get; set; }
        public DateTime FECCAR_ { get; set; }

        /// <summary>
        /// One row is built from the properties after clearing, with ARTICU_ cut to 20 and the two
        /// flags to 1 by Left.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow row = NewRow();

            row[CAMPOS.NUMERO_.Name] = NUMERO_;
            row[CAMPOS.SEMANA_.Name] = SEMANA_;
            row[CAMPOS.ARTICU_.Name] = FuncionesComunes.Left(ARTICU_, 20);
            row[CAMPOS.CATCOL_.Name] = FuncionesComunes.Left(CATCOL_, 1);
            row[CAMPOS.ORDCAS_.Name] = ORDCAS_;
            row[CAMPOS.DEPCAS_.Name] = FuncionesComunes.Left(DEPCAS_, 1);
            row[CAMPOS.STKREM_.Name] = STKREM_;
            row[CAMPOS.MEDPRO_.Name] = MEDPRO_;
            row[CAMPOS.TOTDIS_.Name] = TOTDIS_;
            row[CAMPOS.PEDIDO_.Name] = PEDIDO_;
            row[CAMPOS.SALDO_.Name] = SALDO_;
            row[CAMPOS.USUCAR_.Name] = USUCAR_;
            row[CAMPOS.FECCAR_.Name] = FECCAR_;

            Rows.Add(row);
        }

        /// <summary>
        /// SEMANA_ here is an int read with NNInt32, while FAE_SEMANAS keeps SEMANA_ as a short
        /// read with NNInt16. Any exception, including Rows[0] on an empty table, is swallowed.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null) r = Rows[0];

                NUMERO_ = FuncionesComunes.NNInt32(r[CAMPOS.NUMERO_.Name]);
                SEMANA_ = FuncionesComunes.NNInt32(r[CAMPOS.SEMANA_.Name]);
                ARTICU_ = FuncionesComunes.NNString(r[CAMPOS.ARTICU_.Name]);
                CATCOL_ = FuncionesComunes.NNString(r[CAMPOS.CATCOL_.Name]);
                ORDCAS_ = FuncionesComunes.NNInt16(r[CAMPOS.ORDCAS_.Name]);
                DEPCAS_ = FuncionesComunes.NNString(r[CAMPOS.DEPCAS_.Name]);
                STKREM_ = FuncionesComunes.NNInt32(r[CAMPOS.STKREM_.Name]);
                MEDPRO_ = FuncionesComunes.NNInt32(r[CAMPOS.MEDPRO_.Name]);
                TOTDIS_ = FuncionesComunes.NNInt32(r[CAMPOS.TOTDIS_.Name]);
                PEDIDO_ = FuncionesComunes.NNInt32(r[CAMPOS.PEDIDO_.Name]);
                SALDO_ = FuncionesComunes.NNInt32(r[CAMPOS.SALDO_.Name]);
                USUCAR_ = FuncionesComunes.NNInt16(r[CAMPOS.USUCAR_.Name]);
                FECCAR_ = FuncionesComunes.NNDateTime(r[CAMPOS.FECCAR_.Name]);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Nueva runs right after the base constructor, so the SEMANA_ column and its tag exist
        /// before the first SetTable.
        /// </summary>
        public FAE_STOCK_SEM(Entorno ENr) : base(ENr)
        {
            Nueva();
        }

        /// <summary>
        /// The string properties ARTICU_, CATCOL_ and DEPCAS_ start as "", and the counters start
        /// at 0, which SetTable writes as is.
        /// </summary>
        private void Nueva()
        {
            TableName = TABLAS.FAE_STOCK_SEM_;

            DataColumn dc = Columns.Add(CAMPOS.NUMERO_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.NUMERO_.Caption; dc.AllowDBNull = false;

            // The SEMANA_ column takes its runtime type from CAMPOS.NUMERO_.TypeName rather than
            // CAMPOS.SEMANA_.TypeName, so its type follows NUMERO_'s metadata.
            dc = Columns.Add(CAMPOS.SEMANA_.Name, Type.GetType(CAMPOS.NUMERO_.TypeName));
            dc.Caption = CAMPOS.SEMANA_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.ARTICU_.Name, Type.GetType(CAMPOS.ARTICU_.TypeName));
            dc.Caption = CAMPOS.ARTICU_.Caption; dc.MaxLength = 20; ARTICU_ = "";

            dc = Columns.Add(CAMPOS.CATCOL_.Name, Type.GetType(CAMPOS.CATCOL_.TypeName));
            dc.Caption = CAMPOS.CATCOL_.Caption; dc.MaxLength = 1; CATCOL_ = "";

            dc = Columns.Add(CAMPOS.ORDCAS_.Name, Type.GetType(CAMPOS.ORDCAS_.TypeName));
            dc.Caption = CAMPOS.ORDCAS_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.DEPCAS_.Name, Type.GetType(CAMPOS.DEPCAS_.TypeName));
            dc.Caption = CAMPOS.DEPCAS_.Caption; dc.MaxLength = 1; DEPCAS_ = "";

            dc = Columns.Add(CAMPOS.STKREM_.Name, Type.GetType(CAMPOS.STKREM_.TypeName));
            dc.Caption = CAMPOS.STKREM_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.MEDPRO_.Name, Type.GetType(CAMPOS.MEDPRO_.TypeName));
            dc.Caption = CAMPOS.MEDPRO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.TOTDIS_.Name, Type.GetType(CAMPOS.TOTDIS_.TypeName));
            dc.Caption = CAMPOS.TOTDIS_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.PEDIDO_.Name, Type.GetType(CAMPOS.PEDIDO_.TypeName));
            dc.Caption = CAMPOS.PEDIDO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.SALDO_.Name, Type.GetType(CAMPOS.SALDO_.TypeName));
            dc.Caption = CAMPOS.SALDO_.Caption; dc.AllowDBNull = false;

            dc = Columns.Add(CAMPOS.USUCAR_.Name, Type.GetType(CAMPOS.USUCAR_.TypeName));
            dc.Caption = CAMPOS.USUCAR_.Caption;

            dc = Columns.Add(CAMPOS.FECCAR_.Name, Type.GetType(CAMPOS.FECCAR_.TypeName));
            dc.Caption = CAMPOS.FECCAR_.Caption; dc.AllowDBNull = false;

            // NUMERO_ is the only key column, so two rows may share SEMANA_ and ARTICU_; only the
            // NUMERO_ values must differ.
            DataColumn[] l = { this.Columns[CAMPOS.NUMERO_.Name] };
            this.PrimaryKey = l;

            // Three columns are tagged: ARTICU_ under CAMPOS.TABLPARE_'s name with CODIGO_,
            // SEMANA_ under CAMPOS.TABSET_'s name with NUMERO_, and USUCAR_ under CAMPOS.TABNAME's
            // name with NUMERO_.
            this.Columns[CAMPOS.ARTICU_.Name].ExtendedProperties.Add(CAMPOS.TABLPARE_.Name, CAMPOS.CODIGO_.Name);
            this.Columns[CAMPOS.SEMANA_.Name].ExtendedProperties.Add(CAMPOS.TABSET_.Name, CAMPOS.NUMERO_.Name);
            this.Columns[CAMPOS.USUCAR_.Name].ExtendedProperties.Add(CAMPOS.TABNAME.Name, CAMPOS.NUMERO_.Name);
        }
    }
}
