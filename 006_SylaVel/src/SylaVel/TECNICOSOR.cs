/*
 * Maps a four-field record, keyed by the short NUMERO_, to and from a single-row table. The
 * constructor calls Nueva to define the columns and the key. SetTable replaces any rows with one
 * built from the properties, passing NOMBRE_ and CLAVE_ through Left with 40 and 10, their
 * MaxLength values. SetProperty copies a given row, or Rows[0] when given null, back into the
 * properties.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;
namespace SylaVel
{
    public class TECNICOSOR : SylaVel.Tabla
    {
        public short NUMERO_ { get; set; }
        public string NOMBRE_ { get; set; }
        public string CLAVE_ { get; set; }
        public short CANSER_ { get; set; }
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.NUMERO_] = NUMERO_;
            fila[i.NOMBRE_] = Comunes.FuncionesComunes.Left(NOMBRE_, 40);
            fila[i.CLAVE_] = Comunes.FuncionesComunes.Left(CLAVE_, 10);
            fila[i.CANSER_] = CANSER_;
            this.Rows.Add(fila);
        }
        /// <summary>
        /// Conversion goes through the NN helper that matches each property type. An exception at
        /// any field stops the copy there and is swallowed, leaving the later properties unchanged.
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
                this.NOMBRE_ = Comunes.FuncionesComunes.NNString(r[i.NOMBRE_]);
                this.CLAVE_ = Comunes.FuncionesComunes.NNString(r[i.CLAVE_]);
                this.CANSER_ = Comunes.FuncionesComunes.NNInt16(r[i.CANSER_]);
            }
            catch (Exception) { }
        }
        public TECNICOSOR(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        private void Nueva()
        {
            this.TableName = i.TECNICOSOR;
            DataColumn MiColumn;
            // Only NUMERO_ is declared non-null; NOMBRE_, CLAVE_ and CANSER_ accept DBNull.
            MiColumn = this.Columns.Add(i.NUMERO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.COD_INTERNO;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.NOMBRE_, Type.GetType(i.STRING));
            MiColumn.Caption = i.NOMBRE_APE;
            MiColumn.MaxLength = 40;
            this.NOMBRE_ = "";
            MiColumn = this.Columns.Add(i.CLAVE_, Type.GetType(i.STRING));
            MiColumn.Caption = i.CLAVE_JEFE;
            MiColumn.MaxLength = 10;
            this.CLAVE_ = "";
            MiColumn = this.Columns.Add(i.CANSER_, Type.GetType(i.INT16));
            MiColumn.Caption = i.CAN_SERVICIOS;
            // The single-column key makes NUMERO_ unique within the table.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[i.NUMERO_];
            this.PrimaryKey = (PrimaryKeyColumns);
        }
    }
}
