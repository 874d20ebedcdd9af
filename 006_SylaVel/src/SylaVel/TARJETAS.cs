/*
 * Maps one record to and from a table that holds a single row with seventeen typed columns. The
 * constructor runs Nueva, which builds the columns, captions, primary key and column metadata.
 * SetTable copies the current property values into a fresh row, passing each string through Left
 * with the same limit as that column's MaxLength. SetProperty reads a row back into the
 * properties, so the properties are the state both directions share. Callers set the properties
 * and then call SetTable, or load a row and then call SetProperty.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;

namespace SylaVel
{
    public class TARJETAS : SylaVel.Tabla
    {
        public short NUMERO_ { get; set; }
        public string DESCRI_ { get; set; }
        public short TIPO_ { get; set; }
        public int CUENTA_ { get; set; }
        public decimal DESCUE_ { get; set; }
        public string CTACON_ { get; set; }
        public decimal DESPRO_ { get; set; }
        public short DIAPAG_ { get; set; }
        public short FECCIE_ { get; set; }
        public short FECPAG_ { get; set; }
        public bool DESACT_ { get; set; }
        public string CODCOM_ { get; set; }
        public string NOMCOM_ { get; set; }
        public string CODIGO_ { get; set; }
        public short ORDEN_ { get; set; }
        public bool EDICUO_ { get; set; }
        public short CANCUO_ { get; set; }
        /// <summary>
        /// Clears the existing rows first, so each call replaces the row rather than adding one.
        /// Rows.Add then checks the non-null columns and the NUMERO_ key against the new row. Value
        /// properties that were never assigned go in as their C# defaults, for example 0 for
        /// NUMERO_ and false for DESACT_.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.NUMERO_] = NUMERO_;
            // The 40 passed to Left matches DESCRI_'s MaxLength in Nueva. Change both together,
            // since DataColumn rejects strings longer than MaxLength when they are assigned.
            fila[i.DESCRI_] = Comunes.FuncionesComunes.Left(DESCRI_, 40);
            fila[i.TIPO_] = TIPO_;
            fila[i.CUENTA_] = CUENTA_;
            fila[i.DESCUE_] = DESCUE_;
            // The limits 12, 20, 100 and 10 here and below follow the same rule as DESCRI_: each
            // one equals its column's MaxLength in Nueva.
            fila[i.CTACON_] = Comunes.FuncionesComunes.Left(CTACON_, 12);
            fila[i.DESPRO_] = DESPRO_;
            fila[i.DIAPAG_] = DIAPAG_;
            fila[i.FECCIE_] = FECCIE_;
            fila[i.FECPAG_] = FECPAG_;
            fila[i.DESACT_] = DESACT_;
            fila[i.CODCOM_] = Comunes.FuncionesComunes.Left(CODCOM_, 20);
            fila[i.NOMCOM_] = Comunes.FuncionesComunes.Left(NOMCOM_, 100);
            fila[i.CODIGO_] = Comunes.FuncionesComunes.Left(CODIGO_, 10);
            fila[i.ORDEN_] = ORDEN_;
            fila[i.EDICUO_] = EDICUO_;
            fila[i.CANCUO_] = CANCUO_;
            this.Rows.Add(fila);
        }
        /// <summary>
        /// Copies one row into the properties, converting each field through the NN helper named
        /// for the property's type. A null r selects Rows[0], the row that SetTable writes. Any
        /// exception is caught and ignored, including an empty table when r is null or a missing
        /// column. Properties assigned before the failure keep their new values and the rest keep
        /// their old ones.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null)
                {
                    r = this.Rows[0];
                }
                this.NUMERO_ = Comunes.FuncionesComunes.NNInt16(r[i.NUMERO_]);
                this.DESCRI_ = Comunes.FuncionesComunes.NNString(r[i.DESCRI_]);
                this.TIPO_ = Comunes.FuncionesComunes.NNInt16(r[i.TIPO_]);
                this.CUENTA_ = Comunes.FuncionesComunes.NNInt32(r[i.CUENTA_]);
                this.DESCUE_ = Comunes.FuncionesComunes.NNDecimal(r[i.DESCUE_]);
                this.CTACON_ = Comunes.FuncionesComunes.NNString(r[i.CTACON_]);
                this.DESPRO_ = Comunes.FuncionesComunes.NNDecimal(r[i.DESPRO_]);
                this.DIAPAG_ = Comunes.FuncionesComunes.NNInt16(r[i.DIAPAG_]);
                this.FECCIE_ = Comunes.FuncionesComunes.NNInt16(r[i.FECCIE_]);
                this.FECPAG_ = Comunes.FuncionesComunes.NNInt16(r[i.FECPAG_]);
                this.DESACT_ = Comunes.FuncionesComunes.NNBoolean(r[i.DESACT_]);
                this.CODCOM_ = Comunes.FuncionesComunes.NNString(r[i.CODCOM_]);
                this.NOMCOM_ = Comunes.FuncionesComunes.NNString(r[i.NOMCOM_]);
                this.CODIGO_ = Comunes.FuncionesComunes.NNString(r[i.CODIGO_]);
                this.ORDEN_ = Comunes.FuncionesComunes.NNInt16(r[i.ORDEN_]);
                this.EDICUO_ = Comunes.FuncionesComunes.NNBoolean(r[i.EDICUO_]);
                this.CANCUO_ = Comunes.FuncionesComunes.NNInt16(r[i.CANCUO_]);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Builds the schema once for each instance; ENr goes only to the base constructor.
        /// </summary>
        public TARJETAS(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        private void Nueva()
        {
            // Only NUMERO_, TIPO_, CUENTA_ and DESCUE_ are marked AllowDBNull = false. NUMERO_
            // also becomes unique when it is made the primary key below.
            this.TableName = i.TARJETAS;
            DataColumn MiColumn;
            MiColumn = this.Columns.Add(i.NUMERO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.COD_INTERNO;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.DESCRI_, Type.GetType("System.String"));
            MiColumn.Caption = i.DESCRIPCION;
            MiColumn.MaxLength = 40;
            // String properties are set to an empty string here, while value-type properties keep
            // their C# defaults, so every property has a value before the first SetTable.
            this.DESCRI_ = "";
            MiColumn = this.Columns.Add(i.TIPO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.TIPO_TARJETA;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.CUENTA_, Type.GetType(i.INT32));
            MiColumn.Caption = i.CUENTA_A;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.DESCUE_, Type.GetType(i.DECIMAL));
            MiColumn.Caption = i.POR_DESCUENTO;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.CTACON_, Type.GetType("System.String"));
            MiColumn.Caption = i.CUENTA_CONT;
            MiColumn.MaxLength = 12;
            this.CTACON_ = "";
            MiColumn = this.Columns.Add(i.DESPRO_, Type.GetType(i.DECIMAL));
            MiColumn.Caption = i.POR_DESC_PROV;
            MiColumn = this.Columns.Add(i.DIAPAG_, Type.GetType(i.INT16));
            MiColumn.Caption = i.DIA_DE_PAGO;
            MiColumn = this.Columns.Add(i.FECCIE_, Type.GetType(i.INT16));
            MiColumn.Caption = i.FECHA_CIERRE;
            MiColumn = this.Columns.Add(i.FECPAG_, Type.GetType(i.INT16));
            MiColumn.Caption = i.FECHA_PAGO;
            MiColumn = this.Columns.Add(i.DESACT_, Type.GetType(i.BOOLEAN));
            MiColumn.Caption = i.DESACTIVO_;
            MiColumn = this.Columns.Add(i.CODCOM_, Type.GetType("System.String"));
            MiColumn.Caption = i.CODIGO_COMERCIO;
            MiColumn.MaxLength = 20;
            this.CODCOM_ = "";
            MiColumn = this.Columns.Add(i.NOMCOM_, Type.GetType("System.String"));
            MiColumn.Caption = i.NOMBRE_COMERCIO;
            MiColumn.MaxLength = 100;
            this.NOMCOM_ = "";
            MiColumn = this.Columns.Add(i.CODIGO_, Type.GetType("System.String"));
            MiColumn.Caption = i.CODIGO;
            MiColumn.MaxLength = 10;
            this.CODIGO_ = "";
            MiColumn = this.Columns.Add(i.ORDEN_, Type.GetType(i.INT16));
            MiColumn.Caption = i.ORDEN_C;
            MiColumn = this.Columns.Add(i.EDICUO_, Type.GetType(i.BOOLEAN));
            MiColumn.Caption = i.EDI_CUOTAS;
            MiColumn = this.Columns.Add(i.CANCUO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.CAN_CUOTAS;
            // Assigning PrimaryKey makes NUMERO_ unique and non-null in this table.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[i.NUMERO_];
            this.PrimaryKey = (PrimaryKeyColumns);
            // Stores column metadata in ExtendedProperties: CTACON_ under i.FOREIGNKEY with value
            // i.CUENTA_, CUENTA_ under i.DETALLEPROPIO with true, and TIPO_ under i.FOREIGNKEY
            // with value i.NUMERO_. This class never reads these entries. Add throws on a repeated
            // key, which cannot happen here because Nueva runs once per instance.
            this.Columns[i.CTACON_].ExtendedProperties.Add(i.FOREIGNKEY, i.CUENTA_);
            this.Columns[i.CUENTA_].ExtendedProperties.Add(i.DETALLEPROPIO, true);
            this.Columns[i.TIPO_].ExtendedProperties.Add(i.FOREIGNKEY, i.NUMERO_);
        }
    }
}
