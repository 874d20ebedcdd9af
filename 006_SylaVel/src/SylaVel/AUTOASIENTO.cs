/*
 * Holds one configuration row that ties an account code and related settings to a combination of
 * UNINEG_, COMPRO_ and CODIMP_, which together form the primary key. TIPO_, CUENTA_, ORDEN_,
 * CENCOS_ and DEFECT_ are plain data columns. The constructor runs Nueva, which builds all eight
 * columns, gives the string properties starting values and attaches metadata to five columns.
 * SetProperty and SetTable need those columns to exist. SetProperty copies a row into the
 * properties. SetTable empties the table and writes the properties back as one row, passing
 * strings through Left with the lengths Nueva declares.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using d = SylaVel.TextosTablas;
namespace SylaVel
{
    #region Public Classes

    public class AUTOASIENTO : Tabla
    {
        #region Public Properties

        /// <summary>
        /// Unidad de negocio
        /// </summary>
        public Int16 UNINEG_ { get; set; }

        /// <summary>
        /// Código de comprobante interno de contabilidad
        /// </summary>
        public String COMPRO_ { get; set; }

        /// <summary>
        /// Qué tipo de contabilidad se aplica
        /// </summary>
        public Int16 CODIMP_ { get; set; }

        /// <summary>
        /// Para etiquetar los tipos de la pantalla
        /// letras o números consecutivos
        /// </summary>
        public String TIPO_ { get; set; }

        /// <summary>
        /// Código interno del plan de cuentas
        /// </summary>
        public String CUENTA_ { get; set; }

        /// <summary>
        /// Para la pantalla. Marca el orde en el que 
        /// aparecerán las cuentas configuradas en la consulta
        /// de sugerencia de asiento de pedidos.
        /// </summary>
        public Int16 ORDEN_ { get; set; }

        /// <summary>
        /// Centro de costo cuando se define pantalla.
        /// </summary>
        public Int16 CENCOS_ { get; set; }

        /// <summary>
        /// Si esta cuenta va seleccionada por defecto.
        /// </summary>
        public Int16 DEFECT_ { get; set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        public AUTOASIENTO(Entorno ENr)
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
                // If null is passed, the first row is read, which after SetTable is the only row.
                if (r == null) r = this.Rows[0];
                UNINEG_ = FuncionesComunes.NNInt16(r[d.al.꽢()]);
                COMPRO_ = FuncionesComunes.NNString(r[d.al.꿞()]);
                CODIMP_ = FuncionesComunes.NNInt16(r[d.al.꽬()]);
                TIPO_ = FuncionesComunes.NNString(r[d.al.꾉꽮()]);
                CUENTA_ = FuncionesComunes.NNString(r[d.al.꾆꾼()]);
                ORDEN_ = FuncionesComunes.NNInt16(r[d.al.꾉꿒()]);
                CENCOS_ = FuncionesComunes.NNInt16(r[d.al.꾆꾡()]);
                DEFECT_ = FuncionesComunes.NNInt16(r[d.al.꾆꾇()]);
            }
            catch (Exception ex)
            {
            }
        }

        public override void SetTable()
        {
            this.Rows.Clear();
            DataRow r = this.NewRow();
            r[d.al.꽢()] = UNINEG_;
            // The 3, 1 and 12 given to Left match the MaxLength values Nueva sets for COMPRO_,
            // TIPO_ and CUENTA_. A DataColumn refuses a longer string, so each pair must change
            // together.
            r[d.al.꿞()] = FuncionesComunes.Left(COMPRO_    , 3);
            r[d.al.꽬()] = CODIMP_;
            r[d.al.꾉꽮()] = FuncionesComunes.Left(TIPO_    , 1);
            r[d.al.꾆꾼()] = FuncionesComunes.Left(CUENTA_  , 12);
            // ORDEN_ and DEFECT_ sit in nullable columns, but as Int16 properties they always
            // write a number. Rows made here never hold null there.
            r[d.al.꾉꿒()] = ORDEN_;
            r[d.al.꾆꾡()] = CENCOS_;
            r[d.al.꾆꾇()] = DEFECT_;
            this.Rows.Add(r);
        }

        #endregion

        #region Private Methods

        private void Nueva()
        {
            TableName = d.al.꾆꽷();
            
            DataColumn colUNINEG = this.Columns.Add(d.al.꽢(), Type.GetType(d.al.꾊꽵()));
            colUNINEG.Caption = d.al.꾆꾏();
            colUNINEG.AllowDBNull = false;

            // COMPRO_ is the only string in the key. It is non-null and limited to 3 characters.
            DataColumn colCOMPRO = this.Columns.Add(d.al.꿞(), Type.GetType(d.al.꽭꾕()));
            colCOMPRO.Caption = d.al.꾆꽨();
            colCOMPRO.MaxLength = 3;
            COMPRO_ = d.al.꾋();
            colCOMPRO.AllowDBNull = false;

            DataColumn colCODIMP = this.Columns.Add(d.al.꽬(), Type.GetType(d.al.꾊꽵()));
            colCODIMP.Caption = d.al.꾆꾲();
            colCODIMP.AllowDBNull = false;

            DataColumn colTIPO = this.Columns.Add(d.al.꾉꽮(), Type.GetType(d.al.꽭꾕()));
            colTIPO.Caption = d.al.꿏꿂();
            colTIPO.MaxLength = 1;
            // Each string property gets its starting value inside Nueva, before any row is read
            // into the object.
            TIPO_ = d.al.꾋();
            colTIPO.AllowDBNull = false;

            DataColumn colCUENTA = this.Columns.Add(d.al.꾆꾼(), Type.GetType(d.al.꽭꾕()));
            colCUENTA.Caption = d.al.꾆꾟();
            colCUENTA.MaxLength = 12;
            CUENTA_ = d.al.꾋();
            colCUENTA.AllowDBNull = false;

            DataColumn colORDEN = this.Columns.Add(d.al.꾉꿒(), Type.GetType(d.al.꾊꽵()));
            // ORDEN_ has no AllowDBNull line, so it keeps the default and accepts null. DEFECT_
            // below is the only other column left that way.
            colORDEN.Caption = d.al.꾋꽯();

            DataColumn colCENCOS = this.Columns.Add(d.al.꾆꾡(), Type.GetType(d.al.꾊꽵()));
            colCENCOS.Caption = d.al.꾆꾻();
            // CENCOS_ is non-null and has metadata, but it is not part of the key.
            colCENCOS.AllowDBNull = false;

            DataColumn colDEFECT = this.Columns.Add(d.al.꾆꾇(), Type.GetType(d.al.꾊꽵()));
            colDEFECT.Caption = d.al.꾆꽢();

            // The key ignores TIPO_ and CUENTA_. Two rows with the same (1, "X01", 2) triple but
            // TIPO_ "A" and "B" clash, so each triple holds a single account row.
            DataColumn[] PrimaryKeyColumns = new DataColumn[3];
            PrimaryKeyColumns[0] = this.Columns[d.al.꽢()];
            PrimaryKeyColumns[1] = this.Columns[d.al.꿞()];
            PrimaryKeyColumns[2] = this.Columns[d.al.꽬()];
            this.PrimaryKey = PrimaryKeyColumns;

            // PROPIEDADES extendidas 
            this.Columns[d.al.꾆꾡()].ExtendedProperties.Add(d.al.꾆꿞(), d.al.꾎());
            // Together with the CENCOS_ entry above, five columns get metadata here, each under a
            // different key name. TIPO_, ORDEN_ and DEFECT_ get none.
            this.Columns[d.al.꽬()].ExtendedProperties.Add(d.al.꾆꽬(), d.al.꾎());
            this.Columns[d.al.꿞()].ExtendedProperties.Add(d.al.꾆꾩(), d.al.꽣());
            // CUENTA_'s metadata value is the same expression used as its own column name.
            this.Columns[d.al.꾆꾼()].ExtendedProperties.Add(d.al.꾆꽽(), d.al.꾆꾼());
            this.Columns[d.al.꽢()].ExtendedProperties.Add(d.al.꾆꾦(), d.al.꾎());

        }

        #endregion
    }

    #endregion
}
