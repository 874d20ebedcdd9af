/*
 * Maps one record between eight properties and a single-row table keyed on NUMERO_. Nueva, run by
 * the constructor, defines the columns, limits and key. SetTable rebuilds the one row from the
 * properties. SetProperty copies a row, or that one row when given null, back into the properties.
 */
using System;
using System.Data;
using d = Comunes.clsGlobal;
using c = Comunes.FuncionesComunes;

namespace SylaVel
{
    public class FAE_FRACC : Tabla
    {
        #region Campos
        public int NUMERO_
        { get; set; }
        public string CUARTO_
        { get; set; }
        public string ARTICU_
        { get; set; }
        public string DENOMI_
        { get; set; }
        public string TIPPRO_
        { get; set; }
        public int BOLSA_
        { get; set; }
        public decimal MOKG_
        { get; set; }
        public string ACTIVO_
        { get; set; }

        #endregion Campos
        #region Setters
        public override void SetTable()
        {
            // Clearing first keeps a single row. Repeat calls with the same NUMERO_ then cannot
            // violate the primary key.
            Rows.Clear();
            DataRow r = NewRow();
            r[d.CI(e.UPPER_NUMERO_)] = NUMERO_;
            // The limits 15, 20, 60, 2 and 1 match MaxLength for CUARTO_, ARTICU_, DENOMI_,
            // TIPPRO_ and ACTIVO_ in Nueva. A DataColumn throws on a longer value, so keep each
            // pair equal.
            r[d.CI(e.UPPER_CUARTO_)] = c.Left(CUARTO_, 15);
            r[d.CI(e.UPPER_ARTICU_)] = c.Left(ARTICU_, 20);
            r[d.CI(e.UPPER_DENOMI_)] = c.Left(DENOMI_, 60);
            r[d.CI(e.UPPER_TIPPRO_)] = c.Left(TIPPRO_, 2);
            r[d.CI(e.UPPER_BOLSA_)] = BOLSA_;
            r[d.CI(e.UPPER_MOKG_)] = MOKG_;
            r[d.CI(e.UPPER_ACTIVO_)] = c.Left(ACTIVO_, 1);
            Rows.Add(r);
        }
        public override void SetProperty(DataRow r)
        {
            try
            {
                // With null and an empty table, Rows[0] throws and the empty catch changes
                // nothing. A failure partway through keeps the assignments already made.
                if (r == null)
                { r = Rows[0]; }
                NUMERO_ = c.NNInt32(r[d.CI(e.UPPER_NUMERO_)]);
                CUARTO_ = c.NNString(r[d.CI(e.UPPER_CUARTO_)]);
                ARTICU_ = c.NNString(r[d.CI(e.UPPER_ARTICU_)]);
                DENOMI_ = c.NNString(r[d.CI(e.UPPER_DENOMI_)]);
                TIPPRO_ = c.NNString(r[d.CI(e.UPPER_TIPPRO_)]);
                BOLSA_ = c.NNInt32(r[d.CI(e.UPPER_BOLSA_)]);
                MOKG_ = c.NNDecimal(r[d.CI(e.UPPER_MOKG_)]);
                ACTIVO_ = c.NNString(r[d.CI(e.UPPER_ACTIVO_)]);
            }
            catch (Exception)
            {
            }
        }
        #endregion Setters
        public FAE_FRACC(Entorno ENr) : base(ENr)
        { Nueva(); }
        private void Nueva()
        {
            TableName = d.CI(e.LOWER_FAE_FRACC);

            DataColumn _0 = Columns.Add(d.CI(e.UPPER_NUMERO_), Type.GetType(du.decInt32));
            _0.Caption = d.CI(e.UPPER_NUMERO);
            _0.AllowDBNull = false;

            DataColumn _1 = Columns.Add(d.CI(e.UPPER_CUARTO_), Type.GetType(du.decString));
            _1.Caption = d.CI(e.UPPER_CUARTO);
            _1.MaxLength = 15;
            // Strings start from Datos.StringVacio, while BOLSA_, MOKG_ and NUMERO_ keep 0.
            // SetTable writes these if they are never set.
            CUARTO_ = Datos.StringVacio;
            // Only CUARTO_ and ACTIVO_ refuse DBNull among the string columns.
            _1.AllowDBNull = false;

            DataColumn _2 = Columns.Add(d.CI(e.UPPER_ARTICU_), Type.GetType(du.decString));
            _2.Caption = d.CI(e.UPPER_ARTICU);
            _2.MaxLength = 20;
            ARTICU_ = Datos.StringVacio;
            _2.AllowDBNull = true;

            DataColumn _3 = Columns.Add(d.CI(e.UPPER_DENOMI_), Type.GetType(du.decString));
            _3.Caption = d.CI(e.UPPER_DENOMI);
            _3.MaxLength = 60;
            DENOMI_ = Datos.StringVacio;
            _3.AllowDBNull = true;

            DataColumn _4 = Columns.Add(d.CI(e.UPPER_TIPPRO_), Type.GetType(du.decString));
            _4.Caption = d.CI(e.UPPER_TIPPRO);
            _4.MaxLength = 2;
            TIPPRO_ = Datos.StringVacio;
            _4.AllowDBNull = true;

            DataColumn _5 = Columns.Add(d.CI(e.UPPER_BOLSA_), Type.GetType(du.decInt32));
            _5.Caption = d.CI(e.UPPER_BOLSA);
            _5.AllowDBNull = true;

            DataColumn _6 = Columns.Add(d.CI(e.UPPER_MOKG_), Type.GetType(du.decDecimal));
            _6.Caption = d.CI(e.UPPER_MOKG);
            _6.AllowDBNull = true;

            DataColumn _7 = Columns.Add(d.CI(e.UPPER_ACTIVO_), Type.GetType(du.decString));
            _7.Caption = d.CI(e.UPPER_ACTIVO);
            _7.MaxLength = 1;
            ACTIVO_ = Datos.StringVacio;
            _7.AllowDBNull = false;

            DataColumn[] PrimaryKeyColumns = new DataColumn[1]; { PrimaryKeyColumns[0] = Columns[d.CI(e.UPPER_NUMERO_)]; }
            PrimaryKey = PrimaryKeyColumns;

            // ARTICU_ gets a To_Entity entry holding a table-name constant, and BOLSA_ gets a
            // From_Detail entry holding a column name. This metadata is not read in this class.
            Columns[d.CI(e.UPPER_ARTICU_)].ExtendedProperties.Add(d.CI(e.To_Entity), d.CI(e.LOWER_PRODUCTOS));

            Columns[d.CI(e.UPPER_BOLSA_)].ExtendedProperties.Add(d.CI(e.From_Detail), d.CI(e.UPPER_NUMERO_));

        }
    }
}
