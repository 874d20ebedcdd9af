/*
 * Holds a fourteen-column record both as typed properties and as a one-row table. The
 * constructor's call to Nueva defines the typed columns and makes NUMINT_, ASIENT_, REGLON_ and
 * COMPRO_ non-nullable. It gives the nine string columns limits between 3 and 10240 characters,
 * keys the table on NUMINT_ and adds a Format entry plus extended properties on COMPRO_ and
 * ASIENT_. SetTable writes the properties as the table's only row and SetProperty reads a row
 * back. Each column appears in four places: a property, SetTable, SetProperty and Nueva, and all
 * four must match.
 */
using Comunes;
using System;
using System.Data;

namespace SylaVel
{
    public partial class DETRETENCIONES : Tabla
    {
        #region Propiedades
        public int NUMINT_ { get; set; }
        public int ASIENT_ { get; set; }
        public Int16 REGLON_ { get; set; }
        public string COMPRO_ { get; set; }
        public string DESCRI_ { get; set; }
        public decimal TOTAL_ { get; set; }
        public string OBSERV_ { get; set; }
        public string NUMERO_ { get; set; }
        public DateTime FECHA_ { get; set; }
        public string CERTIF_ { get; set; }
        public string CERCOD_ { get; set; }
        public string CEREST_ { get; set; }
        public DateTime CERFEC_ { get; set; }
        public string CERDET_ { get; set; }
        #endregion

        /// <summary>
        /// Clears every row first, so the table ends with exactly this row. FECHA_ and CERFEC_ go
        /// in as DateTime.MinValue and the numeric fields as 0 when never set.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow r1 = NewRow();
            r1[DETRETENCIONES.CNUMINT_] = NUMINT_;
            r1[DETRETENCIONES.CASIENT_] = ASIENT_;
            r1[DETRETENCIONES.CREGLON_] = REGLON_;
            // Each length passed to Left matches that column's MaxLength in Nueva: 3, 40, 10240,
            // 40, 40, 40, 10 and 300 in this order. A string longer than MaxLength makes the row
            // throw, so a change to one number needs the same change to the other.
            r1[DETRETENCIONES.CCOMPRO_] = FuncionesComunes.Left(COMPRO_, 3);
            r1[DETRETENCIONES.CDESCRI_] = FuncionesComunes.Left(DESCRI_, 40);
            r1[DETRETENCIONES.CTOTAL_] = TOTAL_;
            r1[DETRETENCIONES.COBSERV_] = FuncionesComunes.Left(OBSERV_, 10240);
            r1[DETRETENCIONES.CNUMERO_] = FuncionesComunes.Left(NUMERO_, 40);
            r1[DETRETENCIONES.CFECHA_] = FECHA_;
            r1[DETRETENCIONES.CCERTIF_] = FuncionesComunes.Left(CERTIF_, 40);
            r1[DETRETENCIONES.CCERCOD_] = FuncionesComunes.Left(CERCOD_, 40);
            r1[DETRETENCIONES.CCEREST_] = FuncionesComunes.Left(CEREST_, 10);
            r1[DETRETENCIONES.CCERFEC_] = CERFEC_;
            r1[DETRETENCIONES.CCERDET_] = FuncionesComunes.Left(CERDET_, 300);
            Rows.Add(r1);
        }

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null r falls back to the first row. Any exception, such as an empty table or a
                // failed conversion, is swallowed. Properties read before the failure keep their
                // new values, and the rest keep their old ones.
                if (r == null) r = Rows[0];
                NUMINT_ = FuncionesComunes.NNInt32(r[DETRETENCIONES.CNUMINT_]);
                ASIENT_ = FuncionesComunes.NNInt32(r[DETRETENCIONES.CASIENT_]);
                REGLON_ = FuncionesComunes.NNInt16(r[DETRETENCIONES.CREGLON_]);
                COMPRO_ = FuncionesComunes.NNString(r[DETRETENCIONES.CCOMPRO_]);
                DESCRI_ = FuncionesComunes.NNString(r[DETRETENCIONES.CDESCRI_]);
                TOTAL_ = FuncionesComunes.NNDecimal(r[DETRETENCIONES.CTOTAL_]);
                OBSERV_ = FuncionesComunes.NNString(r[DETRETENCIONES.COBSERV_]);
                NUMERO_ = FuncionesComunes.NNString(r[DETRETENCIONES.CNUMERO_]);
                FECHA_ = FuncionesComunes.NNDateTime(r[DETRETENCIONES.CFECHA_]);
                CERTIF_ = FuncionesComunes.NNString(r[DETRETENCIONES.CCERTIF_]);
                CERCOD_ = FuncionesComunes.NNString(r[DETRETENCIONES.CCERCOD_]);
                CEREST_ = FuncionesComunes.NNString(r[DETRETENCIONES.CCEREST_]);
                CERFEC_ = FuncionesComunes.NNDateTime(r[DETRETENCIONES.CCERFEC_]);
                CERDET_ = FuncionesComunes.NNString(r[DETRETENCIONES.CCERDET_]);
            }
            catch (Exception e) { }
        }

        #region constructor
        public DETRETENCIONES(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            this.TableName = DETRETENCIONES.TDETRETENCIONES;
            DataColumn c1 =
                this.Columns.Add(DETRETENCIONES.CNUMINT_, Type.GetType(DETRETENCIONES.SInt32));
            c1.Caption = DETRETENCIONES.__NUMINT;
            c1.AllowDBNull = false;
            // The Format entry on NUMINT_ stores FBASERET_ID_RET. It sits alongside the primary
            // key set further down.
            this.Columns[DETRETENCIONES.CNUMINT_].ExtendedProperties.Add
                       (DETRETENCIONES.Format, DETRETENCIONES.FBASERET_ID_RET);

            DataColumn c2 =
                this.Columns.Add(DETRETENCIONES.CASIENT_, Type.GetType(DETRETENCIONES.SInt32));
            c2.Caption = DETRETENCIONES.__ASIENT;
            // ASIENT_, REGLON_ and COMPRO_ are non-nullable like NUMINT_. A row made outside
            // SetTable must fill them before Rows.Add, or the add throws.
            c2.AllowDBNull = false;
            DataColumn c3 =
                this.Columns.Add(DETRETENCIONES.CREGLON_, Type.GetType(DETRETENCIONES.SInt16));
            c3.Caption = DETRETENCIONES.__REGLON;
            c3.AllowDBNull = false;
            DataColumn c4 =
                this.Columns.Add(DETRETENCIONES.CCOMPRO_, Type.GetType(DETRETENCIONES.SString));
            c4.Caption = DETRETENCIONES.__COMPRO;
            c4.MaxLength = 3;
            // Each string property starts from FN as its column is added, so a row built straight
            // after construction has a value for every string column.
            this.COMPRO_ = DETRETENCIONES.FN;
            c4.AllowDBNull = false;
            DataColumn c5 =
                this.Columns.Add(DETRETENCIONES.CDESCRI_, Type.GetType(DETRETENCIONES.SString));
            c5.Caption = DETRETENCIONES.__DESCRI;
            c5.MaxLength = 40;
            this.DESCRI_ = DETRETENCIONES.FN;
            this.Columns.Add(DETRETENCIONES.CTOTAL_, Type.GetType(DETRETENCIONES.SDouble)).Caption = DETRETENCIONES.__TOTAL;
            DataColumn c6 =
                this.Columns.Add(DETRETENCIONES.COBSERV_, Type.GetType(DETRETENCIONES.SString));
            c6.Caption = DETRETENCIONES.__OBSERV;
            c6.MaxLength = 10240;
            this.OBSERV_ = DETRETENCIONES.FN;
            DataColumn c7 =
                this.Columns.Add(DETRETENCIONES.CNUMERO_, Type.GetType(DETRETENCIONES.SString));
            c7.Caption = DETRETENCIONES.__NUMERO;
            c7.MaxLength = 40;
            this.NUMERO_ = DETRETENCIONES.FN;
            this.Columns.Add(DETRETENCIONES.CFECHA_, Type.GetType(DETRETENCIONES.SDateTime)).Caption = DETRETENCIONES.__FECHA;
            DataColumn c8 =
                this.Columns.Add(DETRETENCIONES.CCERTIF_, Type.GetType(DETRETENCIONES.SString));
            c8.Caption = DETRETENCIONES.__CERTIF;
            c8.MaxLength = 40;
            this.CERTIF_ = DETRETENCIONES.FN;
            DataColumn c9 =
                this.Columns.Add(DETRETENCIONES.CCERCOD_, Type.GetType(DETRETENCIONES.SString));
            c9.Caption = DETRETENCIONES.__CERCOD;
            c9.MaxLength = 40;
            this.CERCOD_ = DETRETENCIONES.FN;
            DataColumn c10 =
                this.Columns.Add(DETRETENCIONES.CCEREST_, Type.GetType(DETRETENCIONES.SString));
            c10.Caption = DETRETENCIONES.__CEREST;
            c10.MaxLength = 10;
            this.CEREST_ = DETRETENCIONES.FN;
            this.Columns.Add(DETRETENCIONES.CCERFEC_, Type.GetType(DETRETENCIONES.SDateTime)).Caption = DETRETENCIONES.__CERFEC;
            DataColumn c11 =
                this.Columns.Add(DETRETENCIONES.CCERDET_, Type.GetType(DETRETENCIONES.SString));
            c11.Caption = DETRETENCIONES.__CERDET;
            c11.MaxLength = 300;
            this.CERDET_ = DETRETENCIONES.FN;

            // The key is NUMINT_ only; REGLON_ and ASIENT_ are not part of it, so two rows with
            // equal NUMINT_ clash even if they differ in those columns.
            DataColumn[] keys = new DataColumn[1];
            keys[0] = this.Columns[DETRETENCIONES.CNUMINT_];
            this.PrimaryKey = keys;

            // COMPRO_ gets the key ESTA_COMPROBANTES with CCODIGO_, and ASIENT_ gets HASIENTOS
            // with its own column name CASIENT_. Adding either key twice throws, which is one
            // reason Nueva runs only from the constructor.
            this.Columns[DETRETENCIONES.CCOMPRO_].ExtendedProperties.Add
                       (DETRETENCIONES.ESTA_COMPROBANTES, DETRETENCIONES.CCODIGO_);

            this.Columns[DETRETENCIONES.CASIENT_].ExtendedProperties.Add
                       (DETRETENCIONES.HASIENTOS, DETRETENCIONES.CASIENT_);

            return;

        }


        #endregion
    }
}
