/*
 * Holds a six-column record both as properties and as a one-row table. The constructor's call to
 * Nueva defines the typed columns, the 20- and 250-character limits on ARTICU_ and NOMART_, the
 * primary key on NUMERO_ and extended properties on ARTICU_ and ORDREP_. SetTable writes the
 * properties as the only row and SetProperty reads a row back, so the property list, both copy
 * methods and the columns must stay in step.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETREPUESTOSOR : Tabla
    {
        #region Propiedades
        public int NUMERO_ { get; set; }
        public int ORDREP_ { get; set; }
        public int CANTID_ { get; set; }
        public string ARTICU_ { get; set; }
        public decimal PRECIO_ { get; set; }
        public string NOMART_ { get; set; }
        #endregion

        /// <summary>
        /// Clears all rows, then adds one row from the current properties. CANTID_ and ORDREP_ go
        /// in as 0 when never set.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETREPUESTOSOR.CNUMERO_] = NUMERO_;
            r1[DETREPUESTOSOR.CORDREP_] = ORDREP_;
            r1[DETREPUESTOSOR.CCANTID_] = CANTID_;
            // The 20 here and the 250 for NOMART_ below match the MaxLength values set in Nueva. A
            // longer value reaching the column would throw, so keep each pair equal.
            r1[DETREPUESTOSOR.CARTICU_] = FuncionesComunes.Left(ARTICU_, 20);
            r1[DETREPUESTOSOR.CPRECIO_] = PRECIO_;
            r1[DETREPUESTOSOR.CNOMART_] = FuncionesComunes.Left(NOMART_, 250);
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r reads the first row. The catch swallows any exception, such as one from
                // an empty table, and leaves later properties unchanged.
                if (r == null) r = Rows[0];
                NUMERO_ = FuncionesComunes.NNInt32(r[DETREPUESTOSOR.CNUMERO_]);
                ORDREP_ = FuncionesComunes.NNInt32(r[DETREPUESTOSOR.CORDREP_]);
                CANTID_ = FuncionesComunes.NNInt32(r[DETREPUESTOSOR.CCANTID_]);
                ARTICU_ = FuncionesComunes.NNString(r[DETREPUESTOSOR.CARTICU_]);
                PRECIO_ = FuncionesComunes.NNDecimal(r[DETREPUESTOSOR.CPRECIO_]);
                NOMART_ = FuncionesComunes.NNString(r[DETREPUESTOSOR.CNOMART_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETREPUESTOSOR(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETREPUESTOSOR.TDETREPUESTOSOR;
            DataColumn c1 =
                this.Columns.Add(DETREPUESTOSOR.CNUMERO_, Type.GetType(DETREPUESTOSOR.SInt32));
            c1.Caption = DETREPUESTOSOR.__NUMERO;
            c1.AllowDBNull = false;
            this.Columns.Add(DETREPUESTOSOR.CORDREP_, Type.GetType(DETREPUESTOSOR.SInt32)).Caption = DETREPUESTOSOR.__ORDREP;
            this.Columns.Add(DETREPUESTOSOR.CCANTID_, Type.GetType(DETREPUESTOSOR.SInt32)).Caption = DETREPUESTOSOR.__CANTID;
            DataColumn c2 =
                this.Columns.Add(DETREPUESTOSOR.CARTICU_, Type.GetType(DETREPUESTOSOR.SString));
            c2.Caption = DETREPUESTOSOR.__ARTICU;
            c2.MaxLength = 20;
            // ARTICU_ and NOMART_ start from FN, so SetTable has a value for them before any
            // caller assigns one.
            this.ARTICU_ = DETREPUESTOSOR.FN;
            this.Columns.Add(DETREPUESTOSOR.CPRECIO_, Type.GetType(DETREPUESTOSOR.SDouble)).Caption = DETREPUESTOSOR.__PRECIO;
            DataColumn c3 =
                this.Columns.Add(DETREPUESTOSOR.CNOMART_, Type.GetType(DETREPUESTOSOR.SString));
            c3.Caption = DETREPUESTOSOR.__NOMART;
            c3.MaxLength = 250;
            this.NOMART_ = DETREPUESTOSOR.FN;

            // NUMERO_ is the only key column, so two rows may not share a NUMERO_.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETREPUESTOSOR.CNUMERO_];
            this.PrimaryKey = keys;


            // ARTICU_ gets the key HOJA_ARTICULOS with the column name CCODIGO_, and ORDREP_ gets
            // HORDREP with CNUMERO_. Repeating either key throws.
            this.Columns[DETREPUESTOSOR.CARTICU_].ExtendedProperties.Add
                       (DETREPUESTOSOR.HOJA_ARTICULOS, DETREPUESTOSOR.CCODIGO_);

            this.Columns[DETREPUESTOSOR.CORDREP_].ExtendedProperties.Add
                       (DETREPUESTOSOR.HORDREP, DETREPUESTOSOR.CNUMERO_);

            return;

        }


        #endregion
    }
}
