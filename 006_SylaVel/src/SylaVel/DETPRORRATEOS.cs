/*
 * Follows the same property/single-row pattern for a six-column record. The constructor's call to
 * Nueva builds the typed columns, a 12-character limit on CUENTA_, the primary key on NUMINT_ and
 * extended properties on CENCOS_ and CUENTA_. SetTable writes the properties as the table's only
 * row, and SetProperty reads a row back into them.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETPRORRATEOS : Tabla
    {
        #region Propiedades
        public int NUMINT_ { get; set; }
        public DateTime FECDES_ { get; set; }
        public DateTime FECHAS_ { get; set; }
        public string CUENTA_ { get; set; }
        public Int16 CENCOS_ { get; set; }
        public decimal PORCEN_ { get; set; }
        #endregion

        /// <summary>
        /// Because the rows are cleared first, the table ends with this single row. DateTime
        /// properties never set go in as DateTime.MinValue and numeric ones as 0.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETPRORRATEOS.CNUMINT_] = NUMINT_;
            r1[DETPRORRATEOS.CFECDES_] = FECDES_;
            r1[DETPRORRATEOS.CFECHAS_] = FECHAS_;
            // The 12 here matches the MaxLength that Nueva gives this column. Assigning a longer
            // string to a column with MaxLength throws, so the two numbers have to change
            // together.
            r1[DETPRORRATEOS.CCUENTA_] = FuncionesComunes.Left(CUENTA_, 12);
            r1[DETPRORRATEOS.CCENCOS_] = CENCOS_;
            r1[DETPRORRATEOS.CPORCEN_] = PORCEN_;
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r means the first row. Any exception, including one from an empty table,
                // is caught, and the properties stay as far as the reading got.
                if (r == null) r = Rows[0];
                NUMINT_ = FuncionesComunes.NNInt32(r[DETPRORRATEOS.CNUMINT_]);
                FECDES_ = FuncionesComunes.NNDateTime(r[DETPRORRATEOS.CFECDES_]);
                FECHAS_ = FuncionesComunes.NNDateTime(r[DETPRORRATEOS.CFECHAS_]);
                CUENTA_ = FuncionesComunes.NNString(r[DETPRORRATEOS.CCUENTA_]);
                CENCOS_ = FuncionesComunes.NNInt16(r[DETPRORRATEOS.CCENCOS_]);
                PORCEN_ = FuncionesComunes.NNDecimal(r[DETPRORRATEOS.CPORCEN_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETPRORRATEOS(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETPRORRATEOS.TDETPRORRATEOS;
            DataColumn c1 =
                this.Columns.Add(DETPRORRATEOS.CNUMINT_, Type.GetType(DETPRORRATEOS.SInt32));
            c1.Caption = DETPRORRATEOS.__NUMINT;
            c1.AllowDBNull = false;
            this.Columns.Add(DETPRORRATEOS.CFECDES_, Type.GetType(DETPRORRATEOS.SDateTime)).Caption = DETPRORRATEOS.__FECDES;
            this.Columns.Add(DETPRORRATEOS.CFECHAS_, Type.GetType(DETPRORRATEOS.SDateTime)).Caption = DETPRORRATEOS.__FECHAS;
            DataColumn c2 =
                this.Columns.Add(DETPRORRATEOS.CCUENTA_, Type.GetType(DETPRORRATEOS.SString));
            c2.Caption = DETPRORRATEOS.__CUENTA;
            c2.MaxLength = 12;
            // CUENTA_ starts from FN, so a row built right after construction has that value for
            // it. The other properties keep their type defaults.
            this.CUENTA_ = DETPRORRATEOS.FN;
            this.Columns.Add(DETPRORRATEOS.CCENCOS_, Type.GetType(DETPRORRATEOS.SInt16)).Caption = DETPRORRATEOS.__CENCOS;
            this.Columns.Add(DETPRORRATEOS.CPORCEN_, Type.GetType(DETPRORRATEOS.SDouble)).Caption = DETPRORRATEOS.__PORCEN;

            // The key is on NUMINT_ only, and that column was made non-nullable above.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETPRORRATEOS.CNUMINT_];
            this.PrimaryKey = keys;


            this.Columns[DETPRORRATEOS.CCENCOS_].ExtendedProperties.Add
                       (DETPRORRATEOS.HCENCOS, DETPRORRATEOS.CNUMERO_);

            // The CUENTA_ entry uses the key HCUENTA and names CCUENTA_, while the CENCOS_ entry
            // above names CNUMERO_.
            this.Columns[DETPRORRATEOS.CCUENTA_].ExtendedProperties.Add
                       (DETPRORRATEOS.HCUENTA, DETPRORRATEOS.CCUENTA_);

            return;

        }


        #endregion
    }
}
