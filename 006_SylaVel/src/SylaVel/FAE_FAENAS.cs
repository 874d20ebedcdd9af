/*
 * Maps one record between eighteen typed properties and a single-row table keyed on NUMERO_. The
 * constructor runs Nueva, which defines the columns, length limits, null rules, key and column
 * metadata. SetTable replaces the table's content with one row built from the properties.
 * SetProperty copies a given row, or that single row when passed null, back into the properties.
 * Each length passed to c.Left in SetTable pairs with a MaxLength in Nueva, and each pair must
 * agree.
 */
using System;
using System.Data;
using d = Comunes.clsGlobal;
using c = Comunes.FuncionesComunes;

namespace SylaVel
{
    public class FAE_FAENAS : Tabla
    {
        #region Campos
        public int NUMERO_
        { get; set; }
        public string NROFAE_
        { get; set; }
        public DateTime FECHA_
        { get; set; }
        public int PROVEE_
        { get; set; }
        public int FRIGOR_
        { get; set; }
        public int CABEZA_
        { get; set; }
        public decimal KGVIVO_
        { get; set; }
        public decimal KGCANAL_
        { get; set; }
        /// <summary>
        /// RINDE_ is stored as given; nothing in this class derives it from KGVIVO_ or KGCANAL_.
        /// </summary>
        public decimal RINDE_
        { get; set; }
        public string MODCOM_
        { get; set; }
        public int PARAME_
        { get; set; }
        public string ESTADO_
        { get; set; }
        public string OBSERV_
        { get; set; }
        public Int16 USUCAR_
        { get; set; }
        public DateTime FECCAR_
        { get; set; }
        public Int16 USUANU_
        { get; set; }
        public DateTime FECANU_
        { get; set; }
        public string MOTANU_
        { get; set; }

        #endregion Campos
        #region Setters
        public override void SetTable()
        {
            // Clearing first leaves exactly one row. Otherwise a second call with the same NUMERO_
            // would break the primary key and throw a ConstraintException.
            Rows.Clear();
            DataRow r = NewRow();
            r[d.CI(e.UPPER_NUMERO_)] = NUMERO_;
            // The lengths here (15, 1, 1, 250) equal the MaxLength of NROFAE_, MODCOM_, ESTADO_
            // and MOTANU_ in Nueva. A DataColumn throws on a longer string, so keep each pair
            // equal.
            r[d.CI(e.UPPER_NROFAE_)] = c.Left(NROFAE_, 15);
            r[d.CI(e.UPPER_FECHA_)] = FECHA_;
            r[d.CI(e.UPPER_PROVEE_)] = PROVEE_;
            r[d.CI(e.UPPER_FRIGOR_)] = FRIGOR_;
            r[d.CI(e.UPPER_CABEZA_)] = CABEZA_;
            r[d.CI(e.UPPER_KGVIVO_)] = KGVIVO_;
            r[d.CI(e.UPPER_KGCANAL_)] = KGCANAL_;
            r[d.CI(e.UPPER_RINDE_)] = RINDE_;
            r[d.CI(e.UPPER_MODCOM_)] = c.Left(MODCOM_, 1);
            r[d.CI(e.UPPER_PARAME_)] = PARAME_;
            r[d.CI(e.UPPER_ESTADO_)] = c.Left(ESTADO_, 1);
            // Int32.MaxValue is used both here and as OBSERV_'s MaxLength, so this field has no
            // practical length bound.
            r[d.CI(e.UPPER_OBSERV_)] = c.Left(OBSERV_, Int32.MaxValue);
            r[d.CI(e.UPPER_USUCAR_)] = USUCAR_;
            // Value-typed properties cannot hold null. An unset FECANU_ is therefore written as
            // DateTime.MinValue and an unset USUANU_ as 0, never DBNull, even though both columns
            // allow null.
            r[d.CI(e.UPPER_FECCAR_)] = FECCAR_;
            r[d.CI(e.UPPER_USUANU_)] = USUANU_;
            r[d.CI(e.UPPER_FECANU_)] = FECANU_;
            r[d.CI(e.UPPER_MOTANU_)] = c.Left(MOTANU_, 250);
            Rows.Add(r);
        }
        public override void SetProperty(DataRow r)
        {
            try
            {
                // Passing null reads the single row from SetTable. If the table is empty, Rows[0]
                // throws and the empty catch leaves all properties as they were. A failure on,
                // say, FRIGOR_ keeps NUMERO_ through PROVEE_ updated and the rest unchanged.
                if (r == null)
                { r = Rows[0]; }
                NUMERO_ = c.NNInt32(r[d.CI(e.UPPER_NUMERO_)]);
                NROFAE_ = c.NNString(r[d.CI(e.UPPER_NROFAE_)]);
                FECHA_ = c.NNDateTime(r[d.CI(e.UPPER_FECHA_)]);
                PROVEE_ = c.NNInt32(r[d.CI(e.UPPER_PROVEE_)]);
                FRIGOR_ = c.NNInt32(r[d.CI(e.UPPER_FRIGOR_)]);
                CABEZA_ = c.NNInt32(r[d.CI(e.UPPER_CABEZA_)]);
                KGVIVO_ = c.NNDecimal(r[d.CI(e.UPPER_KGVIVO_)]);
                KGCANAL_ = c.NNDecimal(r[d.CI(e.UPPER_KGCANAL_)]);
                RINDE_ = c.NNDecimal(r[d.CI(e.UPPER_RINDE_)]);
                MODCOM_ = c.NNString(r[d.CI(e.UPPER_MODCOM_)]);
                PARAME_ = c.NNInt32(r[d.CI(e.UPPER_PARAME_)]);
                ESTADO_ = c.NNString(r[d.CI(e.UPPER_ESTADO_)]);
                OBSERV_ = c.NNString(r[d.CI(e.UPPER_OBSERV_)]);
                USUCAR_ = c.NNInt16(r[d.CI(e.UPPER_USUCAR_)]);
                FECCAR_ = c.NNDateTime(r[d.CI(e.UPPER_FECCAR_)]);
                USUANU_ = c.NNInt16(r[d.CI(e.UPPER_USUANU_)]);
                FECANU_ = c.NNDateTime(r[d.CI(e.UPPER_FECANU_)]);
                MOTANU_ = c.NNString(r[d.CI(e.UPPER_MOTANU_)]);
            }
            catch (Exception)
            {
            }
        }
        #endregion Setters
        public FAE_FAENAS(Entorno ENr) : base(ENr)
        { Nueva(); }
        private void Nueva()
        {
            TableName = d.CI(e.LOWER_FAE_FAENAS);

            DataColumn _0 = Columns.Add(d.CI(e.UPPER_NUMERO_), Type.GetType(du.decInt32));
            _0.Caption = d.CI(e.UPPER_NUMERO);
            _0.AllowDBNull = false;

            DataColumn _1 = Columns.Add(d.CI(e.UPPER_NROFAE_), Type.GetType(du.decString));
            _1.Caption = d.CI(e.UPPER_NROFAE);
            _1.MaxLength = 15;
            // String properties start from Datos.StringVacio. FECHA_, FECCAR_ and FECANU_ start at
            // DateTime.MinValue, and numbers at 0. Without assignment, SetTable writes exactly
            // those values.
            NROFAE_ = Datos.StringVacio;
            _1.AllowDBNull = true;

            DataColumn _2 = Columns.Add(d.CI(e.UPPER_FECHA_), Type.GetType(du.decDateTime));
            _2.Caption = d.CI(e.UPPER_FECHA);
            // FECHA_ and FECCAR_ refuse DBNull. SetTable always supplies a DateTime, so this rule
            // only affects rows filled by other calls.
            _2.AllowDBNull = false;

            DataColumn _3 = Columns.Add(d.CI(e.UPPER_PROVEE_), Type.GetType(du.decInt32));
            _3.Caption = d.CI(e.UPPER_PROVEE);
            _3.AllowDBNull = true;

            DataColumn _4 = Columns.Add(d.CI(e.UPPER_FRIGOR_), Type.GetType(du.decInt32));
            _4.Caption = d.CI(e.UPPER_FRIGOR);
            _4.AllowDBNull = true;

            DataColumn _5 = Columns.Add(d.CI(e.UPPER_CABEZA_), Type.GetType(du.decInt32));
            _5.Caption = d.CI(e.UPPER_CABEZA);
            _5.AllowDBNull = false;

            DataColumn _6 = Columns.Add(d.CI(e.UPPER_KGVIVO_), Type.GetType(du.decDecimal));
            _6.Caption = d.CI(e.UPPER_KGVIVO);
            _6.AllowDBNull = true;

            DataColumn _7 = Columns.Add(d.CI(e.UPPER_KGCANAL_), Type.GetType(du.decDecimal));
            _7.Caption = d.CI(e.UPPER_KGCANAL);
            _7.AllowDBNull = true;

            DataColumn _8 = Columns.Add(d.CI(e.UPPER_RINDE_), Type.GetType(du.decDecimal));
            _8.Caption = d.CI(e.UPPER_RINDE);
            _8.AllowDBNull = true;

            DataColumn _9 = Columns.Add(d.CI(e.UPPER_MODCOM_), Type.GetType(du.decString));
            _9.Caption = d.CI(e.UPPER_MODCOM);
            _9.MaxLength = 1;
            MODCOM_ = Datos.StringVacio;
            // MODCOM_ and ESTADO_ are one-character columns that refuse DBNull. The 1 here must
            // match the c.Left call in SetTable.
            _9.AllowDBNull = false;

            DataColumn _10 = Columns.Add(d.CI(e.UPPER_PARAME_), Type.GetType(du.decInt32));
            _10.Caption = d.CI(e.UPPER_PARAME);
            _10.AllowDBNull = true;

            DataColumn _11 = Columns.Add(d.CI(e.UPPER_ESTADO_), Type.GetType(du.decString));
            _11.Caption = d.CI(e.UPPER_ESTADO);
            _11.MaxLength = 1;
            ESTADO_ = Datos.StringVacio;
            _11.AllowDBNull = false;

            DataColumn _12 = Columns.Add(d.CI(e.UPPER_OBSERV_), Type.GetType(du.decString));
            _12.Caption = d.CI(e.UPPER_OBSERV);
            _12.MaxLength = Int32.MaxValue;
            OBSERV_ = Datos.StringVacio;
            _12.AllowDBNull = true;

            DataColumn _13 = Columns.Add(d.CI(e.UPPER_USUCAR_), Type.GetType(du.decInt16));
            _13.Caption = d.CI(e.UPPER_USUCAR);
            _13.AllowDBNull = true;

            DataColumn _14 = Columns.Add(d.CI(e.UPPER_FECCAR_), Type.GetType(du.decDateTime));
            _14.Caption = d.CI(e.UPPER_FECCAR);
            _14.AllowDBNull = false;

            DataColumn _15 = Columns.Add(d.CI(e.UPPER_USUANU_), Type.GetType(du.decInt16));
            _15.Caption = d.CI(e.UPPER_USUANU);
            _15.AllowDBNull = true;

            DataColumn _16 = Columns.Add(d.CI(e.UPPER_FECANU_), Type.GetType(du.decDateTime));
            _16.Caption = d.CI(e.UPPER_FECANU);
            _16.AllowDBNull = true;

            DataColumn _17 = Columns.Add(d.CI(e.UPPER_MOTANU_), Type.GetType(du.decString));
            _17.Caption = d.CI(e.UPPER_MOTANU);
            _17.MaxLength = 250;
            MOTANU_ = Datos.StringVacio;
            _17.AllowDBNull = true;

            // Rows added by other calls must have unique NUMERO_ values, or the table throws a
            // ConstraintException.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1]; { PrimaryKeyColumns[0] = Columns[d.CI(e.UPPER_NUMERO_)]; }
            PrimaryKey = PrimaryKeyColumns;

            // These five entries are column metadata that nothing in this class reads. FRIGOR_ and
            // PROVEE_ store e.UPPER_NUMERO, without the trailing underscore. PARAME_, USUANU_ and
            // USUCAR_ store e.UPPER_NUMERO_.
            Columns[d.CI(e.UPPER_FRIGOR_)].ExtendedProperties.Add(d.CI(e.To_Sinonimo), d.CI(e.UPPER_NUMERO));

            Columns[d.CI(e.UPPER_PARAME_)].ExtendedProperties.Add(d.CI(e.To_Detail), d.CI(e.UPPER_NUMERO_));

            Columns[d.CI(e.UPPER_PROVEE_)].ExtendedProperties.Add(d.CI(e.To_Sinonimo), d.CI(e.UPPER_NUMERO));

            Columns[d.CI(e.UPPER_USUANU_)].ExtendedProperties.Add(d.CI(e.From_Master), d.CI(e.UPPER_NUMERO_));

            Columns[d.CI(e.UPPER_USUCAR_)].ExtendedProperties.Add(d.CI(e.From_Master), d.CI(e.UPPER_NUMERO_));

        }
    }
}
