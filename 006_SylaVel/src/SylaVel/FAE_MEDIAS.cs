/*
 * Maps one record between seventeen properties and a single-row table keyed on NUMERO_. The
 * constructor runs Nueva to define the columns, null rules, string limits, key and column
 * metadata. SetTable replaces the table's content with one row built from the properties.
 * SetProperty fills the properties from a given row, or from that single row when passed null.
 * String lengths in SetTable pair with MaxLength values in Nueva.
 */
using System;
using System.Data;
using d = Comunes.clsGlobal;
using c = Comunes.FuncionesComunes;

namespace SylaVel
{
    public class FAE_MEDIAS : Tabla
    {
        #region Campos
        public int NUMERO_
        { get; set; }
        public int FAENA_
        { get; set; }
        public int TROPA_
        { get; set; }
        public int CORREL_
        { get; set; }
        public int GARRON_
        { get; set; }
        public decimal KILOS_
        { get; set; }
        public string TIPIFI_
        { get; set; }
        public string CLASE_
        { get; set; }
        public Int16 GORDUR_
        { get; set; }
        public string DC_
        { get; set; }
        public decimal KGDECO_
        { get; set; }
        public string DESTIN_
        { get; set; }
        public decimal PREKG_
        { get; set; }
        /// <summary>
        /// SUBTOT_ and TOTAL_ are stored as set. Nothing in this class computes them from KILOS_,
        /// PREKG_, FLETE_ or COSCUA_.
        /// </summary>
        public decimal SUBTOT_
        { get; set; }
        public decimal FLETE_
        { get; set; }
        public decimal COSCUA_
        { get; set; }
        public decimal TOTAL_
        { get; set; }

        #endregion Campos
        #region Setters
        public override void SetTable()
        {
            // Clearing first keeps exactly one row. A second call with an unchanged NUMERO_ would
            // otherwise throw on the primary key.
            Rows.Clear();
            DataRow r = NewRow();
            r[d.CI(e.UPPER_NUMERO_)] = NUMERO_;
            r[d.CI(e.UPPER_FAENA_)] = FAENA_;
            r[d.CI(e.UPPER_TROPA_)] = TROPA_;
            r[d.CI(e.UPPER_CORREL_)] = CORREL_;
            r[d.CI(e.UPPER_GARRON_)] = GARRON_;
            r[d.CI(e.UPPER_KILOS_)] = KILOS_;
            // The lengths 2, 1, 10 and 1 equal the MaxLength of TIPIFI_, CLASE_, DC_ and DESTIN_
            // in Nueva. A DataColumn rejects a longer string, so change each pair together.
            r[d.CI(e.UPPER_TIPIFI_)] = c.Left(TIPIFI_, 2);
            r[d.CI(e.UPPER_CLASE_)] = c.Left(CLASE_, 1);
            // GORDUR_ is an Int16 here and is read back with c.NNInt16 in SetProperty. Keep the
            // property type, column type and reader in step.
            r[d.CI(e.UPPER_GORDUR_)] = GORDUR_;
            r[d.CI(e.UPPER_DC_)] = c.Left(DC_, 10);
            r[d.CI(e.UPPER_KGDECO_)] = KGDECO_;
            r[d.CI(e.UPPER_DESTIN_)] = c.Left(DESTIN_, 1);
            r[d.CI(e.UPPER_PREKG_)] = PREKG_;
            r[d.CI(e.UPPER_SUBTOT_)] = SUBTOT_;
            r[d.CI(e.UPPER_FLETE_)] = FLETE_;
            r[d.CI(e.UPPER_COSCUA_)] = COSCUA_;
            r[d.CI(e.UPPER_TOTAL_)] = TOTAL_;
            Rows.Add(r);
        }
        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null row means the one row from SetTable. If the table is empty, the throw
                // from Rows[0] is swallowed and nothing changes. An error on KILOS_ leaves NUMERO_
                // through GARRON_ updated and the later fields unchanged.
                if (r == null)
                { r = Rows[0]; }
                NUMERO_ = c.NNInt32(r[d.CI(e.UPPER_NUMERO_)]);
                FAENA_ = c.NNInt32(r[d.CI(e.UPPER_FAENA_)]);
                TROPA_ = c.NNInt32(r[d.CI(e.UPPER_TROPA_)]);
                CORREL_ = c.NNInt32(r[d.CI(e.UPPER_CORREL_)]);
                GARRON_ = c.NNInt32(r[d.CI(e.UPPER_GARRON_)]);
                KILOS_ = c.NNDecimal(r[d.CI(e.UPPER_KILOS_)]);
                TIPIFI_ = c.NNString(r[d.CI(e.UPPER_TIPIFI_)]);
                CLASE_ = c.NNString(r[d.CI(e.UPPER_CLASE_)]);
                GORDUR_ = c.NNInt16(r[d.CI(e.UPPER_GORDUR_)]);
                DC_ = c.NNString(r[d.CI(e.UPPER_DC_)]);
                KGDECO_ = c.NNDecimal(r[d.CI(e.UPPER_KGDECO_)]);
                DESTIN_ = c.NNString(r[d.CI(e.UPPER_DESTIN_)]);
                PREKG_ = c.NNDecimal(r[d.CI(e.UPPER_PREKG_)]);
                SUBTOT_ = c.NNDecimal(r[d.CI(e.UPPER_SUBTOT_)]);
                FLETE_ = c.NNDecimal(r[d.CI(e.UPPER_FLETE_)]);
                COSCUA_ = c.NNDecimal(r[d.CI(e.UPPER_COSCUA_)]);
                TOTAL_ = c.NNDecimal(r[d.CI(e.UPPER_TOTAL_)]);
            }
            catch (Exception)
            {
            }
        }
        #endregion Setters
        public FAE_MEDIAS(Entorno ENr) : base(ENr)
        { Nueva(); }
        private void Nueva()
        {
            TableName = d.CI(e.LOWER_FAE_MEDIAS);

            DataColumn _0 = Columns.Add(d.CI(e.UPPER_NUMERO_), Type.GetType(du.decInt32));
            _0.Caption = d.CI(e.UPPER_NUMERO);
            _0.AllowDBNull = false;

            DataColumn _1 = Columns.Add(d.CI(e.UPPER_FAENA_), Type.GetType(du.decInt32));
            _1.Caption = d.CI(e.UPPER_FAENA);
            _1.AllowDBNull = false;

            DataColumn _2 = Columns.Add(d.CI(e.UPPER_TROPA_), Type.GetType(du.decInt32));
            _2.Caption = d.CI(e.UPPER_TROPA);
            _2.AllowDBNull = true;

            DataColumn _3 = Columns.Add(d.CI(e.UPPER_CORREL_), Type.GetType(du.decInt32));
            _3.Caption = d.CI(e.UPPER_CORREL);
            _3.AllowDBNull = false;

            DataColumn _4 = Columns.Add(d.CI(e.UPPER_GARRON_), Type.GetType(du.decInt32));
            _4.Caption = d.CI(e.UPPER_GARRON);
            _4.AllowDBNull = true;

            DataColumn _5 = Columns.Add(d.CI(e.UPPER_KILOS_), Type.GetType(du.decDecimal));
            _5.Caption = d.CI(e.UPPER_KILOS);
            _5.AllowDBNull = false;

            DataColumn _6 = Columns.Add(d.CI(e.UPPER_TIPIFI_), Type.GetType(du.decString));
            _6.Caption = d.CI(e.UPPER_TIPIFI);
            _6.MaxLength = 2;
            // Strings start from Datos.StringVacio, and numeric properties keep 0. SetTable writes
            // those values when nothing else is assigned.
            TIPIFI_ = Datos.StringVacio;
            _6.AllowDBNull = true;

            DataColumn _7 = Columns.Add(d.CI(e.UPPER_CLASE_), Type.GetType(du.decString));
            _7.Caption = d.CI(e.UPPER_CLASE);
            _7.MaxLength = 1;
            CLASE_ = Datos.StringVacio;
            _7.AllowDBNull = true;

            DataColumn _8 = Columns.Add(d.CI(e.UPPER_GORDUR_), Type.GetType(du.decInt16));
            _8.Caption = d.CI(e.UPPER_GORDUR);
            _8.AllowDBNull = true;

            DataColumn _9 = Columns.Add(d.CI(e.UPPER_DC_), Type.GetType(du.decString));
            _9.Caption = d.CI(e.UPPER_DC);
            _9.MaxLength = 10;
            DC_ = Datos.StringVacio;
            _9.AllowDBNull = true;

            DataColumn _10 = Columns.Add(d.CI(e.UPPER_KGDECO_), Type.GetType(du.decDecimal));
            _10.Caption = d.CI(e.UPPER_KGDECO);
            _10.AllowDBNull = true;

            DataColumn _11 = Columns.Add(d.CI(e.UPPER_DESTIN_), Type.GetType(du.decString));
            _11.Caption = d.CI(e.UPPER_DESTIN);
            _11.MaxLength = 1;
            DESTIN_ = Datos.StringVacio;
            // DESTIN_ is the only string column here that refuses DBNull.
            _11.AllowDBNull = false;

            DataColumn _12 = Columns.Add(d.CI(e.UPPER_PREKG_), Type.GetType(du.decDecimal));
            _12.Caption = d.CI(e.UPPER_PREKG);
            _12.AllowDBNull = true;

            DataColumn _13 = Columns.Add(d.CI(e.UPPER_SUBTOT_), Type.GetType(du.decDecimal));
            _13.Caption = d.CI(e.UPPER_SUBTOT);
            _13.AllowDBNull = true;

            DataColumn _14 = Columns.Add(d.CI(e.UPPER_FLETE_), Type.GetType(du.decDecimal));
            _14.Caption = d.CI(e.UPPER_FLETE);
            _14.AllowDBNull = true;

            DataColumn _15 = Columns.Add(d.CI(e.UPPER_COSCUA_), Type.GetType(du.decDecimal));
            _15.Caption = d.CI(e.UPPER_COSCUA);
            _15.AllowDBNull = true;

            DataColumn _16 = Columns.Add(d.CI(e.UPPER_TOTAL_), Type.GetType(du.decDecimal));
            _16.Caption = d.CI(e.UPPER_TOTAL);
            _16.AllowDBNull = true;

            // Rows added by other calls must keep NUMERO_ unique, or the table throws a
            // ConstraintException.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1]; { PrimaryKeyColumns[0] = Columns[d.CI(e.UPPER_NUMERO_)]; }
            PrimaryKey = PrimaryKeyColumns;

            // FAENA_ gets a To_Master entry and TROPA_ a From_Master entry, each naming NUMERO_.
            // These are column metadata only and are not read in this class.
            Columns[d.CI(e.UPPER_FAENA_)].ExtendedProperties.Add(d.CI(e.To_Master), d.CI(e.UPPER_NUMERO_));

            Columns[d.CI(e.UPPER_TROPA_)].ExtendedProperties.Add(d.CI(e.From_Master), d.CI(e.UPPER_NUMERO_));

        }
    }
}
