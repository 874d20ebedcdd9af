using System;
using System.Collections.Generic;
using System.Data;
using Comunes;
using Serilog;

namespace SylaVel
{
    public partial class Entorno : IDisposable
    {
        /// <summary>
        /// Emite un ALTER TABLE ADD CONSTRAINT para una FK de la destino.
        /// Si la FK ya existe en destino y no fue soltada antes en el análisis, primero se emite su DROP.
        /// Si no existe como FK, se emite un DROP previo cuando el nombre aparece en destino
        /// sin ser índice ni PK.
        /// </summary>
        /// <param name="dsDes">DataSet destino de la BC generado por ObtenerEstructura.</param>
        /// <param name="tabla">Nombre de la tabla.</param>
        /// <param name="fkName">Nombre de la FK.</param>
        /// <param name="cuerpoFk">Resto del comando ADD CONSTRAINT (columnas + REFERENCES ...).</param>
        private void EmitirAltaFk(DataSet dsDes, string tabla, string fkName, string cuerpoFk)
        {
            string keyFk = tabla + "." + fkName;
            // The key has the form "tabla.fkName". It is looked up in the set of FKs already
            // dropped earlier in the analysis, so that a second DROP is not emitted for the same
            // constraint.
            bool sueltaOrigen = _fksSoltadasEnAnalisis != null && _fksSoltadasEnAnalisis.Contains(keyFk);

            // Apostrophes are doubled because the name is written inside a quoted literal of the
            // DataTable.Select filter expression.
            if (dsDes?.Tables["fks"] != null &&
                dsDes.Tables["fks"].Select("fkname = '" + fkName.Replace("'", "''") + "'").Length > 0)
            {
                // A constraint dropped earlier in the analysis is only re-added here.
                if (!sueltaOrigen)
                {
                    EstructuraScript?.Invoke("ALTER TABLE " + tabla + " DROP CONSTRAINT IF EXISTS " + fkName + ";");
                }
                EstructuraScript?.Invoke("ALTER TABLE " + tabla + " ADD CONSTRAINT " + fkName + " " + cuerpoFk + ";");
                // This return prevents the ADD below from being emitted a second time.
                return;
            }

            bool existeTabla = dsDes?.Tables["tables"] != null &&
                dsDes.Tables["tables"].Select("stable = '" + fkName.Replace("'", "''") + "'").Length > 0;
            bool existeIdx = dsDes?.Tables["columns_idx"] != null &&
                dsDes.Tables["columns_idx"].Select("idxname = '" + fkName.Replace("'", "''") + "'").Length > 0;
            bool existePk = dsDes?.Tables["pks"] != null &&
                dsDes.Tables["pks"].Select("pkname = '" + fkName.Replace("'", "''") + "'").Length > 0;

            // The DROP is emitted only when the name is neither an index nor a PK in the
            // destination, so those objects are never targeted by it.
            if (existeTabla && !existeIdx && !existePk)
            {
                EstructuraScript?.Invoke("ALTER TABLE " + tabla + " DROP CONSTRAINT IF EXISTS " + fkName + ";");
            }

            EstructuraScript?.Invoke("ALTER TABLE " + tabla + " ADD CONSTRAINT " + fkName + " " + cuerpoFk + ";");
        }

        /// <summary>
        /// Codigo para generar el PK.
        /// </summary>
        /// <param name="ds">DataSet.</param>
        /// <param name="stable">Nombre de la tabla.</param>
        public string MakePK(DataSet ds, string stable, ref string pkName)
        {
            string strTemp = string.Empty;
            // Rows are ordered by icol so the column list keeps key order. With no rows, the
            // result is an empty string and pkName stays unchanged.
            DataRow[] rws = ds.Tables["columns_pk"].Select("stable = '" + stable + "'", "icol");
            if (rws != null && rws.Length > 0)
            {
                strTemp = "(";
                foreach (DataRow rw in rws)
                {
                    // Every row is assigned, so pkName ends up holding the value from the last
                    // row.
                    pkName = Nom(rw["pkname"]);
                    strTemp = strTemp + Nom(rw["sName"]).ToUpperInvariant() + ",";
                }
                // This drops the trailing comma, so "(ID,CODE," becomes "(ID,CODE)".
                strTemp = FuncionesComunes.Left(strTemp, FuncionesComunes.Len(strTemp) - 1) + ")";
            }
            return strTemp;
        }

        /// <summary>
        /// Código para generar el(los) UNIQUE de una tabla (Pks.type = 'UC').
        /// </summary>
        /// <param name="ds">DataSet.</param>
        /// <param name="stable">Nombre de la tabla.</param>
        /// <param name="ukName">Nombre del constraint.</param>
        /// <returns>Texto "(col1,col2)" o cadena vacía si no hay UC.</returns>
        public string MakeUK(DataSet ds, string stable, ref string ukName)
        {
            // A missing "pks" table gives an empty string, the same as a table with no UC rows.
            if (ds?.Tables["pks"] == null) { return string.Empty; }

            List<DataRow> filasUc = new List<DataRow>();
            foreach (DataRow rw in ds.Tables["pks"].Rows)
            {
                // Matching ignores case, unlike the Select filters used in the other methods.
                if (Nom(rw["stable"]).Equals(Nom(stable), StringComparison.OrdinalIgnoreCase) &&
                    Nom(rw["pkname"]).Equals(Nom(ukName), StringComparison.OrdinalIgnoreCase))
                {
                    filasUc.Add(rw);
                }
            }
            if (filasUc.Count == 0) { return string.Empty; }

            // The rows come from Rows in storage order, so they are sorted by icol here to keep
            // the column order.
            filasUc.Sort((a, b) => FuncionesComunes.NNInt32(a["icol"]).CompareTo(FuncionesComunes.NNInt32(b["icol"])));

            string listaCols = "(";
            foreach (DataRow rw in filasUc)
            {
                listaCols = listaCols + Nom(rw["sName"]).ToUpperInvariant() + ",";
            }

            return FuncionesComunes.Left(listaCols, FuncionesComunes.Len(listaCols) - 1) + ")";
        }

        /// <summary>
        /// Codigo para generar IX.
        /// </summary>
        /// <param name="ds">DataSet.</param>
        /// <param name="stable">Nombre de la tabla.</param>
        public string MakeIDX(DataSet ds, string stable, ref string idxName)
        {
            string strTemp = string.Empty;
            // With no matching rows, the result is an empty string.
            DataRow[] rws = ds.Tables["columns_idx"].Select("stable = '" + stable + "' and idxname = '" + idxName + "'", "icol");
            if (rws.Length > 0)
            {
                strTemp = "(";
                foreach (DataRow rw in rws)
                {
                    strTemp = strTemp + Nom(rw["sName"]).ToUpperInvariant() + ",";
                }
                strTemp = FuncionesComunes.Left(strTemp, FuncionesComunes.Len(strTemp) - 1) + ")";
            }
            return strTemp;
        }

        /// <summary>
        /// Codigo para generar FK.
        /// </summary>
        /// <param name="ds">DataSet.</param>
        /// <param name="sTable">Nombre de la tabla.</param>
        public string MakeFK(DataSet ds, string sTable, string sFKName)
        {
            string strTemp = string.Empty;
            DataRow[] rws = ds.Tables["columns_fks"].Select("stable = '" + sTable + "' and fkname = '" + sFKName + "'", "icol");
            if (rws != null && rws.Length > 0)
            {
                string rReferences = string.Empty;
                strTemp = "(";
                foreach (DataRow rw in rws)
                {
                    strTemp = strTemp + Nom(rw["sName"]).ToUpperInvariant() + ",";
                    // The referenced table is taken from the last row. All rows of one FK are
                    // expected to point at the same table.
                    rReferences = Nom(rw["rName"]).ToUpperInvariant();
                }
                strTemp = FuncionesComunes.Left(strTemp, FuncionesComunes.Len(strTemp) - 1) + ") REFERENCES " + rReferences + " (";
                // This second pass uses the same icol order, so each referenced column pairs by
                // position with its local column, e.g. (A,B) REFERENCES T (X,Y) pairs A with X.
                foreach (DataRow rw in rws)
                {
                    strTemp = strTemp + Nom(rw["rrName"]).ToUpperInvariant() + ",";
                }
                strTemp = FuncionesComunes.Left(strTemp, FuncionesComunes.Len(strTemp) - 1) + ")";
            }
            return strTemp;
        }
    }
}
