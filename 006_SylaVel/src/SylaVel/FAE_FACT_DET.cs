/*
 * Maps one record between five typed properties and a one-row table keyed on NUMERO_. The
 * constructor runs Nueva to build the columns, and SetTable writes the properties into a fresh
 * row. SetProperty copies a row back into the properties; with null it uses the row that SetTable
 * left.
 */
using System;
using System.Data;
using d = Comunes.clsGlobal;
using c = Comunes.FuncionesComunes;

namespace SylaVel
{
    public class FAE_FACT_DET : Tabla
    {
        #region Campos
        public int NUMERO_
        { get; set; }
        public int FACTUR_
        { get; set; }
        public string CONCEP_
        { get; set; }
        public string DESCRI_
        { get; set; }
        public decimal IMPORTE_
        { get; set; }

        #endregion Campos
        #region Setters
        public override void SetTable()
        {
            // Clearing first keeps exactly one row, so a repeat call with the same NUMERO_ does
            // not hit the primary key and throw.
            Rows.Clear();
            DataRow r = NewRow();
            r[d.CI(e.UPPER_NUMERO_)] = NUMERO_;
            r[d.CI(e.UPPER_FACTUR_)] = FACTUR_;
            // The lengths 1 and 60 match the MaxLength values set in Nueva. A DataColumn rejects a
            // longer string on assignment, so change each pair together.
            r[d.CI(e.UPPER_CONCEP_)] = c.Left(CONCEP_, 1);
            r[d.CI(e.UPPER_DESCRI_)] = c.Left(DESCRI_, 60);
            r[d.CI(e.UPPER_IMPORTE_)] = IMPORTE_;
            Rows.Add(r);
        }
        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null row means the single row from SetTable. On an empty table Rows[0] throws,
                // and the empty catch leaves every property unchanged. A throw partway through
                // keeps the assignments already made.
                if (r == null)
                { r = Rows[0]; }
                NUMERO_ = c.NNInt32(r[d.CI(e.UPPER_NUMERO_)]);
                FACTUR_ = c.NNInt32(r[d.CI(e.UPPER_FACTUR_)]);
                CONCEP_ = c.NNString(r[d.CI(e.UPPER_CONCEP_)]);
                DESCRI_ = c.NNString(r[d.CI(e.UPPER_DESCRI_)]);
                IMPORTE_ = c.NNDecimal(r[d.CI(e.UPPER_IMPORTE_)]);
            }
            catch (Exception)
            {
            }
        }
        #endregion Setters
        public FAE_FACT_DET(Entorno ENr) : base(ENr)
        { Nueva(); }
        private void Nueva()
        {
            TableName = d.CI(e.LOWER_FAE_FACT_DET);

            DataColumn _0 = Columns.Add(d.CI(e.UPPER_NUMERO_), Type.GetType(du.decInt32));
            _0.Caption = d.CI(e.UPPER_NUMERO);
            _0.AllowDBNull = false;

            DataColumn _1 = Columns.Add(d.CI(e.UPPER_FACTUR_), Type.GetType(du.decInt32));
            _1.Caption = d.CI(e.UPPER_FACTUR);
            _1.AllowDBNull = false;

            DataColumn _2 = Columns.Add(d.CI(e.UPPER_CONCEP_), Type.GetType(du.decString));
            _2.Caption = d.CI(e.UPPER_CONCEP);
            _2.MaxLength = 1;
            // Strings start from Datos.StringVacio, while the ints and IMPORTE_ keep 0. SetTable
            // writes those values if nothing else is set.
            CONCEP_ = Datos.StringVacio;
            _2.AllowDBNull = false;

            DataColumn _3 = Columns.Add(d.CI(e.UPPER_DESCRI_), Type.GetType(du.decString));
            _3.Caption = d.CI(e.UPPER_DESCRI);
            _3.MaxLength = 60;
            DESCRI_ = Datos.StringVacio;
            _3.AllowDBNull = true;

            DataColumn _4 = Columns.Add(d.CI(e.UPPER_IMPORTE_), Type.GetType(du.decDecimal));
            _4.Caption = d.CI(e.UPPER_IMPORTE);
            _4.AllowDBNull = true;

            DataColumn[] PrimaryKeyColumns = new DataColumn[1]; { PrimaryKeyColumns[0] = Columns[d.CI(e.UPPER_NUMERO_)]; }
            PrimaryKey = PrimaryKeyColumns;

            // This is column metadata only; nothing in this class reads it back.
            Columns[d.CI(e.UPPER_FACTUR_)].ExtendedProperties.Add(d.CI(e.To_Master), d.CI(e.UPPER_NUMERO_));
        }
    }
}
