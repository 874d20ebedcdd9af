/*
 * Pairs an Int16 TIPPRO_ with an Int32 ATRIBUTO_ as one row of a table keyed by both columns.
 * Nueva runs in the constructor and prepares the two non-null columns, the pair key and a metadata
 * entry on each column. SetProperty moves a row's values into the properties. SetTable moves the
 * properties into a new row after emptying the table.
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
    /// Que atributos se aplican a que tipos de productos
    /// </summary>
    public class ATRIBUTOS_X_TIPO_PRODUCTO : Tabla
    {
        #region Public Properties

        public Int16 TIPPRO_ { get; set; }

        public Int32 ATRIBUTO_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_X_TIPO_PRODUCTO(Entorno ENr)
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
                // A missing row argument means the first row of the table is used.
                if (r == null) r = this.Rows[0];
                TIPPRO_ = FuncionesComunes.NNInt16(r[d.al.꾋꽢()]);
                ATRIBUTO_ = FuncionesComunes.NNInt32(r[d.al.꾆꾕()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            this.Rows.Clear();
            DataRow r = this.NewRow();
            // The Int16 and Int32 properties are value types. The two non-null columns therefore
            // always get a value here, even on an object that was never loaded, where both would
            // be zero.
            r[d.al.꾋꽢()] = TIPPRO_;
            r[d.al.꾆꾕()] = ATRIBUTO_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꽾();

            DataColumn colTIPPRO = this.Columns.Add(d.al.꾋꽢(), Type.GetType(d.al.꾊꽵()));
            colTIPPRO.Caption = d.al.꿑꾹();
            colTIPPRO.AllowDBNull = false;

            DataColumn colATRIBUTO = this.Columns.Add(d.al.꾆꾕()  , Type.GetType(d.al.꽼꾔()));
            colATRIBUTO.Caption = d.al.꾆꿊();
            colATRIBUTO.AllowDBNull = false;

            // Unlike the two preceding classes, the Int16 column comes first in the key.
            // Uniqueness still applies to the pair, so (1, 4) may appear only once.
            DataColumn[] PrimaryKeyColumns = new DataColumn[2];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾋꽢()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꾆꾕()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾋꽢()].ExtendedProperties.Add(d.al.꿑꾡(), d.al.꾎());
            // This entry on ATRIBUTO_ has the same key and value as the ATRIBUTO_ entries in the
            // attribute-by-rubro and attribute-by-subrubro classes.
            this.Columns[d.al.꾆꾕()].ExtendedProperties.Add(d.al.꾆꾓(), d.al.꾎());
        }

        #endregion
    }

    #endregion
}
