/*
 * Stores the value that one article code takes for one attribute number, with OPCION_ as an extra
 * integer. It sits in a single-row table keyed by CODART_ and ATRIBUTO_. The constructor calls
 * Nueva, which builds the columns, gives each string property a starting value and adds metadata
 * to the two key columns. SetProperty reads a row into the four properties. SetTable clears the
 * table and writes those properties back as one fresh row.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    public class ATRIBUTOS_ARTICULOS : Tabla
    {
        #region Public Properties

        /// <summary>
        /// Código del artículo
        /// </summary>
        public String CODART_ { get; set; }

        /// <summary>
        /// De que atributo es el valor que contendrá el artículo
        /// </summary>
        public Int32 ATRIBUTO_ { get; set; }

        /// <summary>
        /// Valor que toma el atributo, si es desplegable, será el identificador
        /// de la opción
        /// </summary>
        public String VALOR_ { get; set; }

        /// <summary>
        /// Indica si VALOR_ tiene relación con atributos_opciones y ppor tanto CONTIENE
        /// el código de la opción a mostrar.
        /// </summary>
        public Int32 OPCION_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public ATRIBUTOS_ARTICULOS(Entorno ENr)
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
                // A null argument makes SetProperty read the table's first row, which is the
                // single row SetTable leaves behind.
                if (r == null) r = this.Rows[0];
                CODART_ = FuncionesComunes.NNString(r[d.al.꽫꾑()]);
                ATRIBUTO_ = FuncionesComunes.NNInt32(r[d.al.꾆꾕()]);
                VALOR_ = FuncionesComunes.NNString(r[d.al.꽩()]);
                OPCION_ = FuncionesComunes.NNInt32(r[d.al.꾆꾥()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            this.Rows.Clear();
            DataRow r = this.NewRow();
            // The 20 and 4096 passed to Left are the MaxLength values set in Nueva. A DataColumn
            // rejects a string longer than its MaxLength, so each pair must be changed together.
            r[d.al.꽫꾑()] = FuncionesComunes.Left(CODART_, 20);
            r[d.al.꾆꾕()] = ATRIBUTO_;
            r[d.al.꽩()] = FuncionesComunes.Left(VALOR_, 4096);
            r[d.al.꾆꾥()] = OPCION_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾿();

            DataColumn colCODART = this.Columns.Add(d.al.꽫꾑(), Type.GetType(d.al.꽭꾕()));
            colCODART.Caption = d.al.꿏꾿();
            colCODART.MaxLength = 20;
            // CODART_ is assigned here, inside the constructor, so it already has a value before
            // any SetProperty call.
            CODART_ = d.al.꾋();
            colCODART.AllowDBNull = false;

            DataColumn colATRIBUTO = this.Columns.Add(d.al.꾆꾕(), Type.GetType(d.al.꽼꾔()));
            colATRIBUTO.Caption = d.al.꾆꿊();
            colATRIBUTO.AllowDBNull = false;

            // VALOR_ and OPCION_ keep the default AllowDBNull, unlike the two key columns above.
            DataColumn colVALOR = this.Columns.Add(d.al.꽩(), Type.GetType(d.al.꽭꾕()));
            colVALOR.Caption = d.al.꾆꿟();
            colVALOR.MaxLength = 4096;
            VALOR_ = d.al.꾋();

            DataColumn colOPCION = this.Columns.Add(d.al.꾆꾥(), Type.GetType(d.al.꽼꾔()));
            colOPCION.Caption = d.al.꾆꿋();

            // One article has at most one row per attribute. ("A1", 5) and ("A1", 6) can coexist,
            // but a second ("A1", 5) would break the key.
            DataColumn[] PrimaryKeyColumns = new DataColumn[2];
            PrimaryKeyColumns[0] = this.Columns[d.al.꽫꾑()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꾆꾕()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾕()].ExtendedProperties.Add(d.al.꾆꾓(), d.al.꾎());
            // The key columns carry different metadata entries: ATRIBUTO_ gets one keyed by one
            // name, and CODART_ gets one keyed by another.
            this.Columns[d.al.꽫꾑()].ExtendedProperties.Add(d.al.꿑꽨(), d.al.꽣());
        }

        #endregion
    }

    #endregion
}
