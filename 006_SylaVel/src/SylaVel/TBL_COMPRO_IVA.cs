/*
 * Maps a four-field record to and from a single-row table keyed by the pair CODCOM_ and LETRA_.
 * Nueva, run from the constructor, defines the columns. SetTable clears the table and writes the
 * properties into a fresh row, passing the two strings through Left with 3 and 1, their MaxLength
 * values. SetProperty reads a row, or Rows[0] when given null, back into the properties and
 * swallows any exception.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;
namespace SylaVel
{
    public class TBL_COMPRO_IVA : SylaVel.Tabla
    {
        public string CODCOM_ { get; set; }
        public string LETRA_ { get; set; }
        public short CODIGO_ { get; set; }
        public short REEMPAFIP_ { get; set; }
        /// <summary>
        /// Rows.Add checks that CODCOM_, LETRA_ and CODIGO_ are not null. REEMPAFIP_ is the only
        /// nullable column, though its short property always supplies a value.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.CODCOM_] = Comunes.FuncionesComunes.Left(CODCOM_, 3);
            fila[i.LETRA_] = Comunes.FuncionesComunes.Left(LETRA_, 1);
            fila[i.CODIGO_] = CODIGO_;
            fila[i.REEMPAFIP_] = REEMPAFIP_;
            this.Rows.Add(fila);
        }
        /// <summary>
        /// Conversion stops at the first failing field and the exception is ignored, so later
        /// properties keep their previous values.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null)
                {
                    r = this.Rows[0];
                }
                this.CODCOM_ = Comunes.FuncionesComunes.NNString(r[i.CODCOM_]);
                this.LETRA_ = Comunes.FuncionesComunes.NNString(r[i.LETRA_]);
                this.CODIGO_ = Comunes.FuncionesComunes.NNInt16(r[i.CODIGO_]);
                this.REEMPAFIP_ = Comunes.FuncionesComunes.NNInt16(r[i.REEMPAFIP_]);
            }
            catch (Exception) { }
        }
        public TBL_COMPRO_IVA(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        private void Nueva()
        {
            this.TableName = i.TBL_COMPRO_IVA;
            DataColumn MiColumn;
            MiColumn = this.Columns.Add(i.CODCOM_, Type.GetType(i.STRING));
            MiColumn.Caption = i.COMPR;
            MiColumn.MaxLength = 3;
            this.CODCOM_ = "";
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.LETRA_, Type.GetType(i.STRING));
            MiColumn.Caption = i.LETRA;
            MiColumn.MaxLength = 1;
            this.LETRA_ = "";
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.CODIGO_, Type.GetType(i.INT16));
            MiColumn.Caption = i.CODIGOP;
            MiColumn.AllowDBNull = false;
            MiColumn = this.Columns.Add(i.REEMPAFIP_, Type.GetType(i.INT16));
            MiColumn.Caption = i.REEMC_AFIP;
            // With a composite key, two rows may share a CODCOM_ as long as LETRA_ differs, for
            // example ("abc","A") and ("abc","B"). Both columns become non-null and the pair must
            // be unique.
            DataColumn[] PrimaryKeyColumns = new DataColumn[2];
            PrimaryKeyColumns[0] = this.Columns[i.CODCOM_];
            PrimaryKeyColumns[1] = this.Columns[i.LETRA_];
            this.PrimaryKey = (PrimaryKeyColumns);
        }
    }
}
