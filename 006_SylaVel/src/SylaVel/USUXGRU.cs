/*
 * Maps one user-to-group link between two short properties and a single-row table keyed on both
 * columns. The constructor builds the schema, SetTable replaces the rows with the current pair,
 * and SetProperty reads a given row back, or the first stored row when passed null.
 */
using Comunes;
using d = SylaVel.Data;

namespace SylaVel
{
    public partial class USUXGRU : Tabla
    {
        #region Propiedades
        public short USUARI_
        { get; set; }

        public short GRUPO_
        { get; set; }
        #endregion Propiedades

        /// <summary>
        /// Estructura BOM_UsuxGru
        /// </summary>
        public override void SetTable()
        {

            // Emptying the table first keeps it at a single row, so adding the pair cannot violate
            // the composite key.
            Rows.Clear();
            System.Data.DataRow l_row = NewRow();
            l_row[d.USR] = USUARI_;
            l_row[d.GRP] = GRUPO_;

            Rows.Add(l_row);
        }

        /// <summary>
        /// Asigna las propiedades en base a una fila
        /// </summary>
        /// <param name="r">Fila de origen</param>
        public override void SetProperty(System.Data.DataRow r)
        {
            try
            {        
                // If the table is empty, Rows[0] throws, and the catch leaves both properties
                // unchanged.
                if (r == null)
                    r = Rows[0];

                this.USUARI_ = r[d.USR].NNInt16();
                this.GRUPO_ = r[d.GRP].NNInt16();
            }
            catch (System.Exception)
            {
            }
        }

        public USUXGRU(SylaVel.Entorno ENr)
            : base(ENr)
        {
            Nueva();
        }

        private void Nueva()
        {
            // Nombre de la tabla
            TableName = d.BOM3;

            // Campos
            var c1 = Columns.Add(d.USR, System.Type.GetType(d.SHT));
            c1.Caption = d.USUTIT;
            c1.AllowDBNull = false;

            var c2 = Columns.Add(d.GRP, System.Type.GetType(d.SHT));
            c2.Caption = d.GRTIT;
            c2.AllowDBNull = false;

            // The key is the pair, so one user can appear with many groups and one group with many
            // users, but each pair only once.
            System.Data.DataColumn[] pk = new System.Data.DataColumn[2];
            pk[0] = Columns[d.USR];
            pk[1] = Columns[d.GRP];
            PrimaryKey = pk;

            // relaciones
                        Columns[d.GRP].ExtendedProperties.Add(d.VDG, d.UNO);
                        Columns[d.USR].ExtendedProperties.Add(d.VDU, d.UNO);
        }
    }
}
