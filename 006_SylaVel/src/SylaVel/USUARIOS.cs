/*
 * Maps one user record between typed properties and a table that SetTable keeps at one row. Nueva,
 * run once from the constructor, declares nineteen columns with their string limits and null
 * rules, and puts the primary key on the short user number. SetTable replaces all rows with one
 * row built from the properties. SetProperty copies a given row back into the properties, or the
 * first stored row when passed null. Numeric, boolean and date properties are never initialised,
 * so a fresh object sends 0, false and DateTime.MinValue into SetTable.
 */
using Comunes;
using d = SylaVel.Data;

namespace SylaVel
{
    public partial class USUARIOS : Tabla
    {
        #region Propiedades
        public short NUMERO_
        { get; set; }

        public string LOGIN_
        { get; set; }

        public string NOMBRE_
        { get; set; }

        public string CLAVE_
        { get; set; }

        public short AREA_
        { get; set; }

        public bool HABILI_
        { get; set; }

        public short UNINEG_
        { get; set; }

        public bool ESROOT_
        { get; set; }

        public string PATH_
        { get; set; }

        public string URL_
        { get; set; }

        public short DEPOSI_
        { get; set; }

        public string EMAIL_
        { get; set; }

        public short PTOVTA_
        { get; set; }

        public System.DateTime ACTIVO_
        { get; set; }

        public string MFA_SECRET_
        { get; set; }

        public bool MFA_HABILITADO_
        { get; set; }

        public System.DateTime MFA_FECHA_ALTA_
        { get; set; }

        public long MFA_ULTIMO_CONTADOR_
        { get; set; }

        public bool MFA_FORZAR_REENROL_
        { get; set; }
        #endregion Propiedades

        /// <summary>
        /// Estructura BOM_Usuarios
        /// </summary>
        public override void SetTable()
        {

            // Clearing before adding leaves at most one row, which SetProperty(null) then reads
            // back as Rows[0]. It also means NUMERO_ cannot clash with a key left over from an
            // earlier call.
            Rows.Clear();
            System.Data.DataRow l_row = NewRow();
            l_row[d.UNO] = NUMERO_;
            // Each Left length equals that column's MaxLength from Nueva (10 for the login, 250
            // for the email, 512 for the MFA secret). A longer string would be rejected on
            // assignment, so both values must stay in step.
            l_row[d.LOG] = FuncionesComunes.Left(this.LOGIN_, 10);
            l_row[d.NBR] = FuncionesComunes.Left(this.NOMBRE_, 40);
            l_row[d.CLV] = FuncionesComunes.Left(this.CLAVE_, 40);
            l_row[d.AR1] = AREA_;
            l_row[d.HBL] = HABILI_;
            l_row[d.UNN] = UNINEG_;
            l_row[d.ROT] = ESROOT_;
            l_row[d.PAT] = FuncionesComunes.Left(this.PATH_, 200);
            l_row[d.URL] = FuncionesComunes.Left(this.URL_, 200);
            l_row[d.DEP] = DEPOSI_;
            l_row[d.EML] = FuncionesComunes.Left(this.EMAIL_, 250);
            l_row[d.PTO] = PTOVTA_;
            // Both date properties are always written. When they were never set they hold
            // DateTime.MinValue, not a null.
            l_row[d.ACT] = ACTIVO_;
            l_row[d.MFS] = FuncionesComunes.Left(this.MFA_SECRET_, 512);
            l_row[d.MFH] = MFA_HABILITADO_;
            l_row[d.MFD] = MFA_FECHA_ALTA_;
            // MFA_ULTIMO_CONTADOR_ is a long. It pairs with the d.INT64 column type in Nueva and
            // with NNInt64 in SetProperty, so all three must change together.
            l_row[d.MFC] = MFA_ULTIMO_CONTADOR_;
            l_row[d.MFR] = MFA_FORZAR_REENROL_;

            Rows.Add(l_row);
        }

        /// <summary>
        /// Asigna las propiedades en base a una fila
        /// </summary>
        /// <param name="r">Fila de origen</param>
        public override void SetProperty(System.Data.DataRow r)
        {
            // Any exception is swallowed. Properties assigned before the failing line keep their
            // new values, and the others keep their old ones.
            try
            {        
                // On an empty table Rows[0] throws IndexOutOfRangeException, and the catch leaves
                // every property unchanged.
                if (r == null)
                    r = Rows[0];

                this.NUMERO_ = r[d.UNO].NNInt16();
                this.LOGIN_ = r[d.LOG].NNString();
                this.NOMBRE_ = r[d.NBR].NNString();
                this.CLAVE_ = r[d.CLV].NNString();
                this.AREA_ = r[d.AR1].NNInt16();
                this.HABILI_ = r[d.HBL].NNBoolean();
                this.UNINEG_ = r[d.UNN].NNInt16();
                this.ESROOT_ = r[d.ROT].NNBoolean();
                this.PATH_ = r[d.PAT].NNString();
                this.URL_ = r[d.URL].NNString();
                this.DEPOSI_ = r[d.DEP].NNInt16();
                this.EMAIL_ = r[d.EML].NNString();
                this.PTOVTA_ = r[d.PTO].NNInt16();
                this.ACTIVO_ = r[d.ACT].NNDateTime();
                this.MFA_SECRET_ = r[d.MFS].NNString();
                this.MFA_HABILITADO_ = r[d.MFH].NNBoolean();
                this.MFA_FECHA_ALTA_ = r[d.MFD].NNDateTime();
                this.MFA_ULTIMO_CONTADOR_ = r[d.MFC].NNInt64();
                this.MFA_FORZAR_REENROL_ = r[d.MFR].NNBoolean();
            }
            catch (System.Exception)
            {
            }
        }

        public USUARIOS(SylaVel.Entorno ENr)
            : base(ENr)
        {
            // The schema is built once per instance. A second Nueva call would fail on duplicate
            // column names.
            Nueva();
        }

        private void Nueva()
        {
            // Nombre de la tabla
            TableName = d.BOM2;

            // Campos
            var key = Columns.Add(d.UNO, System.Type.GetType(d.SHT));
            key.Caption = d.NROTIT;
            // The user number is numeric, so it has no MaxLength. As the primary key it must be
            // present and unique in every stored row.
            key.AllowDBNull = false;

            var c2 = Columns.Add(d.LOG, System.Type.GetType(d.STR));
            c2.Caption = d.LGNTIT;
            c2.MaxLength = 10;
            // String properties start at STR_DEFAULT, so the first SetTable on a fresh object
            // writes that value into the non-null string columns.
            LOGIN_ = FuncionesComunes.STR_DEFAULT;
            c2.AllowDBNull = false;

            var c3 = Columns.Add(d.NBR, System.Type.GetType(d.STR));
            c3.Caption = d.NOMTIT;
            c3.MaxLength = 40;
            NOMBRE_ = FuncionesComunes.STR_DEFAULT;
            c3.AllowDBNull = false;

            var c4 = Columns.Add(d.CLV, System.Type.GetType(d.STR));
            c4.Caption = d.CLVTIT;
            c4.MaxLength = 40;
            CLAVE_ = FuncionesComunes.STR_DEFAULT;
            c4.AllowDBNull = false;

            var c5 = Columns.Add(d.AR1, System.Type.GetType(d.SHT));
            c5.Caption = d.AREA1TIT;
            // AR1, UNN and DEP are short columns that reject nulls. PTO is also short but keeps
            // AllowDBNull at its default of true.
            c5.AllowDBNull = false;

            var c6 = Columns.Add(d.HBL, System.Type.GetType(d.BOOL));
            c6.Caption = d.HBLTIT;

            var c7 = Columns.Add(d.UNN, System.Type.GetType(d.SHT));
            c7.Caption = d.UNNTIT;
            c7.AllowDBNull = false;

            var c8 = Columns.Add(d.ROT, System.Type.GetType(d.BOOL));
            c8.Caption = d.ROOTTIT;

            var c9 = Columns.Add(d.PAT, System.Type.GetType(d.STR));
            c9.Caption = d.PTHTIT;
            c9.MaxLength = 200;
            PATH_ = FuncionesComunes.STR_DEFAULT;

            var c10 = Columns.Add(d.URL, System.Type.GetType(d.STR));
            c10.Caption = d.URLTIT;
            c10.MaxLength = 200;
            URL_ = FuncionesComunes.STR_DEFAULT;

            var c11 = Columns.Add(d.DEP, System.Type.GetType(d.SHT));
            c11.Caption = d.DEPTIT;
            c11.AllowDBNull = false;

            var c12 = Columns.Add(d.EML, System.Type.GetType(d.STR));
            c12.Caption = d.EMLTIT;
            c12.MaxLength = 250;
            EMAIL_ = FuncionesComunes.STR_DEFAULT;

            var c13 = Columns.Add(d.PTO, System.Type.GetType(d.SHT));
            c13.Caption = d.PVTTIT;

            var c14 = Columns.Add(d.ACT, System.Type.GetType(d.DTM));
            c14.Caption = d.ACTIVOTIT;

            var c15 = Columns.Add(d.MFS, System.Type.GetType(d.STR));
            c15.Caption = d.MFSTIT;
            c15.MaxLength = 512;
            MFA_SECRET_ = FuncionesComunes.STR_DEFAULT;

            var c16 = Columns.Add(d.MFH, System.Type.GetType(d.BOOL));
            c16.Caption = d.MFHTIT;

            var c17 = Columns.Add(d.MFD, System.Type.GetType(d.DTM));
            c17.Caption = d.MFDTIT;

            var c18 = Columns.Add(d.MFC, System.Type.GetType(d.INT64));
            c18.Caption = d.MFCTIT;

            var c19 = Columns.Add(d.MFR, System.Type.GetType(d.BOOL));
            c19.Caption = d.MFRTIT;

            // A single-column key on d.UNO, so adding a second row with the same number throws a
            // ConstraintException.
            System.Data.DataColumn[] pk = new System.Data.DataColumn[1];
            pk[0] = Columns[d.UNO];
            PrimaryKey = pk;

            // relaciones            
            Columns[d.AR1].ExtendedProperties.Add(d.UTB, d.UNO);
            Columns[d.DEP].ExtendedProperties.Add(d.DTB, d.UNO);
            Columns[d.UNN].ExtendedProperties.Add(d.EPR, d.UNO);
        }
    }
}
