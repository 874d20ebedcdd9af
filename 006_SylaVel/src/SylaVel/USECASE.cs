/*
 * Maps one use-case record between typed properties and a table that SetTable keeps at one row.
 * Nueva, run once from the constructor, defines fifteen columns with their length limits and null
 * rules and a primary key on the code column, and it gives each string property its starting
 * value. SetTable empties the table and writes the properties into one new row. SetProperty copies
 * a given row back into the properties, or the first stored row when passed null. The length
 * passed to each Left call equals that column's MaxLength, so the two numbers must change
 * together.
 */
using Comunes;
using d = SylaVel.Data;

namespace SylaVel
{
    public partial class USECASE : Tabla
    {
        #region Propiedades
        public string CODIGO_
        { get; set; }

        public string DESCRI_
        { get; set; }

        public bool BLOQUE_
        { get; set; }

        public string RAMA_
        { get; set; }

        public string LABEL_
        { get; set; }

        public bool ESNODO_
        { get; set; }

        public string NODO_
        { get; set; }

        public string FORMUL_
        { get; set; }

        public string PARAME_
        { get; set; }

        public string IMAGE1_
        { get; set; }

        public string IMAGE2_
        { get; set; }

        public bool OCULTA_
        { get; set; }

        public string WEBMNU_
        { get; set; }

        public string WEBURL_
        { get; set; }

        public string CONFIG_
        { get; set; }
        #endregion Propiedades

        /// <summary>
        /// Estructura BOM_UseCase
        /// </summary>
        public override void SetTable()
        {

            // Clearing first leaves exactly one row after each call, so a later SetProperty(null)
            // reads these same values back from Rows[0], and repeated calls cannot collide on the
            // primary key.
            Rows.Clear();
            System.Data.DataRow l_row = NewRow();
            // The limit given to Left here equals the MaxLength set for this column in Nueva (10
            // for the code, 2048 for PRM, 10240 for CFG). A string longer than a column's
            // MaxLength is rejected when it is assigned to the row, so both numbers must be kept
            // equal.
            l_row[d.COD] = FuncionesComunes.Left(this.CODIGO_, 10);
            l_row[d.DES] = FuncionesComunes.Left(this.DESCRI_, 40);
            l_row[d.BLQ] = this.BLOQUE_;
            l_row[d.RAM] = FuncionesComunes.Left(this.RAMA_, 20);
            l_row[d.LAB] = FuncionesComunes.Left(this.LABEL_, 40);
            l_row[d.NOD] = this.ESNODO_;
            // NODO_ is stored under the d.PAR column key, and SetProperty reads it back from
            // d.PAR, so both places must use the same key.
            l_row[d.PAR] = FuncionesComunes.Left(this.NODO_, 10);
            l_row[d.FOR] = FuncionesComunes.Left(this.FORMUL_, 40);
            l_row[d.PRM] = FuncionesComunes.Left(this.PARAME_, 2048);
            l_row[d.IMG] = FuncionesComunes.Left(this.IMAGE1_, 40);
            l_row[d.IMH] = FuncionesComunes.Left(this.IMAGE2_, 40);
            l_row[d.HID] = this.OCULTA_;
            l_row[d.WMN] = FuncionesComunes.Left(this.WEBMNU_, 40);
            l_row[d.WUR] = FuncionesComunes.Left(this.WEBURL_, 100);
            l_row[d.CFG] = FuncionesComunes.Left(this.CONFIG_, 10240);

            // The non-null rules and the primary key are checked when the row is added, so a
            // violation shows up here rather than in the assignments above.
            Rows.Add(l_row);
        }

        /// <summary>
        /// Asigna las propiedades en base a una fila
        /// </summary>
        /// <param name="r">Fila de origen</param>
        public override void SetProperty(System.Data.DataRow r)
        {
            // Any exception while copying is swallowed. Properties assigned before the failing
            // line keep their new values, and the rest keep their previous ones.
            try
            {        
                // A null argument falls back to the first stored row, normally the one written by
                // SetTable. On an empty table Rows[0] throws IndexOutOfRangeException, the catch
                // absorbs it, and no property changes.
                if (r == null)
                    r = Rows[0];

                this.CODIGO_ = r[d.COD].NNString();
                this.DESCRI_ = r[d.DES].NNString();
                this.BLOQUE_ = r[d.BLQ].NNBoolean();
                this.RAMA_ = r[d.RAM].NNString();
                this.LABEL_ = r[d.LAB].NNString();
                this.ESNODO_ = r[d.NOD].NNBoolean();
                this.NODO_ = r[d.PAR].NNString();
                this.FORMUL_ = r[d.FOR].NNString();
                this.PARAME_ = r[d.PRM].NNString();
                this.IMAGE1_ = r[d.IMG].NNString();
                this.IMAGE2_ = r[d.IMH].NNString();
                this.OCULTA_ = r[d.HID].NNBoolean();
                this.WEBMNU_ = r[d.WMN].NNString();
                this.WEBURL_ = r[d.WUR].NNString();
                this.CONFIG_ = r[d.CFG].NNString();
            }
            catch (System.Exception)
            {
            }
        }

        public USECASE(SylaVel.Entorno ENr)
            : base(ENr)
        {
            // Nueva adds columns by name, so it must run only once per instance; a second run
            // would fail on duplicate column names.
            Nueva();
        }

        private void Nueva()
        {
            // Nombre de la tabla
            TableName = d.BOM1;

            // Campos
            var key = Columns.Add(d.COD, System.Type.GetType(d.STR));
            key.Caption = d.CODTIT;
            key.MaxLength = 10;
            // String properties start at STR_DEFAULT, while BLOQUE_, ESNODO_ and OCULTA_ keep
            // false, so a fresh object passed straight to SetTable writes those values.
            CODIGO_ = FuncionesComunes.STR_DEFAULT;
            key.AllowDBNull = false;

            var c2 = Columns.Add(d.DES, System.Type.GetType(d.STR));
            c2.Caption = d.DESTIT;
            c2.MaxLength = 40;
            DESCRI_ = FuncionesComunes.STR_DEFAULT;
            c2.AllowDBNull = false;

            // Boolean columns get no MaxLength and keep AllowDBNull at its default of true, so the
            // table accepts a null in them.
            var c3 = Columns.Add(d.BLQ, System.Type.GetType(d.BOOL));
            c3.Caption = d.STMBLQ;

            var c4 = Columns.Add(d.RAM, System.Type.GetType(d.STR));
            c4.Caption = d.STMRAM;
            c4.MaxLength = 20;
            RAMA_ = FuncionesComunes.STR_DEFAULT;
            c4.AllowDBNull = false;

            var c5 = Columns.Add(d.LAB, System.Type.GetType(d.STR));
            c5.Caption = d.STMLBL;
            c5.MaxLength = 40;
            LABEL_ = FuncionesComunes.STR_DEFAULT;

            var c6 = Columns.Add(d.NOD, System.Type.GetType(d.BOOL));
            c6.Caption = d.STMNOD;

            var c7 = Columns.Add(d.PAR, System.Type.GetType(d.STR));
            c7.Caption = d.HONOD;
            c7.MaxLength = 10;
            NODO_ = FuncionesComunes.STR_DEFAULT;
            c7.AllowDBNull = false;

            var c8 = Columns.Add(d.FOR, System.Type.GetType(d.STR));
            c8.Caption = d.STMFRM;
            c8.MaxLength = 40;
            FORMUL_ = FuncionesComunes.STR_DEFAULT;

            var c9 = Columns.Add(d.PRM, System.Type.GetType(d.STR));
            c9.Caption = d.STMPRM;
            c9.MaxLength = 2048;
            PARAME_ = FuncionesComunes.STR_DEFAULT;

            var c10 = Columns.Add(d.IMG, System.Type.GetType(d.STR));
            c10.Caption = d.STMIMG;
            c10.MaxLength = 40;
            IMAGE1_ = FuncionesComunes.STR_DEFAULT;

            var c11 = Columns.Add(d.IMH, System.Type.GetType(d.STR));
            c11.Caption = d.STMIMH;
            c11.MaxLength = 40;
            IMAGE2_ = FuncionesComunes.STR_DEFAULT;

            var c12 = Columns.Add(d.HID, System.Type.GetType(d.BOOL));
            c12.Caption = d.STMHID;

            var c13 = Columns.Add(d.WMN, System.Type.GetType(d.STR));
            c13.Caption = d.STMWMN;
            c13.MaxLength = 40;
            WEBMNU_ = FuncionesComunes.STR_DEFAULT;

            var c14 = Columns.Add(d.WUR, System.Type.GetType(d.STR));
            c14.Caption = d.STMWUR;
            c14.MaxLength = 100;
            WEBURL_ = FuncionesComunes.STR_DEFAULT;

            var c15 = Columns.Add(d.CFG, System.Type.GetType(d.STR));
            c15.Caption = d.STMCFG;
            c15.MaxLength = 10240;
            CONFIG_ = FuncionesComunes.STR_DEFAULT;

            // The key is the single code column, so a second row with an existing code is rejected
            // with a ConstraintException.
            System.Data.DataColumn[] pk = new System.Data.DataColumn[1];
            pk[0] = Columns[d.COD];
            PrimaryKey = pk;

            // relaciones
            Columns[d.PAR].ExtendedProperties.Add(d.TIT, d.COD);
            // These entries only attach key-value metadata that names the code column. They create
            // no DataRelation or constraint, so the table enforces nothing about the branch or
            // parent values.
            Columns[d.RAM].ExtendedProperties.Add(d.VAL, d.COD);

        }
    }
}
