/*
 * Holds one option as a single-row table keyed only by NUMERO_. ATRIBUTO_ is the attribute number
 * the option is linked to, and VALOR_ is its text. Nueva runs from the constructor and sets up the
 * columns before SetProperty or SetTable touch them. SetProperty copies a row into the three
 * properties. SetTable discards the table's rows and adds one built from those properties.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    /// <summary>
    /// Opciones disponibles cuando los atributos son de tipo selección desplegable.
    /// </summary>
    public class ATRIBUTOS_OPCIONES : Tabla
    {
        #region Public Properties

        /// <summary>
        /// Nº interno
        /// </summary>
        public Int32 NUMERO_ { get; set; }

        /// <summary>
        /// Nº interno del atributo al que pertenece
        /// </summary>
        public Int32 ATRIBUTO_ { get; set; }

        /// <summary>
        /// Texto a visualizar en la opción.
        /// </summary>
        public String VALOR_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_OPCIONES(Entorno ENr)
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
                // With no row given, the first row is read. The indexing relies on the table
                // already holding at least one row.
                if (r == null) r = this.Rows[0];
                NUMERO_ = FuncionesComunes.NNInt32(r[d.al.꾎()]);
                ATRIBUTO_ = FuncionesComunes.NNInt32(r[d.al.꾆꾕()]);
                VALOR_ = FuncionesComunes.NNString(r[d.al.꽩()]);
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
            r[d.al.꾆꾕()] = ATRIBUTO_;
            // The 250 here is the same as VALOR_'s MaxLength in Nueva. A longer string would be
            // refused by the column, so the two numbers must change together.
            r[d.al.꽩()] = FuncionesComunes.Left(VALOR_, 250);
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾊꾒();

            DataColumn colNUMERO = this.Columns.Add(d.al.꾎(), Type.GetType(d.al.꽼꾔()));
            colNUMERO.Caption = d.al.꾊꾫();
            colNUMERO.AllowDBNull = false;

            // ATRIBUTO_ is neither in the key nor marked non-null. Many options can therefore
            // share one attribute number, and only NUMERO_ must be unique.
            DataColumn colATRIBUTO = this.Columns.Add(d.al.꾆꾕(), Type.GetType(d.al.꽼꾔()));
            colATRIBUTO.Caption = d.al.꾆꿊();

            DataColumn colVALOR = this.Columns.Add(d.al.꽩(), Type.GetType(d.al.꽭꾕()));
            colVALOR.Caption = d.al.꾆꿟();
            colVALOR.MaxLength = 250;
            VALOR_ = d.al.꾋();

            // The key is NUMERO_ alone. Two options with the same number clash even if their
            // ATRIBUTO_ values differ.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾎()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾕()].ExtendedProperties.Add(d.al.꾆꾓(), d.al.꾎());
        }

        #endregion
    }

    #endregion
}
