/*
 * Holds one row made of an Int32 row number, FILA_, which is the primary key, and twenty text
 * columns. Nueva, called by the constructor, adds the columns with a 4096-character limit on COL1_
 * and 256 on each of COL2_ to COL20_, and sets every string property to an empty string. SetTable
 * clears the table and writes the properties as a single new row, passing each string through Left
 * with its column's limit. SetProperty reads a row, or Rows[0] when given null, back into the
 * properties.
 */
using BE_Queries;
using SqlKata;
using System;
using System.Data;

namespace SylaVel
{
    public class TEMP : SylaVel.Tabla
    {
        /// <summary>
        /// FILA_ is the only non-string property and the only key column; COL1_ to COL20_ have no
        /// constraint other than their length.
        /// </summary>
        public int FILA_ { get; set; }
        public string COL1_ { get; set; }
        public string COL2_ { get; set; }
        public string COL3_ { get; set; }
        public string COL4_ { get; set; }
        public string COL5_ { get; set; }
        public string COL6_ { get; set; }
        public string COL7_ { get; set; }
        public string COL8_ { get; set; }
        public string COL9_ { get; set; }
        public string COL10_ { get; set; }
        public string COL11_ { get; set; }
        public string COL12_ { get; set; }
        public string COL13_ { get; set; }
        public string COL14_ { get; set; }
        public string COL15_ { get; set; }
        public string COL16_ { get; set; }
        public string COL17_ { get; set; }
        public string COL18_ { get; set; }
        public string COL19_ { get; set; }
        public string COL20_ { get; set; }
        /// <summary>
        /// Clears the table first, so repeated calls keep it at one row. FILA_ is a non-nullable
        /// int, so the key column always receives a value, and with the table just cleared this
        /// call cannot produce a duplicate key.
        /// </summary>
        public override void SetTable()
        {
            Rows.Clear();
            DataRow fila = this.NewRow();
            fila[i.FILA_] = FILA_;
            // COL1_ is the one wide column: the 4096 here matches its MaxLength in Nueva, while
            // every other column uses 256 on both sides. DataColumn throws on a string longer than
            // MaxLength, so a changed limit must change in both places.
            fila[i.COL1_] = Comunes.FuncionesComunes.Left(COL1_, 4096);
            fila[i.COL2_] = Comunes.FuncionesComunes.Left(COL2_, 256);
            fila[i.COL3_] = Comunes.FuncionesComunes.Left(COL3_, 256);
            fila[i.COL4_] = Comunes.FuncionesComunes.Left(COL4_, 256);
            fila[i.COL5_] = Comunes.FuncionesComunes.Left(COL5_, 256);
            fila[i.COL6_] = Comunes.FuncionesComunes.Left(COL6_, 256);
            fila[i.COL7_] = Comunes.FuncionesComunes.Left(COL7_, 256);
            fila[i.COL8_] = Comunes.FuncionesComunes.Left(COL8_, 256);
            fila[i.COL9_] = Comunes.FuncionesComunes.Left(COL9_, 256);
            fila[i.COL10_] = Comunes.FuncionesComunes.Left(COL10_, 256);
            fila[i.COL11_] = Comunes.FuncionesComunes.Left(COL11_, 256);
            fila[i.COL12_] = Comunes.FuncionesComunes.Left(COL12_, 256);
            fila[i.COL13_] = Comunes.FuncionesComunes.Left(COL13_, 256);
            fila[i.COL14_] = Comunes.FuncionesComunes.Left(COL14_, 256);
            fila[i.COL15_] = Comunes.FuncionesComunes.Left(COL15_, 256);
            fila[i.COL16_] = Comunes.FuncionesComunes.Left(COL16_, 256);
            fila[i.COL17_] = Comunes.FuncionesComunes.Left(COL17_, 256);
            fila[i.COL18_] = Comunes.FuncionesComunes.Left(COL18_, 256);
            fila[i.COL19_] = Comunes.FuncionesComunes.Left(COL19_, 256);
            fila[i.COL20_] = Comunes.FuncionesComunes.Left(COL20_, 256);
            this.Rows.Add(fila);
        }
        /// <summary>
        /// Reads FILA_ with NNInt32 and the twenty text columns with NNString, in column order.
        /// When r is null it uses Rows[0], and on an empty table that throws, the catch swallows
        /// it, and no property changes. A failure partway through, such as a row missing COL15_,
        /// leaves FILA_ and COL1_ to COL14_ updated and the rest unchanged.
        /// </summary>
        public override void SetProperty(DataRow r)
        {
            try
            {
                if (r == null)
                {
                    r = this.Rows[0];
                }
                this.FILA_ = Comunes.FuncionesComunes.NNInt32(r[i.FILA_]);
                this.COL1_ = Comunes.FuncionesComunes.NNString(r[i.COL1_]);
                this.COL2_ = Comunes.FuncionesComunes.NNString(r[i.COL2_]);
                this.COL3_ = Comunes.FuncionesComunes.NNString(r[i.COL3_]);
                this.COL4_ = Comunes.FuncionesComunes.NNString(r[i.COL4_]);
                this.COL5_ = Comunes.FuncionesComunes.NNString(r[i.COL5_]);
                this.COL6_ = Comunes.FuncionesComunes.NNString(r[i.COL6_]);
                this.COL7_ = Comunes.FuncionesComunes.NNString(r[i.COL7_]);
                this.COL8_ = Comunes.FuncionesComunes.NNString(r[i.COL8_]);
                this.COL9_ = Comunes.FuncionesComunes.NNString(r[i.COL9_]);
                this.COL10_ = Comunes.FuncionesComunes.NNString(r[i.COL10_]);
                this.COL11_ = Comunes.FuncionesComunes.NNString(r[i.COL11_]);
                this.COL12_ = Comunes.FuncionesComunes.NNString(r[i.COL12_]);
                this.COL13_ = Comunes.FuncionesComunes.NNString(r[i.COL13_]);
                this.COL14_ = Comunes.FuncionesComunes.NNString(r[i.COL14_]);
                this.COL15_ = Comunes.FuncionesComunes.NNString(r[i.COL15_]);
                this.COL16_ = Comunes.FuncionesComunes.NNString(r[i.COL16_]);
                this.COL17_ = Comunes.FuncionesComunes.NNString(r[i.COL17_]);
                this.COL18_ = Comunes.FuncionesComunes.NNString(r[i.COL18_]);
                this.COL19_ = Comunes.FuncionesComunes.NNString(r[i.COL19_]);
                this.COL20_ = Comunes.FuncionesComunes.NNString(r[i.COL20_]);
            }
            catch (Exception) { }
        }
        public TEMP(SylaVel.Entorno ENr) : base(ENr)
        {
            this.Nueva();
        }
        /// <summary>
        /// Column keys and captions come from members of i. The keys are the generic COL1_ to
        /// COL20_, and each column gets its own caption. Only FILA_ is declared non-null.
        /// </summary>
        private void Nueva()
        {
            this.TableName = i.TEMP;
            DataColumn MiColumn;
            MiColumn = this.Columns.Add(i.FILA_, Type.GetType(i.INT32));
            MiColumn.Caption = i.NUMERO_L;
            MiColumn.AllowDBNull = false;
            // COL1_ alone allows 4096 characters, and SetTable's Left limit for it must stay equal
            // to this value.
            MiColumn = this.Columns.Add(i.COL1_, Type.GetType(i.STRING));
            MiColumn.Caption = i.COD_;
            MiColumn.MaxLength = 4096;
            this.COL1_ = "";
            // COL2_ through COL20_ repeat one pattern: string type, a caption, MaxLength 256, and
            // an empty-string starting value for the property. Adding a column means adding a
            // property and changing Nueva, SetTable and SetProperty together.
            MiColumn = this.Columns.Add(i.COL2_, Type.GetType(i.STRING));
            MiColumn.Caption = i.DESCRI__2;
            MiColumn.MaxLength = 256;
            this.COL2_ = "";
            MiColumn = this.Columns.Add(i.COL3_, Type.GetType(i.STRING));
            MiColumn.Caption = i.DESCRI__3;
            MiColumn.MaxLength = 256;
            this.COL3_ = "";
            MiColumn = this.Columns.Add(i.COL4_, Type.GetType(i.STRING));
            MiColumn.Caption = i.APORTE;
            MiColumn.MaxLength = 256;
            this.COL4_ = "";
            MiColumn = this.Columns.Add(i.COL5_, Type.GetType(i.STRING));
            MiColumn.Caption = i.RETEN;
            MiColumn.MaxLength = 256;
            this.COL5_ = "";
            MiColumn = this.Columns.Add(i.COL6_, Type.GetType(i.STRING));
            MiColumn.Caption = i.TOTAL;
            MiColumn.MaxLength = 256;
            this.COL6_ = "";
            MiColumn = this.Columns.Add(i.COL7_, Type.GetType(i.STRING));
            MiColumn.Caption = i.CADE;
            MiColumn.MaxLength = 256;
            this.COL7_ = "";
            MiColumn = this.Columns.Add(i.COL8_, Type.GetType(i.STRING));
            MiColumn.Caption = i.NOMBRE_;
            MiColumn.MaxLength = 256;
            this.COL8_ = "";
            MiColumn = this.Columns.Add(i.COL9_, Type.GetType(i.STRING));
            MiColumn.Caption = i.PRECIO;
            MiColumn.MaxLength = 256;
            this.COL9_ = "";
            MiColumn = this.Columns.Add(i.COL10_, Type.GetType(i.STRING));
            MiColumn.Caption = i.STOC;
            MiColumn.MaxLength = 256;
            this.COL10_ = "";
            MiColumn = this.Columns.Add(i.COL11_, Type.GetType(i.STRING));
            MiColumn.Caption = i.FECHA_;
            MiColumn.MaxLength = 256;
            this.COL11_ = "";
            MiColumn = this.Columns.Add(i.COL12_, Type.GetType(i.STRING));
            MiColumn.Caption = i.EXIS;
            MiColumn.MaxLength = 256;
            this.COL12_ = "";
            MiColumn = this.Columns.Add(i.COL13_, Type.GetType(i.STRING));
            MiColumn.Caption = i.TIPO_;
            MiColumn.MaxLength = 256;
            this.COL13_ = "";
            MiColumn = this.Columns.Add(i.COL14_, Type.GetType(i.STRING));
            MiColumn.Caption = i.COSTO;
            MiColumn.MaxLength = 256;
            this.COL14_ = "";
            MiColumn = this.Columns.Add(i.COL15_, Type.GetType(i.STRING));
            MiColumn.Caption = i.MONED;
            MiColumn.MaxLength = 256;
            this.COL15_ = "";
            MiColumn = this.Columns.Add(i.COL16_, Type.GetType(i.STRING));
            MiColumn.Caption = i.COM_IMP;
            MiColumn.MaxLength = 256;
            this.COL16_ = "";
            MiColumn = this.Columns.Add(i.COL17_, Type.GetType(i.STRING));
            MiColumn.Caption = i.COMPR_;
            MiColumn.MaxLength = 256;
            this.COL17_ = "";
            MiColumn = this.Columns.Add(i.COL18_, Type.GetType(i.STRING));
            MiColumn.Caption = i.TREN;
            MiColumn.MaxLength = 256;
            this.COL18_ = "";
            MiColumn = this.Columns.Add(i.COL19_, Type.GetType(i.STRING));
            MiColumn.Caption = i.GIRO;
            MiColumn.MaxLength = 256;
            this.COL19_ = "";
            MiColumn = this.Columns.Add(i.COL20_, Type.GetType(i.STRING));
            MiColumn.Caption = i.DESDE_;
            MiColumn.MaxLength = 256;
            this.COL20_ = "";
            // Making FILA_ the primary key makes it unique and non-null. Uniqueness only comes
            // into play when the table holds more than one row, which SetTable alone never
            // produces.
            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = this.Columns[i.FILA_];
            this.PrimaryKey = (PrimaryKeyColumns);
        }
    }
}
