/*
 * Keeps one record both as typed properties and as a single-row table, and copies between the two.
 * The constructor runs Nueva, which sets the table name, the eight typed columns with captions,
 * the primary key and the extended properties on three columns. SetTable then writes the current
 * properties as the table's only row. SetProperty reads a given row, or the first row, back into
 * the properties. Both copy methods use the same eight columns, so a column added in Nueva needs a
 * matching property, a write here and a read there.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETPLANES_PRO : Tabla
    {
        #region Propiedades
        public int NUMINT_ { get; set; }
        public int NUMPLA_ { get; set; }
        public int NUMPED_ { get; set; }
        public decimal CANPLA_ { get; set; }
        public decimal CANIFA_ { get; set; }
        public Int16 ESEXTE_ { get; set; }
        public Int16 NUMPRO_ { get; set; }
        public int PROVEE_ { get; set; }
        #endregion

        /// <summary>
        /// Clears every row first, so after the call the table holds exactly one row built from the
        /// current properties. Properties never set go in as 0.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETPLANES_PRO.CNUMINT_] = NUMINT_;
            r1[DETPLANES_PRO.CNUMPLA_] = NUMPLA_;
            r1[DETPLANES_PRO.CNUMPED_] = NUMPED_;
            r1[DETPLANES_PRO.CCANPLA_] = CANPLA_;
            r1[DETPLANES_PRO.CCANIFA_] = CANIFA_;
            r1[DETPLANES_PRO.CESEXTE_] = ESEXTE_;
            r1[DETPLANES_PRO.CNUMPRO_] = NUMPRO_;
            r1[DETPLANES_PRO.CPROVEE_] = PROVEE_;
            Rows.Add(r1);
        }

        /// <summary>
        /// When r is null the first row is read; on an empty table that index throws. The catch
        /// swallows any exception, so a failure partway leaves the earlier properties updated and
        /// the later ones unchanged.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null) r = Rows[0];
                NUMINT_ = FuncionesComunes.NNInt32(r[DETPLANES_PRO.CNUMINT_]);
                NUMPLA_ = FuncionesComunes.NNInt32(r[DETPLANES_PRO.CNUMPLA_]);
                NUMPED_ = FuncionesComunes.NNInt32(r[DETPLANES_PRO.CNUMPED_]);
                CANPLA_ = FuncionesComunes.NNDecimal(r[DETPLANES_PRO.CCANPLA_]);
                CANIFA_ = FuncionesComunes.NNDecimal(r[DETPLANES_PRO.CCANIFA_]);
                ESEXTE_ = FuncionesComunes.NNInt16(r[DETPLANES_PRO.CESEXTE_]);
                NUMPRO_ = FuncionesComunes.NNInt16(r[DETPLANES_PRO.CNUMPRO_]);
                PROVEE_ = FuncionesComunes.NNInt32(r[DETPLANES_PRO.CPROVEE_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETPLANES_PRO(Entorno ENr)
            : base(ENr)
        {
            // The column layout has to exist before SetTable or SetProperty look up any column by
            // name.
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETPLANES_PRO.TDETPLANES_PRO;
            DataColumn c1 =
                this.Columns.Add(DETPLANES_PRO.CNUMINT_, Type.GetType(DETPLANES_PRO.SInt32));
            c1.Caption = DETPLANES_PRO.__NUMINT;
            c1.AllowDBNull = false;
            this.Columns.Add(DETPLANES_PRO.CNUMPLA_, Type.GetType(DETPLANES_PRO.SInt32)).Caption = DETPLANES_PRO.__NUMPLA;
            this.Columns.Add(DETPLANES_PRO.CNUMPED_, Type.GetType(DETPLANES_PRO.SInt32)).Caption = DETPLANES_PRO.__NUMPED;
            this.Columns.Add(DETPLANES_PRO.CCANPLA_, Type.GetType(DETPLANES_PRO.SDouble)).Caption = DETPLANES_PRO.__CANPLA;
            this.Columns.Add(DETPLANES_PRO.CCANIFA_, Type.GetType(DETPLANES_PRO.SDouble)).Caption = DETPLANES_PRO.__CANIFA;
            this.Columns.Add(DETPLANES_PRO.CESEXTE_, Type.GetType(DETPLANES_PRO.SInt16)).Caption = DETPLANES_PRO.__ESEXTE;
            this.Columns.Add(DETPLANES_PRO.CNUMPRO_, Type.GetType(DETPLANES_PRO.SInt16)).Caption = DETPLANES_PRO.__NUMPRO;
            this.Columns.Add(DETPLANES_PRO.CPROVEE_, Type.GetType(DETPLANES_PRO.SInt32)).Caption = DETPLANES_PRO.__PROVEE;

            // NUMINT_ alone is the key, so the table rejects two rows with the same NUMINT_.
            // SetTable never hits this because it clears the rows before adding one.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETPLANES_PRO.CNUMINT_];
            this.PrimaryKey = keys;

            // Each extended property stores a key/value pair on the column; here the key is
            // HNUMPED and the value is the column name CNUMINT_. Adding an existing key or column
            // name again throws, so Nueva can run only once per instance.
            this.Columns[DETPLANES_PRO.CNUMPED_].ExtendedProperties.Add
                       (DETPLANES_PRO.HNUMPED, DETPLANES_PRO.CNUMINT_);

            this.Columns[DETPLANES_PRO.CNUMPLA_].ExtendedProperties.Add
                       (DETPLANES_PRO.HNUMPLA, DETPLANES_PRO.CNUMERO_);

            this.Columns[DETPLANES_PRO.CNUMPRO_].ExtendedProperties.Add
                       (DETPLANES_PRO.HNUMPRO, DETPLANES_PRO.CNUMERO_);
            return;

        }


        #endregion
    }
}
