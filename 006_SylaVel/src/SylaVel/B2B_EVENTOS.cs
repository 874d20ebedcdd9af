/*
 * Records one event as a single-row table keyed by the Int64 NUMERO_. It carries session, date,
 * type, account, article, quantity, amount, internal number, text, result and data fields. The
 * constructor runs Nueva, which creates all twelve columns and gives the four strings a starting
 * value. SetProperty reads each column with the NN helper that matches its property's type (Int64,
 * Int32, DateTime, Decimal or String). SetTable clears the table and writes a single row, passing
 * TIPO_, CODART_, TEXTO_ and DATOS_ through Left with 12, 20, 200 and 1000.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    public class B2B_EVENTOS : Tabla
    {
        #region Public Properties

        /// <summary>
        /// NUMERO_ is the only key column. It is the only Int64 property in this document; every
        /// other NUMERO_ here is Int32.
        /// </summary>
        public Int64 NUMERO_ { get; set; }

        public Int32 SESION_ { get; set; }

        public DateTime FECHA_ { get; set; }

        public String TIPO_ { get; set; }

        public Int32 CTACTE_ { get; set; }

        public String CODART_ { get; set; }

        public Decimal CANTID_ { get; set; }

        public Decimal IMPORT_ { get; set; }

        public Int32 NUMINT_ { get; set; }

        public String TEXTO_ { get; set; }

        public Int32 RESULT_ { get; set; }

        public String DATOS_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public B2B_EVENTOS(Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        #endregion

        #region Public Methods

        public override void SetProperty(DataRow r)
        {
            try
            {
                // When no row is supplied, the first row of the table is read.
                if (r == null) r = this.Rows[0];
                NUMERO_ = FuncionesComunes.NNInt64(r[d.al.꾎()]);
                SESION_ = FuncionesComunes.NNInt32(r[d.al.꾆꾜()]);
                FECHA_ = FuncionesComunes.NNDateTime(r[d.al.꽻꽴()]);
                TIPO_ = FuncionesComunes.NNString(r[d.al.꾉꽮()]);
                CTACTE_ = FuncionesComunes.NNInt32(r[d.al.꾆꾬()]);
                CODART_ = FuncionesComunes.NNString(r[d.al.꽫꾑()]);
                CANTID_ = FuncionesComunes.NNDecimal(r[d.al.꾋꽪()]);
                IMPORT_ = FuncionesComunes.NNDecimal(r[d.al.꾆꿉()]);
                NUMINT_ = FuncionesComunes.NNInt32(r[d.al.꾉꽩()]);
                TEXTO_ = FuncionesComunes.NNString(r[d.al.꾆꽤()]);
                RESULT_ = FuncionesComunes.NNInt32(r[d.al.꾆꽸()]);
                DATOS_ = FuncionesComunes.NNString(r[d.al.꾆꾑()]);
            }
            catch (Exception ex)
            {

            }
        }

        public override void SetTable()
        {
            this.Rows.Clear();
            DataRow r = this.NewRow();
            r[d.al.꾎()] = NUMERO_;
            r[d.al.꾆꾜()] = SESION_;
            // FECHA_ is never assigned in the constructor. On an object that was never loaded, it
            // writes DateTime.MinValue into the non-null date column.
            r[d.al.꽻꽴()] = FECHA_;
            // The four Left lengths, 12, 20, 200 and 1000, match the MaxLength values set on TIPO,
            // CODART, TEXTO and DATOS in Nueva. A longer string would be refused by its column.
            r[d.al.꾉꽮()] = FuncionesComunes.Left(TIPO_, 12);
            r[d.al.꾆꾬()] = CTACTE_;
            r[d.al.꽫꾑()] = FuncionesComunes.Left(CODART_, 20);
            // CANTID_ and IMPORT_ are Decimal properties placed in columns that share one type
            // name, and SetProperty reads both with NNDecimal.
            r[d.al.꾋꽪()] = CANTID_;
            r[d.al.꾆꿉()] = IMPORT_;
            r[d.al.꾉꽩()] = NUMINT_;
            r[d.al.꾆꽤()] = FuncionesComunes.Left(TEXTO_, 200);
            r[d.al.꾆꽸()] = RESULT_;
            r[d.al.꾆꾑()] = FuncionesComunes.Left(DATOS_, 1000);
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾮();

            // NUMERO uses a type name different from the other integer columns, in line with its
            // Int64 property and the NNInt64 read.
            DataColumn colNUMERO = this.Columns.Add(d.al.꾎(), Type.GetType(d.al.꾒꾑()));
            colNUMERO.Caption = d.al.꾊꾫();
            colNUMERO.AllowDBNull = false;

            DataColumn colSESION = this.Columns.Add(d.al.꾆꾜(), Type.GetType(d.al.꽼꾔()));
            colSESION.Caption = d.al.꾆꾯();

            // Only NUMERO, FECHA and TIPO are non-null. The other columns accept null, although
            // their value-type properties always write a value.
            DataColumn colFECHA = this.Columns.Add(d.al.꽻꽴(), Type.GetType(d.al.꾊꿖()));
            colFECHA.Caption = d.al.꾋꾢();
            colFECHA.AllowDBNull = false;

            DataColumn colTIPO = this.Columns.Add(d.al.꾉꽮(), Type.GetType(d.al.꽭꾕()));
            colTIPO.Caption = d.al.꿏꿂();
            colTIPO.MaxLength = 12;
            TIPO_ = d.al.꾋();
            colTIPO.AllowDBNull = false;

            DataColumn colCTACTE = this.Columns.Add(d.al.꾆꾬(), Type.GetType(d.al.꽼꾔()));
            colCTACTE.Caption = d.al.꾆꾟();

            DataColumn colCODART = this.Columns.Add(d.al.꽫꾑(), Type.GetType(d.al.꽭꾕()));
            colCODART.Caption = d.al.꿏꾿();
            colCODART.MaxLength = 20;
            CODART_ = d.al.꾋();
            
            DataColumn colCANTID = this.Columns.Add(d.al.꾋꽪(), Type.GetType(d.al.꾉꽦()));
            colCANTID.Caption = d.al.꿑꿕();

            DataColumn colIMPORT = this.Columns.Add(d.al.꾆꿉(), Type.GetType(d.al.꾉꽦()));
            colIMPORT.Caption = d.al.꾆꾎();

            DataColumn colNUMINT = this.Columns.Add(d.al.꾉꽩(), Type.GetType(d.al.꽼꾔()));
            colNUMINT.Caption = d.al.꾋꿋();

            DataColumn colTEXTO = this.Columns.Add(d.al.꾆꽤(), Type.GetType(d.al.꽭꾕()));
            colTEXTO.Caption = d.al.꾆꽮();
            colTEXTO.MaxLength = 200;
            TEXTO_ = d.al.꾋();

            DataColumn colRESULT = this.Columns.Add(d.al.꾆꽸(), Type.GetType(d.al.꽼꾔()));
            colRESULT.Caption = d.al.꾆꿐();

            DataColumn colDATOS = this.Columns.Add(d.al.꾆꾑(), Type.GetType(d.al.꽭꾕()));
            colDATOS.Caption = d.al.꾊꾀();
            colDATOS.MaxLength = 1000;
            DATOS_ = d.al.꾋();

            // Events are unique by NUMERO_ alone. Two events with the same number clash whatever
            // their other fields hold.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾎()];
            this.PrimaryKey = PrimaryKeyColumns;
        }
        #endregion
    }
    #endregion

}
