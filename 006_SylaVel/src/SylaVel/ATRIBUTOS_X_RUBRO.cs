/*
 * Links an Int16 RUBRO_ to an Int32 ATRIBUTO_, as one row of a table whose key is the pair. Nueva,
 * called from the constructor, defines both columns as non-null, sets the pair key and adds one
 * metadata entry to each column. SetProperty loads the two properties from a row. SetTable resets
 * the table to a single row made from them.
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
    /// Mde que aplica un atributo a los artículos de un rubro
    /// </summary>
    public class ATRIBUTOS_X_RUBRO : Tabla
    {
        #region Public Properties

        public Int16 RUBRO_ { get; set; }

        public Int32 ATRIBUTO_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_X_RUBRO(Entorno ENr)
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
                // A null row falls back to the table's first row.
                if (r == null) r = this.Rows[0];
                RUBRO_ = FuncionesComunes.NNInt16(r[d.al.꾆꽣()]);
                ATRIBUTO_ = FuncionesComunes.NNInt32(r[d.al.꾆꾕()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            // After clearing, the new row is the table's only row, so it cannot collide with an
            // earlier pair.
            this.Rows.Clear();
            DataRow r = this.NewRow();
            r[d.al.꾆꽣()] = RUBRO_;
            r[d.al.꾆꾕()] = ATRIBUTO_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾃();

            DataColumn colRUBRO = this.Columns.Add(d.al.꾆꽣(), Type.GetType(d.al.꾊꽵()));
            colRUBRO.Caption = d.al.꿏꾇();
            colRUBRO.AllowDBNull = false;

            DataColumn colATRIBUTO = this.Columns.Add(d.al.꾆꾕(), Type.GetType(d.al.꽼꾔()));
            colATRIBUTO.Caption = d.al.꾆꿊();
            colATRIBUTO.AllowDBNull = false;

            // The pair must be unique. (3, 7) and (3, 8) coexist, but adding (3, 7) twice breaks
            // the key.
            DataColumn[] PrimaryKeyColumns = new DataColumn[2];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾆꽣()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꾆꾕()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾕()].ExtendedProperties.Add(d.al.꾆꾓(), d.al.꾎());
            // The RUBRO_ metadata entry uses a different key name from the ATRIBUTO_ entry. Both
            // store the same value expression.
            this.Columns[d.al.꾆꽣()].ExtendedProperties.Add(d.al.꾆꾸(), d.al.꾎());
        }

        #endregion
    }

    #endregion
}
