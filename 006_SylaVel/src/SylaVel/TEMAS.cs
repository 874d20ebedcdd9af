/*
 * Maps a two-field record, a short NUMERO_ key and a name of up to 40 characters, to and from a
 * single-row table. The constructor defines the schema through Nueva. SetTable replaces the
 * table's rows with one built from the properties. SetProperty reads a row, or Rows[0] when given
 * null, back into the properties.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;

namespace SylaVel
{
    public class TEMAS : SylaVel.Tabla
    {
        public short NUMERO_ { get; set; }
        public string NOMBRE_ { get; set; }
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.NUMERO_] = NUMERO_;
            fila[i.NOMBRE_] = Comunes.FuncionesComunes.Left(NOMBRE_, 40);
            this.Rows.Add(fila);
        }
        /// <summary>
        /// Exceptions are swallowed. An empty table with a null r leaves both properties as they
        /// were.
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
            }
            catch (Exception) { }
        }
        public TEMAS(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        private void Nueva()
        {
            this.TableName = i.TEMAS;
            DataColumn MiColumn;
            MiColumn = this.Columns.Add(i.NUMERO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.COD_INTERNO;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.NOMBRE_, Type.GetType(i.STRING));
            MiColumn.Caption = i.NOMBRE_APE;
            MiColumn.MaxLength = 40;
            this.NOMBRE_ = "";
            // NOMBRE_ is non-null here as well as NUMERO_, so Rows.Add in SetTable rejects a row
            // whose name is DBNull.
            MiColumn.AllowDBNull = false;
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[i.NUMERO_];
            this.PrimaryKey = (PrimaryKeyColumns);
        }
    }
}
