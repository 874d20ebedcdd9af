/*
 * Keeps one numbered name, NUMERO_ with NOMBRE_, as a single-row table keyed by the number. The
 * constructor's call to Nueva creates both columns. SetProperty and SetTable then copy between
 * that row and the two properties, in opposite directions.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    public class ATRIBUTOS_TIPOS : Tabla
    {
        #region Public Properties

        public Int32 NUMERO_ { get; set; }

        public String NOMBRE_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_TIPOS(Entorno ENr)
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
                // Passing null reads the first row, the one SetTable adds.
                if (r == null) r = this.Rows[0];
                NUMERO_ = FuncionesComunes.NNInt32(r[d.al.꾎()]);
                NOMBRE_ = FuncionesComunes.NNString(r[d.al.꾉꾖()]);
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
            // Left gets 40, the same limit Nueva gives the name column. Changing one without the
            // other risks a MaxLength rejection.
            r[d.al.꾉꾖()] = FuncionesComunes.Left(NOMBRE_, 40);
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾳();

            DataColumn colNUMERO = this.Columns.Add(d.al.꾎(), Type.GetType(d.al.꽼꾔()));
            colNUMERO.Caption = d.al.꾊꾫();
            colNUMERO.AllowDBNull = false;

            DataColumn colNOMBRE = this.Columns.Add(d.al.꾉꾖(), Type.GetType(d.al.꽭꾕()));
            colNOMBRE.Caption = d.al.꾊꿙();
            colNOMBRE.MaxLength = 40;
            NOMBRE_ = d.al.꾋();

            // Only NUMERO_ is in the key. NOMBRE_ stays nullable and may repeat.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾎()];
            this.PrimaryKey = PrimaryKeyColumns;
        }

        #endregion
    }

    #endregion
}
