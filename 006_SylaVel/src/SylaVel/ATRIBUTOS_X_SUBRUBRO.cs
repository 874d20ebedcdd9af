/*
 * Links an Int16 SUBRUBRO_ to an Int32 ATRIBUTO_ in a single-row table whose primary key is both
 * columns. The constructor runs Nueva to create the columns, both non-null, plus the key and one
 * metadata entry per column. SetProperty fills the properties from a row. SetTable replaces the
 * table's rows with one row built from them.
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
    /// De que aplica un atributo a los artículos de un subrubro
    /// </summary>
    public class ATRIBUTOS_X_SUBRUBRO : Tabla
    {
        #region Public Properties

        public Int16 SUBRUBRO_ { get; set; }

        /// <summary>
        /// ID del atributo
        /// </summary>
        public Int32 ATRIBUTO_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_X_SUBRUBRO(Entorno ENr)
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
                // Called with null, this reads the first row of the table.
                if (r == null) r = this.Rows[0];
                // SUBRUBRO_ is read as Int16, so it holds values from -32768 to 32767. The same
                // type name is used when Nueva adds its column.
                SUBRUBRO_ = FuncionesComunes.NNInt16(r[d.al.꾆꾛()]);
                ATRIBUTO_ = FuncionesComunes.NNInt32(r[d.al.꾆꾕()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            // Rows are cleared before adding, so the table ends with just this pair.
            this.Rows.Clear();
            DataRow r = this.NewRow();
            r[d.al.꾆꾛()] = SUBRUBRO_;
            r[d.al.꾆꾕()] = ATRIBUTO_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾰();

            DataColumn colSUBRUBRO = this.Columns.Add(d.al.꾆꾛(), Type.GetType(d.al.꾊꽵()));
            colSUBRUBRO.Caption = d.al.꾆꾞();
            colSUBRUBRO.AllowDBNull = false;

            DataColumn colATRIBUTO = this.Columns.Add(d.al.꾆꾕(), Type.GetType(d.al.꽼꾔()));
            colATRIBUTO.Caption = d.al.꾆꿊();
            colATRIBUTO.AllowDBNull = false;

            // A subrubro–attribute pair may appear once. (2, 9) and (4, 9) are both allowed, but a
            // repeated (2, 9) is not.
            DataColumn[] PrimaryKeyColumns = new DataColumn[2];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾆꾛()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꾆꾕()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾕()].ExtendedProperties.Add(d.al.꾆꾓(), d.al.꾎());
            // SUBRUBRO_'s metadata uses its own key name. The value expression is the same one
            // ATRIBUTO_'s entry uses.
            this.Columns[d.al.꾆꾛()].ExtendedProperties.Add(d.al.꿑꽾(), d.al.꾎());
        }

        #endregion
    }

    #endregion
}
