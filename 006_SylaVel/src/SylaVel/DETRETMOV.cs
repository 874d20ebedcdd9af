/*
 * Holds an eight-column record both as properties and as a one-row table. The constructor's call
 * to Nueva defines the columns, with NUMINT_, NUMRET_, CODIGO_, ORDEN_ and TIPO_ non-nullable. It
 * also gives the string columns their lengths, keys the table on NUMINT_, stores a Format entry on
 * NUMINT_ and adds extended properties on CODIGO_, NUMRET_ and TIPO_. SetTable writes the
 * properties as the only row and SetProperty reads one back, so the property list, both copy
 * methods and the columns must change together.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETRETMOV : Tabla
    {
        #region Propiedades
        public int NUMINT_ { get; set; }
        public int NUMRET_ { get; set; }
        public string CODIGO_ { get; set; }
        public Int16 ORDEN_ { get; set; }
        public Int16 TIPO_ { get; set; }
        public string FORMUL_ { get; set; }
        public string VALOR_ { get; set; }
        public Int16 IMPRIM_ { get; set; }
        #endregion

        /// <summary>
        /// Clears all rows, then adds one. NUMRET_, ORDEN_, TIPO_ and IMPRIM_ go in as 0 when never
        /// set, which still satisfies the non-nullable columns.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETRETMOV.CNUMINT_] = NUMINT_;
            r1[DETRETMOV.CNUMRET_] = NUMRET_;
            // The lengths 20, 10240 and 20 passed for CODIGO_, FORMUL_ and VALOR_ match their
            // MaxLength values in Nueva. A longer string throws on assignment, so keep them equal.
            r1[DETRETMOV.CCODIGO_] = FuncionesComunes.Left(CODIGO_, 20);
            r1[DETRETMOV.CORDEN_] = ORDEN_;
            r1[DETRETMOV.CTIPO_] = TIPO_;
            r1[DETRETMOV.CFORMUL_] = FuncionesComunes.Left(FORMUL_, 10240);
            r1[DETRETMOV.CVALOR_] = FuncionesComunes.Left(VALOR_, 20);
            r1[DETRETMOV.CIMPRIM_] = IMPRIM_;
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r means the first row. Any exception is caught and ignored, so a failure
                // stops the copy midway without notice.
                if (r == null) r = Rows[0];
                NUMINT_ = FuncionesComunes.NNInt32(r[DETRETMOV.CNUMINT_]);
                NUMRET_ = FuncionesComunes.NNInt32(r[DETRETMOV.CNUMRET_]);
                CODIGO_ = FuncionesComunes.NNString(r[DETRETMOV.CCODIGO_]);
                ORDEN_ = FuncionesComunes.NNInt16(r[DETRETMOV.CORDEN_]);
                TIPO_ = FuncionesComunes.NNInt16(r[DETRETMOV.CTIPO_]);
                FORMUL_ = FuncionesComunes.NNString(r[DETRETMOV.CFORMUL_]);
                VALOR_ = FuncionesComunes.NNString(r[DETRETMOV.CVALOR_]);
                IMPRIM_ = FuncionesComunes.NNInt16(r[DETRETMOV.CIMPRIM_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETRETMOV(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETRETMOV.TDETRETMOV;
            DataColumn c1 =
                this.Columns.Add(DETRETMOV.CNUMINT_, Type.GetType(DETRETMOV.SInt32));
            c1.Caption = DETRETMOV.__NUMINT;
            c1.AllowDBNull = false;
            // NUMINT_ gets a Format entry with the value FBASERET_ID_RET_M, before any other
            // column exists.
            this.Columns[DETRETMOV.CNUMINT_].ExtendedProperties.Add
                       (DETRETMOV.Format, DETRETMOV.FBASERET_ID_RET_M);

            DataColumn c2 =
                this.Columns.Add(DETRETMOV.CNUMRET_, Type.GetType(DETRETMOV.SInt32));
            c2.Caption = DETRETMOV.__NUMRET;
            c2.AllowDBNull = false;
            DataColumn c3 =
                this.Columns.Add(DETRETMOV.CCODIGO_, Type.GetType(DETRETMOV.SString));
            c3.Caption = DETRETMOV.__CODIGO;
            c3.MaxLength = 20;
            this.CODIGO_ = DETRETMOV.FN;
            // CODIGO_ is both length-limited and non-nullable, and it starts from FN so SetTable
            // has a value for it. FORMUL_ and VALOR_ below start from FN too but may be null in
            // the table.
            c3.AllowDBNull = false;
            DataColumn c4 =
                this.Columns.Add(DETRETMOV.CORDEN_, Type.GetType(DETRETMOV.SInt16));
            c4.Caption = DETRETMOV.__ORDEN;
            c4.AllowDBNull = false;
            DataColumn c5 =
                this.Columns.Add(DETRETMOV.CTIPO_, Type.GetType(DETRETMOV.SInt16));
            c5.Caption = DETRETMOV.__TIPO;
            c5.AllowDBNull = false;
            DataColumn c6 =
                this.Columns.Add(DETRETMOV.CFORMUL_, Type.GetType(DETRETMOV.SString));
            c6.Caption = DETRETMOV.__FORMUL;
            c6.MaxLength = 10240;
            this.FORMUL_ = DETRETMOV.FN;
            DataColumn c7 =
                this.Columns.Add(DETRETMOV.CVALOR_, Type.GetType(DETRETMOV.SString));
            c7.Caption = DETRETMOV.__VALOR;
            c7.MaxLength = 20;
            this.VALOR_ = DETRETMOV.FN;
            this.Columns.Add(DETRETMOV.CIMPRIM_, Type.GetType(DETRETMOV.SInt16)).Caption = DETRETMOV.__IMPRIM;

            // Only NUMINT_ forms the key, so rows with the same NUMRET_ are allowed as long as
            // their NUMINT_ differs.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETRETMOV.CNUMINT_];
            this.PrimaryKey = keys;

            this.Columns[DETRETMOV.CCODIGO_].ExtendedProperties.Add
                       (DETRETMOV.ESTA_FORMULAS, DETRETMOV.CCODIGO_);

            // NUMRET_ points, under the key HRETENCIONES, at the column name CNUMINT_. CODIGO_ and
            // TIPO_ use ESTA_FORMULAS with CCODIGO_ and HNOMBRE with CNUMERO_. Each key can be
            // added to a column once.
            this.Columns[DETRETMOV.CNUMRET_].ExtendedProperties.Add
                       (DETRETMOV.HRETENCIONES, DETRETMOV.CNUMINT_);

            this.Columns[DETRETMOV.CTIPO_].ExtendedProperties.Add
                       (DETRETMOV.HNOMBRE, DETRETMOV.CNUMERO_);

            return;

        }


        #endregion
    }
}
