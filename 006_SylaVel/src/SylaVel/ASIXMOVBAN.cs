/*
 * Holds four integer numbers (ASIENT_, MOVBAN_, ASIBAN_, REGBAN_) as one row of a table whose
 * primary key is all four columns together. The constructor runs Nueva first, which defines the
 * table name, the columns and the key. SetProperty and SetTable depend on those columns by name.
 * SetProperty copies a row into the four properties. SetTable does the reverse: it throws away
 * whatever rows the table had and adds a single new row built from the properties.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    public class ASIXMOVBAN : Tabla
    {
        #region Public Properties

        /// <summary>
        /// Nº Interno
        /// </summary>
        public Int32 ASIENT_ { get; set; }

        /// <summary>
        /// Secuencia en el asiento  de contabilidad
        /// </summary>
        public Int16 MOVBAN_ { get; set; }

        /// <summary>
        /// Nº de asiento de la cuen ta asociada
        /// </summary>
        public Int32 ASIBAN_ { get; set; }

        /// <summary>
        /// Nº de Registro de la cuenta asociada
        /// </summary>
        public Int16 REGBAN_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONTRUCTOR
        /// </summary>
        public ASIXMOVBAN(Entorno ENr)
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
                // When no row is passed, the first row of the table is read. After SetTable, that
                // is the row it just wrote.
                if (r == null) r = this.Rows[0];
                ASIENT_ = FuncionesComunes.NNInt32(r[d.al.꾆꾣()]);
                MOVBAN_ = FuncionesComunes.NNInt16(r[d.al.꾆꽱()]);
                ASIBAN_ = FuncionesComunes.NNInt32(r[d.al.꾆꽺()]);
                REGBAN_ = FuncionesComunes.NNInt16(r[d.al.꾆꾝()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            // Clearing first leaves exactly one row after SetTable. That row can therefore never
            // collide with an older row under the four-column key.
            this.Rows.Clear();
            DataRow r = this.NewRow();
            r[d.al.꾆꾣()] = ASIENT_;
            r[d.al.꾆꽱()] = MOVBAN_;
            r[d.al.꾆꽺()] = ASIBAN_;
            r[d.al.꾆꾝()] = REGBAN_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꾍();

            // ASIENT_ and ASIBAN_ use one type name, and MOVBAN_ and REGBAN_ use the other. This
            // matches the Int32 and Int16 properties, which SetProperty reads back with NNInt32
            // and NNInt16.
            DataColumn colASIENT_ = this.Columns.Add(d.al.꾆꾣(), Type.GetType(d.al.꽼꾔()));
            colASIENT_.Caption = d.al.꾊꾥();
            colASIENT_.AllowDBNull = false;

            DataColumn colMOVBAN_ = this.Columns.Add(d.al.꾆꽱(), Type.GetType(d.al.꾊꽵()));
            colMOVBAN_.Caption = d.al.꾆꽯();
            colMOVBAN_.AllowDBNull = false;

            DataColumn colASIBAN_ = this.Columns.Add(d.al.꾆꽺(), Type.GetType(d.al.꽼꾔()));
            colASIBAN_.Caption = d.al.꾆꽩();
            colASIBAN_.AllowDBNull = false;

            DataColumn colREGBAN_ = this.Columns.Add(d.al.꾆꾝(), Type.GetType(d.al.꾊꽵()));
            colREGBAN_.Caption = d.al.꾆꽧();
            colREGBAN_.AllowDBNull = false;

            // Two rows clash only when all four values match. For example, (10, 1, 20, 3) and (10,
            // 1, 20, 4) can both be present.
            DataColumn[] PrimaryKeyColumns = new DataColumn[4];
            PrimaryKeyColumns[0] = this.Columns[d.al.꾆꾣()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꾆꽱()];
            PrimaryKeyColumns[2] = this.Columns[d.al.꾆꽺()];
            PrimaryKeyColumns[3] = this.Columns[d.al.꾆꾝()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾣()].ExtendedProperties.Add(d.al.꾆꽿(), d.al.꾎());
            this.Columns[d.al.꾆꽱()].ExtendedProperties.Add(d.al.꾆꽥(), d.al.꾎());
            // The value stored for ASIBAN_ is the same expression that Nueva uses as ASIENT_'s
            // column name.
            this.Columns[d.al.꾆꽺()].ExtendedProperties.Add(d.al.꾆꽥(), d.al.꾆꾣());
            this.Columns[d.al.꾆꾝()].ExtendedProperties.Add(d.al.꾆꽥(), d.al.꾆꿎());
        }

        #endregion
    }

    #endregion
}
