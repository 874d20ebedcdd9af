using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    /// <summary>
    /// Atributos para artículos
    /// </summary>
    public class ATRIBUTOS : Tabla
    {
        #region Public Properties

        /// <summary>
        /// Nº Interno del atributo
        /// </summary>
        public Int32 NUMERO_ { get; set; }

        /// <summary>
        /// Nombre del atributo
        /// </summary>
        public String NOMBRE_ { get; set; }

        /// <summary>
        /// Tipo de cotrol para que en la pantalla se genere un control u otro.
        /// </summary>
        public Int32 TIPOCTRL_ { get; set; }

        /// <summary>
        /// Valor por defecto que tendra este atributo par acada artículo para que no deba ser indicado uno a uno
        /// </summary>
        public String VALDEF_ { get; set; }

        /// <summary>
        /// Indica que el atributo es aplicable a artículos
        /// </summary>
        public Boolean ARTICU_ { get; set; }

        /// <summary>
        /// Si es de mercado libre, debe enviar este dato
        /// </summary>
        public Boolean ESMELI_ { get; set; }

        /// <summary>
        /// Identificador en mercado libre del atributo
        /// </summary>
        public String MELI_ID_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS(Entorno ENr)
            : base(ENr)
        {
            // Columns and key must exist before any SetProperty or SetTable call, which index
            // columns by name.
            Nueva();
        }

        #endregion

        #region Public Methods

        public override void SetProperty(DataRow r)
        {
            try
            {
                // A null row means the first row; an empty table throws here and the catch hides
                // it, keeping the old values.
                if (r == null) r = this.Rows[0];
                NUMERO_ = FuncionesComunes.NNInt32(r[d.al.꾎()]);
                NOMBRE_ = FuncionesComunes.NNString(r[d.al.꾉꾖()]);
                TIPOCTRL_ = FuncionesComunes.NNInt32(r[d.al.꾆꾅()]);
                VALDEF_ = FuncionesComunes.NNString(r[d.al.꾉꾎()]);
                ARTICU_ = FuncionesComunes.NNBoolean(r[d.al.꾆꾉()]);
                ESMELI_ = FuncionesComunes.NNBoolean(r[d.al.꾆꾴()]);
                MELI_ID_ = FuncionesComunes.NNString(r[d.al.꾆꿚()]);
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
            // Strings are cut with Left to the column MaxLength before the row is built; for
            // example, a 300-character name keeps its first 250 characters, so adding it never
            // breaks the 250 limit.
            r[d.al.꾉꾖()] = FuncionesComunes.Left(NOMBRE_, 250);
            r[d.al.꾆꾅()] = TIPOCTRL_;
            r[d.al.꾉꾎()] = FuncionesComunes.Left(VALDEF_, 4096);
            r[d.al.꾆꾉()] = ARTICU_;
            r[d.al.꾆꾴()] = ESMELI_;
            // The 100-character limit matches the MaxLength set for this column in Nueva.
            r[d.al.꾆꿚()] = FuncionesComunes.Left(MELI_ID_, 100);
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the column layout; the string properties get an initial value here, so SetTable
        /// works even if they were never assigned.
        /// </summary>
        private void Nueva()
        {
            TableName = d.al.꾆꾺();

            DataColumn colNUMERO = this.Columns.Add(d.al.꾎(), Type.GetType(d.al.꽼꾔()));
            colNUMERO.Caption = d.al.꾊꾫();
            colNUMERO.AllowDBNull = false;

            DataColumn colNOMBRE = this.Columns.Add(d.al.꾉꾖(), Type.GetType(d.al.꽭꾕()));
            colNOMBRE.Caption = d.al.꾊꿙();
            colNOMBRE.MaxLength = 250;
            NOMBRE_ = d.al.꾋();

            DataColumn colTIPOCTRL = this.Columns.Add(d.al.꾆꾅(), Type.GetType(d.al.꽼꾔()));
            colTIPOCTRL.Caption = d.al.꿏꿂();

            DataColumn colVALDEF = this.Columns.Add(d.al.꾉꾎(), Type.GetType(d.al.꽭꾕()));
            colVALDEF.Caption = d.al.꾆꾙();
            colVALDEF.MaxLength = 4096;
            VALDEF_ = d.al.꾋();

            DataColumn colARTICU = this.Columns.Add(d.al.꾆꾉(), Type.GetType(d.al.꾋꽩()));
            colARTICU.Caption = d.al.꾆꿡();

            DataColumn colESMELI = this.Columns.Add(d.al.꾆꾴(), Type.GetType(d.al.꾋꽩()));
            colESMELI.Caption = d.al.꾆꿠();

            DataColumn colMELI_ID = this.Columns.Add(d.al.꾆꿚(), Type.GetType(d.al.꽭꾕()));
            colMELI_ID.Caption = d.al.꾆꿁();
            colMELI_ID.MaxLength = 100;
            MELI_ID_ = d.al.꾋();

            // Only the attribute number is the key; two attributes may share a name.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾎()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾅()].ExtendedProperties.Add(d.al.꾆꾁(), d.al.꾎());
        }

        #endregion
    }

    #endregion
}
