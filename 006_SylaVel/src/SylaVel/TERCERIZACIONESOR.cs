/*
 * Maps a seven-field record, keyed by the Int32 NUMERO_, to and from a single-row table that
 * includes two DateTime columns and a decimal amount. The constructor runs Nueva to define the
 * columns, the key and the column metadata. SetTable clears the table and writes the properties as
 * one row, passing OBSERV_ through Left with 250, its MaxLength. SetProperty reads a row, or
 * Rows[0] when given null, back into the properties, converting through NN helpers and ignoring
 * any exception.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;

namespace SylaVel
{
    public class TERCERIZACIONESOR : SylaVel.Tabla
    {
        public int NUMERO_ { get; set; }
        public int ORDREP_ { get; set; }
        public DateTime FECSAL_ { get; set; }
        public DateTime FECING_ { get; set; }
        public int CUENTA_ { get; set; }
        public decimal COSTO_ { get; set; }
        public string OBSERV_ { get; set; }
        /// <summary>
        /// FECSAL_ and FECING_ are non-nullable DateTime properties, so if they were never assigned
        /// they are written as default(DateTime), which is DateTime.MinValue, rather than DBNull.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.NUMERO_] = NUMERO_;
            fila[i.ORDREP_] = ORDREP_;
            fila[i.FECSAL_] = FECSAL_;
            fila[i.FECING_] = FECING_;
            fila[i.CUENTA_] = CUENTA_;
            fila[i.COSTO_] = COSTO_;
            fila[i.OBSERV_] = Comunes.FuncionesComunes.Left(OBSERV_, 250);
            this.Rows.Add(fila);
        }
        /// <summary>
        /// NUMERO_, ORDREP_ and CUENTA_ are read with NNInt32, which matches their int properties.
        /// The two dates go through NNDateTime and COSTO_ through NNDecimal.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null)
                {
                    r = this.Rows[0];
                }
                this.NUMERO_ = Comunes.FuncionesComunes.NNInt32(r[i.NUMERO_]);
                this.ORDREP_ = Comunes.FuncionesComunes.NNInt32(r[i.ORDREP_]);
                this.FECSAL_ = Comunes.FuncionesComunes.NNDateTime(r[i.FECSAL_]);
                this.FECING_ = Comunes.FuncionesComunes.NNDateTime(r[i.FECING_]);
                this.CUENTA_ = Comunes.FuncionesComunes.NNInt32(r[i.CUENTA_]);
                this.COSTO_ = Comunes.FuncionesComunes.NNDecimal(r[i.COSTO_]);
                this.OBSERV_ = Comunes.FuncionesComunes.NNString(r[i.OBSERV_]);
            }
            catch (Exception) { }
        }
        public TERCERIZACIONESOR(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        private void Nueva()
        {
            this.TableName = i.TERCERIZACIONESOR;
            DataColumn MiColumn;
            // Only NUMERO_ is declared non-null; every other column, including both dates and
            // COSTO_, accepts DBNull when rows come from elsewhere.
            MiColumn = this.Columns.Add(i.NUMERO_, Type.GetType(i.INT32));
            MiColumn.Caption = i.COD_INTERNO;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.ORDREP_, Type.GetType(i.INT32));
            MiColumn.Caption = i.ORD_P;
            MiColumn = this.Columns.Add(i.FECSAL_, Type.GetType(i.DATE_TIME));
            MiColumn.Caption = i.FECHA_SALDO;
            MiColumn = this.Columns.Add(i.FECING_, Type.GetType(i.DATE_TIME));
            MiColumn.Caption = i.NGRESO;
            MiColumn = this.Columns.Add(i.CUENTA_, Type.GetType(i.INT32));
            MiColumn.Caption = i.CUENTA_A;
            MiColumn = this.Columns.Add(i.COSTO_, Type.GetType(i.DECIMAL));
            MiColumn.Caption = i.IMPORTE_;
            MiColumn = this.Columns.Add(i.OBSERV_, Type.GetType(i.STRING));
            MiColumn.Caption = i.OBSOLMEDORNE;
            MiColumn.MaxLength = 250;
            this.OBSERV_ = "";
            // Making NUMERO_ the single key column makes it unique and non-null.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[i.NUMERO_];
            this.PrimaryKey = (PrimaryKeyColumns);
            // CUENTA_ is stored under i.DETALLEPROPIO with true, and ORDREP_ gets an i.FOREIGNKEY
            // entry with value i.NUMERO_. These entries are only stored in ExtendedProperties and
            // are not read in this class. Add would throw on a repeated key.
            this.Columns[i.CUENTA_].ExtendedProperties.Add(i.DETALLEPROPIO, true);
            this.Columns[i.ORDREP_].ExtendedProperties.Add(i.FOREIGNKEY, i.NUMERO_);
        }
    }
}
