/*
 * Holds a seven-column record both as properties and as a one-row table. The constructor's call to
 * Nueva defines the columns, with NUMERO_, CODIGO_, ORDEN_, TIPO_ and COMPRO_ made non-nullable
 * and FORMUL_ allowed up to 10240 characters. It also sets the key on NUMERO_, a Format entry on
 * NUMERO_ and extended properties on CODIGO_, COMPRO_ and TIPO_. SetTable writes the properties as
 * the only row and SetProperty reads a row back into them.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETRETDINAMICAS : Tabla
    {
        #region Propiedades
        public int NUMERO_ { get; set; }
        public string CODIGO_ { get; set; }
        public Int16 ORDEN_ { get; set; }
        public Int16 TIPO_ { get; set; }
        public string FORMUL_ { get; set; }
        public string COMPRO_ { get; set; }
        public Int16 IMPRIM_ { get; set; }
        #endregion

        /// <summary>
        /// Clears all rows before adding one. Every column gets a value from its property, and the
        /// Int16 ones get 0 when never set.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETRETDINAMICAS.CNUMERO_] = NUMERO_;
            // The lengths passed here, 20, 10240 and 3, match the MaxLength values in Nueva. A
            // longer string in a MaxLength column throws, so change each pair together.
            r1[DETRETDINAMICAS.CCODIGO_] = FuncionesComunes.Left(CODIGO_, 20);
            r1[DETRETDINAMICAS.CORDEN_] = ORDEN_;
            r1[DETRETDINAMICAS.CTIPO_] = TIPO_;
            r1[DETRETDINAMICAS.CFORMUL_] = FuncionesComunes.Left(FORMUL_, 10240);
            r1[DETRETDINAMICAS.CCOMPRO_] = FuncionesComunes.Left(COMPRO_, 3);
            r1[DETRETDINAMICAS.CIMPRIM_] = IMPRIM_;
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r reads the first row. Any exception is swallowed, which leaves the
                // properties partly read if a column lookup or conversion fails.
                if (r == null) r = Rows[0];
                NUMERO_ = FuncionesComunes.NNInt32(r[DETRETDINAMICAS.CNUMERO_]);
                CODIGO_ = FuncionesComunes.NNString(r[DETRETDINAMICAS.CCODIGO_]);
                ORDEN_ = FuncionesComunes.NNInt16(r[DETRETDINAMICAS.CORDEN_]);
                TIPO_ = FuncionesComunes.NNInt16(r[DETRETDINAMICAS.CTIPO_]);
                FORMUL_ = FuncionesComunes.NNString(r[DETRETDINAMICAS.CFORMUL_]);
                COMPRO_ = FuncionesComunes.NNString(r[DETRETDINAMICAS.CCOMPRO_]);
                IMPRIM_ = FuncionesComunes.NNInt16(r[DETRETDINAMICAS.CIMPRIM_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETRETDINAMICAS(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETRETDINAMICAS.TDETRETDINAMICAS;
            DataColumn c1 =
                this.Columns.Add(DETRETDINAMICAS.CNUMERO_, Type.GetType(DETRETDINAMICAS.SInt32));
            c1.Caption = DETRETDINAMICAS.__NUMERO;
            c1.AllowDBNull = false;
            // NUMERO_ gets its own entry under the key Format, whose value is JBASERET_ID_RET_D,
            // before the other columns are added.
            this.Columns[DETRETDINAMICAS.CNUMERO_].ExtendedProperties.Add
                       (DETRETDINAMICAS.Format, DETRETDINAMICAS.JBASERET_ID_RET_D);

            DataColumn c2 =
                this.Columns.Add(DETRETDINAMICAS.CCODIGO_, Type.GetType(DETRETDINAMICAS.SString));
            c2.Caption = DETRETDINAMICAS.__CODIGO;
            c2.MaxLength = 20;
            this.CODIGO_ = DETRETDINAMICAS.FN;
            // Non-nullable here means a row made elsewhere with NewRow must have CODIGO_, ORDEN_,
            // TIPO_ and COMPRO_ filled before Rows.Add, or the add throws.
            c2.AllowDBNull = false;
            DataColumn c3 =
                this.Columns.Add(DETRETDINAMICAS.CORDEN_, Type.GetType(DETRETDINAMICAS.SInt16));
            c3.Caption = DETRETDINAMICAS.__ORDEN;
            c3.AllowDBNull = false;
            DataColumn c4 =
                this.Columns.Add(DETRETDINAMICAS.CTIPO_, Type.GetType(DETRETDINAMICAS.SInt16));
            c4.Caption = DETRETDINAMICAS.__TIPO;
            c4.AllowDBNull = false;
            DataColumn c5 =
                this.Columns.Add(DETRETDINAMICAS.CFORMUL_, Type.GetType(DETRETDINAMICAS.SString));
            c5.Caption = DETRETDINAMICAS.__FORMUL;
            c5.MaxLength = 10240;
            // FORMUL_ and COMPRO_ start from FN, like CODIGO_ above, so SetTable has something to
            // write for each before a caller assigns one.
            this.FORMUL_ = DETRETDINAMICAS.FN;
            DataColumn c6 =
                this.Columns.Add(DETRETDINAMICAS.CCOMPRO_, Type.GetType(DETRETDINAMICAS.SString));
            c6.Caption = DETRETDINAMICAS.__COMPRO;
            c6.MaxLength = 3;
            this.COMPRO_ = DETRETDINAMICAS.FN;
            c6.AllowDBNull = false;
            this.Columns.Add(DETRETDINAMICAS.CIMPRIM_, Type.GetType(DETRETDINAMICAS.SInt16)).Caption = DETRETDINAMICAS.__IMPRIM;

            // NUMERO_ alone is the key, so NUMERO_ values must be unique within the table.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETRETDINAMICAS.CNUMERO_];
            this.PrimaryKey = keys;

            // CODIGO_ and COMPRO_ both name CCODIGO_ but under different keys, ESTA_FORMULAS and
            // ESTA_COMPROBANTES. TIPO_ gets HNOMBRE with CNUMERO_.
            this.Columns[DETRETDINAMICAS.CCODIGO_].ExtendedProperties.Add
                       (DETRETDINAMICAS.ESTA_FORMULAS, DETRETDINAMICAS.CCODIGO_);

            this.Columns[DETRETDINAMICAS.CCOMPRO_].ExtendedProperties.Add
                       (DETRETDINAMICAS.ESTA_COMPROBANTES, DETRETDINAMICAS.CCODIGO_);

            this.Columns[DETRETDINAMICAS.CTIPO_].ExtendedProperties.Add
                       (DETRETDINAMICAS.HNOMBRE, DETRETDINAMICAS.CNUMERO_);

            return;

        }


        #endregion
    }
}
