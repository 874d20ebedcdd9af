/*
 * Holds a five-column record both as properties and as a one-row table. The constructor's call to
 * Nueva defines the columns, with NUMINT_ and TIPLAY_ non-nullable and the three string columns
 * capped at 20, 20 and 40 characters. It also keys the table on NUMINT_ and adds one extended
 * property on TIPLAY_. SetTable writes the properties as the only row and SetProperty reads a row
 * back into them.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETTIPOSLAYOUT : Tabla
    {
        #region Propiedades
        public int NUMINT_ { get; set; }
        public Int16 TIPLAY_ { get; set; }
        public string CONTRO_ { get; set; }
        public string FIELD_ { get; set; }
        public string LABEL_ { get; set; }
        #endregion

        /// <summary>
        /// Clears the rows and adds one from the properties. TIPLAY_ goes in as 0 when never set,
        /// which still fills the non-nullable column.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETTIPOSLAYOUT.CNUMINT_] = NUMINT_;
            r1[DETTIPOSLAYOUT.CTIPLAY_] = TIPLAY_;
            // The lengths 20, 20 and 40 match the MaxLength values set in Nueva for CONTRO_,
            // FIELD_ and LABEL_. Exceeding a MaxLength throws, so change each pair together.
            r1[DETTIPOSLAYOUT.CCONTRO_] = FuncionesComunes.Left(CONTRO_, 20);
            r1[DETTIPOSLAYOUT.CFIELD_] = FuncionesComunes.Left(FIELD_, 20);
            r1[DETTIPOSLAYOUT.CLABEL_] = FuncionesComunes.Left(LABEL_, 40);
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r reads the first row. Any exception is caught and discarded, leaving the
                // remaining properties untouched.
                if (r == null) r = Rows[0];
                NUMINT_ = FuncionesComunes.NNInt32(r[DETTIPOSLAYOUT.CNUMINT_]);
                TIPLAY_ = FuncionesComunes.NNInt16(r[DETTIPOSLAYOUT.CTIPLAY_]);
                CONTRO_ = FuncionesComunes.NNString(r[DETTIPOSLAYOUT.CCONTRO_]);
                FIELD_ = FuncionesComunes.NNString(r[DETTIPOSLAYOUT.CFIELD_]);
                LABEL_ = FuncionesComunes.NNString(r[DETTIPOSLAYOUT.CLABEL_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETTIPOSLAYOUT(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETTIPOSLAYOUT.TDETTIPOSLAYOUT;
            DataColumn c1 =
                this.Columns.Add(DETTIPOSLAYOUT.CNUMINT_, Type.GetType(DETTIPOSLAYOUT.SInt32));
            c1.Caption = DETTIPOSLAYOUT.__NUMINT;
            c1.AllowDBNull = false;
            DataColumn c2 =
                this.Columns.Add(DETTIPOSLAYOUT.CTIPLAY_, Type.GetType(DETTIPOSLAYOUT.SInt16));
            c2.Caption = DETTIPOSLAYOUT.__TIPLAY;
            c2.AllowDBNull = false;
            DataColumn c3 =
                this.Columns.Add(DETTIPOSLAYOUT.CCONTRO_, Type.GetType(DETTIPOSLAYOUT.SString));
            c3.Caption = DETTIPOSLAYOUT.__CONTRO;
            c3.MaxLength = 20;
            // The string properties start from FN as their columns are added, so SetTable has a
            // value for each right after construction.
            this.CONTRO_ = DETTIPOSLAYOUT.FN;
            DataColumn c4 =
                this.Columns.Add(DETTIPOSLAYOUT.CFIELD_, Type.GetType(DETTIPOSLAYOUT.SString));
            c4.Caption = DETTIPOSLAYOUT.__FIELD;
            c4.MaxLength = 20;
            this.FIELD_ = DETTIPOSLAYOUT.FN;
            DataColumn c5 =
                this.Columns.Add(DETTIPOSLAYOUT.CLABEL_, Type.GetType(DETTIPOSLAYOUT.SString));
            c5.Caption = DETTIPOSLAYOUT.__LABEL;
            c5.MaxLength = 40;
            this.LABEL_ = DETTIPOSLAYOUT.FN;

            // NUMINT_ alone is the key, so it must be unique within the table even when TIPLAY_ is
            // the same.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETTIPOSLAYOUT.CNUMINT_];
            this.PrimaryKey = keys;

            // TIPLAY_ is the only column here with an extended property: the key HTIPLAY with the
            // column name CNUMERO_. Adding it again would throw, so Nueva runs once.
            this.Columns[DETTIPOSLAYOUT.CTIPLAY_].ExtendedProperties.Add
                       (DETTIPOSLAYOUT.HTIPLAY, DETTIPOSLAYOUT.CNUMERO_);

            return;

        }


        #endregion
    }
}
