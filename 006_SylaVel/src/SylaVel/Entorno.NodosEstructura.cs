/*
 * Partial class Entorno covering several jobs. It loads menu nodes through the query builder. It
 * keeps a per-user favorites list in a local XML file. It opens and closes the shared DB
 * connection and compares the database's stored version with the application Version to find
 * pending update scripts. It also holds helpers that write structure-sync DDL by comparing origin
 * and destination schema DataSets and sending lines through EstructuraScript and progress text
 * through EstructuraOutput. Much of this state is shared: the DB object, the PH parameter helper,
 * the empty-table cache _tablasVaciasAnalisis and the destination connection string
 * _csDestinoAnalisis.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Comunes;
using Comunes.Models.Menu;
using Dapper;
using UtilData.SQL;
using static Comunes.FuncionesComunes;

namespace SylaVel
{
    public partial class Entorno : IDisposable
    {
        #region --------------------------------------------------------------------------------Metodos-------------------------------------------------------------------------------------------

        /// <summary>
        /// Metodo el cual trae de la base de datos todos los nodos/menus
        /// </summary>
        /// <returns></returns>
        public DataTable GetNodos()
        {
            // The query builder gets whether the current user is an administrator plus the user
            // number. Any exception turns into a null result, so callers must check for null
            // rather than an empty table.
            try
            {
                BE_Queries.SQLResult query = Queries.Permisos.ObtenerNodos(QueTipoSoy == ETiposDeUsuarios.Administrador, Usuario.NUMERO_);
                return Query(query.Query, query.Parametros);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same node query as GetNodos, but the rows are mapped to Nodo through Dapper's QueryAsync
        /// on DB.connection directly, not through Query. Any failure returns null instead of an
        /// empty sequence.
        /// </summary>
        public async Task<IEnumerable<Nodo>> GetNodosAsync()
        {
            try
            {
                BE_Queries.SQLResult query = Queries.Permisos.ObtenerNodos(QueTipoSoy == ETiposDeUsuarios.Administrador, Usuario.NUMERO_);
                return await DB.connection.QueryAsync<Nodo>(query.Query, query.Parametros);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Metodo el cual trae de la base de datos los nodos mas usados del usuario
        /// </summary>
        /// <returns></returns>
        public DataTable GetNodosMasUsados()
        {
            // The user number is registered on DB before Query is called with only the SQL text,
            // so this depends on DB holding pending parameters for the next query. There is no
            // try/catch here, so errors reach the caller.
            const string query = EntornoSQL.GET_NODOS_MAS_USADOS;
            DB.AddParameter(EntornoParams.NUMERO_USUARIO, Usuario.NUMERO_);
            return Query(query);
        }

        public DataTable GetFavoritos()
        {
            try
            {
                // The favorites file path is LOCAL_PATH + prefix + trimmed user number +
                // extension, so each user on the machine has a separate file.
                string file = LOCAL_PATH + EntornoSQL.FAVORITOS_FILE + Usuario.NUMERO_.ToString().Trim() + EntornoSQL.FAVORITOS_FILE_EXT;
                DataTable dt = new DataTable(EntornoSQL.FAVORITOS_FILE);
                // The column is declared before ReadXml so the rows read from the file fit a known
                // schema. When the file does not exist, the result is an empty table with just
                // this column. Any read error gives null.
                dt.Columns.Add(EntornoSQL.FAVORITOS_UC, Type.GetType(EntornoSQL.FAVORITOS_UC_TYPE));
                if (File.Exists(file)) { dt.ReadXml(file); }
                return dt;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool EstaEnFavoritos(string uc)
        {
            DataTable favoritos = GetFavoritos();
            // A null table (the favorites file could not be read) is treated as not being a
            // favorite.
            if (favoritos == null) { return false; }
            // The Select filter wraps the uppercased, trimmed uc between two filter constants; for
            // example " abc " is searched as "ABC". DataTable comparisons are case-insensitive by
            // default, so the stored casing does not matter.
            return favoritos.Select(EntornoSQL.FAVORITOS_FILTRO + uc.ToUpper().Trim() + EntornoSQL.FAVORITOS_FILTRO_CIERRE).Length >= 1;
        }

        public bool AddFavoritos(string uc)
        {
            // A return of false means either the entry already exists or the write failed; callers
            // cannot tell the two apart.
            if (!EstaEnFavoritos(uc))
            {
                try
                {
                    string file = LOCAL_PATH + EntornoSQL.FAVORITOS_FILE + Usuario.NUMERO_.ToString().Trim() + EntornoSQL.FAVORITOS_FILE_EXT;
                    // The file is read again here instead of reusing the table from
                    // EstaEnFavoritos. If this returns null, NewRow throws and the catch returns
                    // false.
                    DataTable dt = GetFavoritos();
                    DataRow row = dt.NewRow();
                    row[EntornoSQL.FAVORITOS_UC] = uc;
                    dt.Rows.Add(row);
                    // WriteXml rewrites the whole file with every row, not just the new one.
                    dt.WriteXml(file);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        public bool RemoveFavoritos(string uc)
        {
            try
            {
                string file = LOCAL_PATH + EntornoSQL.FAVORITOS_FILE + Usuario.NUMERO_.ToString().Trim() + EntornoSQL.FAVORITOS_FILE_EXT;
                DataTable favoritos = GetFavoritos();
                // Uses the same uppercased, trimmed filter as EstaEnFavoritos.
                DataRow[] rows = favoritos.Select(EntornoSQL.FAVORITOS_FILTRO + uc.ToUpper().Trim() + EntornoSQL.FAVORITOS_FILTRO_CIERRE);
                // Only the first matching row is removed. If nothing matches, the file is left
                // alone and the method still returns true. A null table throws and ends in the
                // catch, which returns false.
                if (rows.Length >= 1) { favoritos.Rows.Remove(rows[0]); favoritos.WriteXml(file); }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Metodo el cual desconecta de la base de datos
        /// </summary>
        /// <returns></returns>
        public bool LogOut()
        {
            // Logueado is cleared only after the connection closes without error. If
            // CerrarConexion throws, the method returns false and Logueado keeps its previous
            // value.
            try
            {
                //desconectar de la base de datos
                DB.CerrarConexion();

                // avisarle a la clase que esta topologicamente arriba
                Logueado = false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Metodo el cual establece una conexion con la base de datos pasandole los parametros necesarios recuperados con el logIn
        /// </summary>
        public void Conectar()
        {
            // A Port of 0 is treated as unset and replaced with 3050, the standard Firebird port.
            // The property keeps that value for later calls.
            if (Port == 0)
            {
                Port = 3050;
            }
            try
            {
                // The connection string is built from the stored Server/Base/User/Pass/Port plus
                // an extra parameter constant.
                string cs = DB.GetConnectionString(Server, Base, User, Pass, Port, EntornoSQL.CONEXION_PARAMETRO_EXTRA, false);

                DB.AbrirConexion(cs);

                // BaseDeDatosActiva is set to server + separator + base only after AbrirConexion
                // succeeds.
                BaseDeDatosActiva = Server + EntornoSQL.SERVER_BASE_SEPARATOR_EN_LA_BDD_ACTIVA + Base;

                // PH is reset after every successful connect, so parameter values read before this
                // connection are not reused.
                PH.Reset();
            }
            catch (Exception ex)
            {
                // On failure the active-database marker goes back to its empty value and the
                // exception is rethrown to the caller.
                BaseDeDatosActiva = EntornoSQL.VALOR_BDD_ACTIVA_VACIA;
                throw ex;
            }
        }

        public void CloseInstance()
        {
            // Only closes the DB connection. Unlike LogOut, it leaves Logueado as it is.
            DB.CerrarConexion();
        }
        /// <summary>
        /// Metodo el cual libera el recurso conexion que guarda en la variable global.
        /// </summary>
        public void DesConectar()
        {
            // Same effect as CloseInstance: closes DB without touching Logueado.
            DB.CerrarConexion();
        }

        /// <summary>
        /// Cancela la operación en curso.
        /// </summary>
        public void CancelarHilo()
        {
            // Only raises a flag on DB; stopping the running operation depends on DB checking that
            // flag.
            DB.CancelarHilo = true;
        }

        private void Db_BackupServiceOutput(string msg)
        {
            // Forwards DB backup progress text to BackupOutput. The null-conditional call makes
            // having no subscriber a no-op.
            BackupOutput?.Invoke(msg);
        }

        private void Db_RestoreServiceOutput(string msg)
        {
            // Restore progress is forwarded through the same BackupOutput event as backup
            // progress.
            BackupOutput?.Invoke(msg);
        }
        /// <summary>
        /// Metodo el cual SETEA EN EL PARAMETROS HELPER EL ULTIMO NUMERO DE VERSION Y SI ES mayor NOS SETEA A TRUE
        /// </summary>
        public bool SeNecesitaCheckearBase()
        {
            try
            {
                // Connects, and the connection stays open after this method returns.
                Conectar();
                if (PH.Setear(EntornoSQL.VERSION_BASE_PARAM) && PH.TEXTO1_.Split('.').Length == 4)
                {
                    int versionsis = NNInt32(Version.Split('.')[3]);
                    int versionbase = NNInt32(PH.TEXTO1_.Split('.')[3]);
                    return versionbase < versionsis;
                }
                // With no usable version parameter, a new parameter row for company 1 is added and
                // the base is reported as needing a check.
                Parametro.EMPRES_ = 1;
                Parametro.CODIGO_ = EntornoSQL.VERSION_BASE_PARAM;
                Parametro.DESCRI_ = EntornoSQL.VERSION_BASE_PARAM_DESCRI;
                Parametro.Agregar();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Metodo el cual agarra del directorio de scripts todos los que hay y se fija los que tienen nombre mayor a la ultima version de la base de datos
        /// </summary>
        public List<string> GetScriptsPendientes()
        {
            List<string> files = new List<string>();
            try
            {
                // Uses the same version read as SeNecesitaCheckearBase, but the finally block
                // always disconnects, so the connection is closed whatever the outcome.
                Conectar();
                if (PH.Setear(EntornoSQL.VERSION_BASE_PARAM) && PH.TEXTO1_.Split('.').Length == 4)
                {
                    int versionsis = NNInt32(Version.Split('.')[3]);
                    int versionbase = NNInt32(PH.TEXTO1_.Split('.')[3]);
                    if (versionsis > versionbase)
                    {
                        // Lists files matching the script pattern under APP_PATH + scripts folder
                        // + SB. The returned list keeps the order Directory.GetFiles gives.
                        string[] allfiles = Directory.GetFiles(APP_PATH + EntornoSQL.SCRIPTS_FOLDER + SB, EntornoSQL.SCRIPTS_FILE_PATTERN);
                        foreach (string file in allfiles)
                        {
                            // Each file name without extension is read as a number and kept only
                            // if it is above the base's build. For example, with base 140, files
                            // 139, 141 and 150 leave 141 and 150.
                            if (NNInt32(Path.GetFileNameWithoutExtension(file)) > versionbase)
                            {
                                files.Add(file);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                DesConectar();
            }
            // Returns an empty list when the version parameter is missing or malformed, or when
            // the application is not newer than the base.
            return files;
        }

        /// <summary>
        /// Metodo el cual se fija si la version de la base de datos es mayor a la version del sistema
        /// </summary>
        public bool SoyVersionVieja()
        {
            try
            {
                // Does not connect on its own; it resets PH and reads through whatever connection
                // is open. Any exception, or a missing or malformed parameter, gives false.
                PH.Reset();
                if (PH.Setear(EntornoSQL.VERSION_BASE_PARAM) && PH.TEXTO1_.Split('.').Length == 4)
                {
                    int versionsis = NNInt32(Version.Split('.')[3]);
                    int versionbase = NNInt32(PH.TEXTO1_.Split('.')[3]);
                    // True only when the stored base build is strictly greater than the
                    // application build; equal builds give false.
                    return versionbase > versionsis;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a column type text for DDL by exact, case-sensitive match on dtype. The decimal
        /// case adds precision and scale between the format constants, varchar and char add only
        /// the size, and every other type is returned unchanged.
        /// </summary>
        public string TypeDDL(string dtype, string taman, string preci, string escal)
        {
            string dato;

            switch (dtype)
            {
            case EntornoSQL.DTYPE_DECIMAL:
                dato = dtype + EntornoSQL.DTYPE_FORMAT_OPEN + preci + EntornoSQL.DTYPE_FORMAT_SEPARATOR + escal + EntornoSQL.DTYPE_FORMAT_CLOSE;
                break;

            case EntornoSQL.DTYPE_VARCHAR:
            case EntornoSQL.DTYPE_CHAR:
                dato = dtype + EntornoSQL.DTYPE_FORMAT_OPEN + taman + EntornoSQL.DTYPE_FORMAT_CLOSE;
                break;

            default:
                dato = dtype;
                break;
            }

            return dato;
        }

        public string LimpiarDefaultSql(string defau)
        {
            // Null or empty input returns the empty constant rather than null.
            if (string.IsNullOrEmpty(defau)) { return EntornoSQL.VALOR_BDD_ACTIVA_VACIA; }

            // Keeps only the text before the first NOT NULL token, then before the first
            // primary-key token. Both searches are ordinal and case-sensitive. The rest is
            // trimmed.
            int ind = defau.IndexOf(EntornoSQL.DEFAULT_STOP_TOKEN_NOT_NULL, StringComparison.Ordinal);
            if (ind >= 0) { defau = defau.Substring(0, ind); }

            ind = defau.IndexOf(EntornoSQL.DEFAULT_STOP_TOKEN_PRIMARY, StringComparison.Ordinal);
            if (ind >= 0) { defau = defau.Substring(0, ind); }

            return defau.Trim();
        }

        // --- SCRIPT / ESTRUCTURA ANALYSIS (internos) ----------------------------------------------

        private static string Nom(object o)
        {
            // Converts through NNString and trims, mapping empty to the empty constant. Name
            // comparisons throughout use this, so padded values match their trimmed form.
            string s = NNString(o);
            return string.IsNullOrEmpty(s) ? EntornoSQL.VALOR_BDD_ACTIVA_VACIA : s.Trim();
        }

        /// <summary>
        /// Normaliza el cuerpo de una vista de Firebird para que dos fuentes semanticamente iguales
        /// se comparen igual: quita comentarios, pasa a mayusculas y une en un solo espacio los
        /// blancos fuera de literales, y quita un ; final. Los literales se preservan tal cual.
        /// </summary>
        public string NormalizarFuenteSql(string s)
        {
            if (string.IsNullOrEmpty(s)) { return EntornoSQL.VALOR_BDD_ACTIVA_VACIA; }

            // Single pass with three exclusive states: line comment, block comment and string
            // literal. Outside them, whitespace becomes a single space character and other
            // characters are uppercased invariantly. For example, "select a -- note" ends as
            // "SELECT A".
            StringBuilder sb = new StringBuilder(s.Length);
            bool enLinea = false, enBloque = false, enLit = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                char n = i + 1 < s.Length ? s[i + 1] : '\0';

                // A line comment runs until CR or LF; the break character itself is skipped too.
                if (enLinea) { if (c == '\n' || c == '\r') enLinea = false; continue; }
                if (enBloque) { if (c == '*' && n == '/') { enBloque = false; i++; } continue; }
                if (enLit)
                {
                    sb.Append(c);
                    if (c == '\'')
                    {
                        // Two quotes in a row inside a literal are an escaped quote: both are
                        // copied and the literal stays open. A single quote closes it.
                        if (n == '\'') { sb.Append(n); i++; }
                        else { enLit = false; }
                    }
                    continue;
                }
                if (c == '\'') { enLit = true; sb.Append(c); }
                else if (c == '-' && n == '-') { enLinea = true; i++; }
                else if (c == '/' && n == '*') { enBloque = true; i++; }
                else { sb.Append(char.IsWhiteSpace(c) ? ' ' : char.ToUpperInvariant(c)); }
            }

            // After the loop the text is trimmed, runs of spaces are collapsed until none are
            // left, and one trailing terminator is removed with a final trim.
            string r = sb.ToString().Trim();
            while (r.Contains(EntornoSQL.DOUBLE_SPACE)) { r = r.Replace(EntornoSQL.DOUBLE_SPACE, EntornoSQL.SINGLE_SPACE); }
            if (r.EndsWith(EntornoSQL.TRAILING_SEMICOLON)) { r = r.Substring(0, r.Length - 1).Trim(); }
            return r;
        }

        private bool FuenteSqlDifiere(string ori, string des)
        {
            // Ordinal comparison of the two normalized forms; two null or empty sources count as
            // equal.
            return !string.Equals(NormalizarFuenteSql(ori), NormalizarFuenteSql(des), StringComparison.Ordinal);
        }

        // --- QUERIES sobre los dataset de Firebird / la base de destino ---

        private static bool EsNullable(object isNullable)
        {
            // The trimmed, uppercased flag must equal one of three accepted spellings; anything
            // else, including empty, means not nullable.
            string n = Nom(isNullable).ToUpperInvariant();
            return n == EntornoSQL.NULL_YES_SHORT || n == EntornoSQL.NULL_YES_LONG || n == EntornoSQL.NULL_YES_MYSQL;
        }

        // si un columno es nullable le ponemos el NOT NULL
        private void EmitirNotNullParaPk(DataSet dsDes, string tabla, string pkCols)
        {
            // Does nothing when there is no destination column table or no PK column list.
            if (dsDes?.Tables[EntornoSQL.TABLE_COLUMNS_DESTINO] == null || string.IsNullOrEmpty(pkCols))
            {
                return;
            }

            // pkCols es la lista "COL1,COL2" de la PK, opcionalmente entre parentesis.
            string[] cols = pkCols.Trim().TrimStart('(').TrimEnd(')').Split(',');
            // Each PK column is uppercased and empty entries are skipped. For example, "(ID, EMP)"
            // is handled as ID and EMP.
            foreach (string cp in cols)
            {
                string c = cp.Trim().ToUpperInvariant();
                if (c.Length == 0) { continue; }
                // Apostrophes in the table and column names are doubled so they do not break the
                // Select filter expression. Only the first matching row is checked.
                var rows = dsDes.Tables[EntornoSQL.TABLE_COLUMNS_DESTINO].Select(EntornoSQL.FILTER_TABLE_NAME + tabla.Replace(EntornoSQL.APOSTROPHE_STR, EntornoSQL.DOUBLE_APOSTROPHE) + EntornoSQL.FILTER_AND_FIELD_NAME + c.Replace(EntornoSQL.APOSTROPHE_STR, EntornoSQL.DOUBLE_APOSTROPHE) + EntornoSQL.APOSTROPHE_STR);
                // For a nullable PK column, a progress message is emitted and an ALTER ... SET NOT
                // NULL line is written to the script.
                if (rows.Length > 0 && EsNullable(rows[0][EntornoSQL.COL_NULL_FLAG]))
                {
                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_ALTER_PREFIX + tabla + EntornoSQL.MSG_ALTER_MID + c + EntornoSQL.MSG_ALTER_SUFFIX, 0, 0);
                    EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.DROP_ALTER_COLUMN + c + EntornoSQL.ALTER_SET_NOT_NULL_POST);
                }
            }
        }

        // ¿la columna (tabla, col) forma parte de alguna PK, UK o FK declarada en el dataset?
        private static bool ColumnaEnConstraint(DataSet ds, string tabla, string col)
        {
            // Both names are normalized with Nom before lookup, and a null dataset means no
            // constraint.
            tabla = Nom(tabla);
            col = Nom(col);
            if (ds == null) { return false; }
            // PK and UK tables are checked first. In the FK table, the column counts whether it is
            // the FK's own column or the column the FK references.
            if (FilaEnTabla(ds, EntornoSQL.TABLE_PK, tabla, col, EntornoSQL.COL_TABLE_NAME, EntornoSQL.COL_FIELD_NAME)) { return true; }
            if (FilaEnTabla(ds, EntornoSQL.TABLE_UK, tabla, col, EntornoSQL.COL_TABLE_NAME, EntornoSQL.COL_FIELD_NAME)) { return true; }
            if (ds.Tables[EntornoSQL.TABLE_FK] == null) { return false; }
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_FK].Rows)
            {
                if (Nom(r[EntornoSQL.COL_TABLE_NAME]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[EntornoSQL.COL_FIELD_NAME]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (Nom(r[EntornoSQL.COL_FIELD_TABLE_REF]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[EntornoSQL.COL_FIELD_NAME_REF]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool FilaEnTabla(DataSet ds, string tablaSchema, string tabla, string col, string colTabla, string colCampo)
        {
            // A missing schema table gives false. Otherwise a case-insensitive linear scan of the
            // table and column fields.
            if (ds.Tables[tablaSchema] == null) { return false; }
            foreach (DataRow r in ds.Tables[tablaSchema].Rows)
            {
                if (Nom(r[colTabla]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[colCampo]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HayNombre(DataSet ds, string tablaSchema, string colNombre, string valor)
        {
            // Null dataset, missing table or empty value all give false.
            if (ds?.Tables[tablaSchema] == null || string.IsNullOrEmpty(valor)) { return false; }
            foreach (DataRow r in ds.Tables[tablaSchema].Rows)
            {
                if (Nom(r[colNombre]).Equals(Nom(valor), StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        // ¿Esta expresion de indice/clave tiene columnas reales (no un texto vacio ni un placeholder)?
        private static bool IndiceConColumnas(string cols)
        {
            // Spaces are removed before comparing with the editor's sample placeholder, so the
            // placeholder counts as no columns however it is spaced.
            return !string.IsNullOrEmpty(cols) && cols.Replace(EntornoSQL.SINGLE_SPACE, EntornoSQL.VALOR_BDD_ACTIVA_VACIA) != EntornoSQL.EDITOR_SQL_EJEMPLO;
        }

        // Expresion de un indice dentro del dataset.
        private static string ExpresionDeIndice(DataSet ds, string indexName)
        {
            // Returns the empty constant when the dataset, the index table or the expression
            // column is missing, or when no index matches. The first match wins.
            if (ds?.Tables[EntornoSQL.TABLE_INDEXES] == null || !ds.Tables[EntornoSQL.TABLE_INDEXES].Columns.Contains(EntornoSQL.COL_FIELD_EXPRESSION)) { return EntornoSQL.VALOR_BDD_ACTIVA_VACIA; }
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_INDEXES].Rows)
            {
                if (Nom(r[EntornoSQL.COL_TABLE_INDEX_NAME]).Equals(Nom(indexName), StringComparison.OrdinalIgnoreCase))
                {
                    return NNString(r[EntornoSQL.COL_FIELD_EXPRESSION]).Trim();
                }
            }
            return EntornoSQL.VALOR_BDD_ACTIVA_VACIA;
        }

        // --- Datos de la base de DESTINO ---

        // El resultado se cachea; si no hay destino seteado o la consulta falla, se asume con datos (conservador).
        /// <summary>
        /// Indica si la tabla NO tiene filas en la base de destino.
        /// </summary>
        private bool TablaSinDatos(string tabla)
        {
            // Cache entries use the uppercased name for empty tables and a negative prefix plus
            // the name for tables with rows. For example, CLIENTES with 5 rows is stored as prefix
            // + CLIENTES, and later calls return false without querying.
            tabla = Nom(tabla).ToUpperInvariant();
            if (tabla.Length == 0) { return false; }
            if (_tablasVaciasAnalisis == null)
            {
                _tablasVaciasAnalisis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            if (_tablasVaciasAnalisis.Contains(tabla)) { return true; }
            if (_tablasVaciasAnalisis.Contains(EntornoSQL.CACHE_NEG_PREFIX + tabla)) { return false; }
            // With no destination connection string, the answer is false and nothing is cached, so
            // a later call can still query once the string is set.
            if (string.IsNullOrEmpty(_csDestinoAnalisis)) { return false; }
            try
            {
                // Uses the shared DB object on the destination connection string, and always calls
                // CerrarConexion in finally.
                DB.AbrirConexion(_csDestinoAnalisis);
                Int64 c = NNInt32(DB.ExecuteScalar(EntornoSQL.SELECT_COUNT_PREFIX + tabla));
                _tablasVaciasAnalisis.Add(c == 0 ? tabla : (EntornoSQL.CACHE_NEG_PREFIX + tabla));
                return c == 0;
            }
            catch
            {
                // The error is cached as not empty, so the failing count is not retried for this
                // table.
                _tablasVaciasAnalisis.Add(EntornoSQL.CACHE_NEG_PREFIX + tabla); // conservador: no asumir vacia ante un error
                return false;
            }
            finally { DB.CerrarConexion(); }
        }

        /// <summary>
        /// FKs del dataset que referencian la columna (tabla, col): devuelve (tabla, nombre de la FK)
        /// para poder soltarlas antes del ALTER y recrearlas despues.
        /// </summary>
        private System.Collections.Generic.List<(string tabla, string col)> FksQueReferencianColumna(DataSet ds, string tabla, string col)
        {
            // Collects each FK whose referenced table and column match, as (owning table,
            // constraint name) pairs; the second tuple element holds the constraint name. A
            // composite FK has one row per column, so the table || name key keeps each constraint
            // once.
            var res = new System.Collections.Generic.List<(string, string)>();
            if (ds?.Tables[EntornoSQL.TABLE_FK] == null) { return res; }
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_FK].Rows)
            {
                if (Nom(r[EntornoSQL.COL_FIELD_TABLE_REF]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[EntornoSQL.COL_FIELD_NAME_REF]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    string t1 = Nom(r[EntornoSQL.COL_TABLE_NAME]), c1 = Nom(r[EntornoSQL.COL_CONSTRAINT_NAME]);
                    if (vistos.Add(t1 + EntornoSQL.SEPARATOR_DOUBLE_PIPE + c1)) { res.Add((t1, c1)); }
                }
            }
            return res;
        }

        /// <summary>FKs SALIENTES de la propia columna: devuelve (tabla, nombre de la FK) para soltarlas antes del ALTER.</summary>
        private System.Collections.Generic.List<(string tabla, string col)> FksSalientesColumna(DataSet ds, string tabla, string col)
        {
            // Collects FKs declared on the column itself, as (tabla, constraint name) pairs, each
            // constraint only once.
            var res = new System.Collections.Generic.List<(string, string)>();
            if (ds?.Tables[EntornoSQL.TABLE_FK] == null) { return res; }
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_FK].Rows)
            {
                if (Nom(r[EntornoSQL.COL_TABLE_NAME]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[EntornoSQL.COL_FIELD_NAME]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    string t2 = Nom(r[EntornoSQL.COL_CONSTRAINT_NAME]);
                    if (vistos.Add(tabla + EntornoSQL.SEPARATOR_DOUBLE_PIPE + t2)) { res.Add((tabla, t2)); }
                }
            }
            return res;
        }

        /// <summary>
        /// Nombres de las constraints UNIQUE que involucran la columna: hay que soltarlas antes del ALTER y
        /// recrearlas tras el ALTER.
        /// </summary>
        private System.Collections.Generic.List<string> UniquesDeColumna(DataSet ds, string tabla, string col)
        {
            // Distinct UK constraint names that include the column, in the order they first
            // appear.
            var res = new System.Collections.Generic.List<string>();
            if (ds?.Tables[EntornoSQL.TABLE_UK] == null) { return res; }
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_UK].Rows)
            {
                if (Nom(r[EntornoSQL.COL_TABLE_NAME]).Equals(tabla, StringComparison.OrdinalIgnoreCase) && Nom(r[EntornoSQL.COL_FIELD_NAME]).Equals(col, StringComparison.OrdinalIgnoreCase))
                {
                    string uk = Nom(r[EntornoSQL.COL_TABLE_UK_NAME]);
                    if (vistos.Add(uk)) { res.Add(uk); }
                }
            }
            return res;
        }

        /// <summary>Emite el ADD CONSTRAINT de la UK, salvo que no tenga columnas o que su nombre ya este tomado por otra UK o indice.</summary>
        private void EmitirAltaUk(DataSet dsDes, string tabla, string ukName, string columnas)
        {
            // When the column list is empty or only the placeholder, a message is reported and no
            // statement is written.
            if (!IndiceConColumnas(columnas))
            {
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_RESTORE_UK_COLS + ukName + EntornoSQL.MSG_RESTORE_UK_NO_UNICO, 0, 0);
                return;
            }
            // The name is checked against both the UK and index tables of the destination, since
            // either one would collide with the new constraint.
            if (HayNombre(dsDes, EntornoSQL.TABLE_UK, EntornoSQL.COL_TABLE_UK_NAME, ukName) || HayNombre(dsDes, EntornoSQL.TABLE_INDEXES, EntornoSQL.COL_TABLE_INDEX_NAME, ukName))
            {
                // Ya existe una UK o un indice con ese nombre.
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_RESTORE_UK_COLS + ukName + EntornoSQL.MSG_RESTORE_UK_NOM_OCUPADO, 0, 0);
                return;
            }
            EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.MSG_RESTORE_ADD_UK + ukName + EntornoSQL.MSG_RESTORE_UK_COLS + columnas + EntornoSQL.MSG_ALTER_POST);
        }

        /// <summary>
        /// Emite en el script el ALTER COLUMN TYPE de la columna. Si participa en constraints, las
        /// suelta antes y las recrea despues (tomadas de ORIGEN con fallback a DESTINO); en ese caso,
        /// si la tabla tiene datos en la base de destino, no se altera.
        /// </summary>
        private void EmitirAlterTipoColumna(DataSet dsOri, DataSet dsDes, string tabla, string col, string tipoDdl)
        {
            // Constraint involvement is judged on the destination dataset. Because TablaSinDatos
            // returns false when it cannot tell, an unknown row count also blocks the change.
            bool restricta = ColumnaEnConstraint(dsDes, tabla, col);
            // Si la columna participa en constraints y la tabla tiene datos en la base de destino, no se altera.
            if (restricta && !TablaSinDatos(tabla))
            {
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_DROP_ALTER_BLOQUEADO + col + EntornoSQL.MSG_BLOCKED_FK_UK_SIN_DATOS + tabla + EntornoSQL.MSG_BLOCKED_FK_UK_SIN_DATOS_SUFFIX, 0, 0);
                return;
            }
            // Drop statements are written to the script right away, while recreate statements wait
            // in nuevas and are written only after the ALTER TYPE, so the constraints are rebuilt
            // against the new type.
            var nuevas = new System.Collections.Generic.List<string>();
            if (restricta)
            {
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_DROP_ALTER_BLOQUEADO + col + EntornoSQL.MSG_BLOCKED_FK_UK_SIN_DATOS + tabla + EntornoSQL.MSG_DROP_ALTER_RESTORE_SUFFIX, 0, 0);
                // FKs that reference this column are dropped first, and each recreate body comes
                // from origin, falling back to destination when origin gives nothing. If neither
                // gives a body, the FK is dropped and not recreated.
                foreach ((string t, string c) in FksQueReferencianColumna(dsDes, tabla, col))
                {
                    EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + t + EntornoSQL.MSG_RESTORE_DROP_FK + c + EntornoSQL.MSG_ALTER_POST);
                    string body = MakeFK(dsOri, t, c);
                    if (string.IsNullOrEmpty(body)) { body = MakeFK(dsDes, t, c); }
                    if (!string.IsNullOrEmpty(body)) { nuevas.Add(EntornoSQL.DROP_ALTER_TABLE + t + EntornoSQL.MSG_RESTORE_ADD_UK + c + EntornoSQL.MSG_RESTORE_FK_BODY_OPEN + body + EntornoSQL.MSG_ALTER_POST); }
                }
                // FKs declared on the column itself get the same drop-then-recreate handling.
                foreach ((string t, string c) in FksSalientesColumna(dsDes, tabla, col))
                {
                    EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + t + EntornoSQL.MSG_RESTORE_DROP_FK + c + EntornoSQL.MSG_ALTER_POST);
                    string body = MakeFK(dsOri, t, c);
                    if (string.IsNullOrEmpty(body)) { body = MakeFK(dsDes, t, c); }
                    if (!string.IsNullOrEmpty(body)) { nuevas.Add(EntornoSQL.DROP_ALTER_TABLE + t + EntornoSQL.MSG_RESTORE_ADD_UK + c + EntornoSQL.MSG_RESTORE_FK_BODY_OPEN + body + EntornoSQL.MSG_ALTER_POST); }
                }
                foreach (string uk in UniquesDeColumna(dsDes, tabla, col))
                {
                    EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.MSG_RESTORE_DROP_FK + uk + EntornoSQL.MSG_ALTER_POST);
                    string ukName = uk;
                    // MakeUK takes the name by ref, so it is reset to uk before the destination
                    // fallback. The recreate statement uses the original uk name.
                    string cols = MakeUK(dsOri, tabla, ref ukName);
                    if (string.IsNullOrEmpty(cols)) { ukName = uk; cols = MakeUK(dsDes, tabla, ref ukName); }
                    if (IndiceConColumnas(cols)) { nuevas.Add(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.MSG_RESTORE_ADD_UK + uk + EntornoSQL.MSG_RESTORE_UK_COLS + cols + EntornoSQL.MSG_ALTER_POST); }
                }
                string pkName = EntornoSQL.VALOR_BDD_ACTIVA_VACIA;
                // The PK is read from the destination and counts as involved when the column name
                // appears anywhere in its column text, ignoring case; for example, EMP in
                // "ID,EMP".
                string pkCols = MakePK(dsDes, tabla, ref pkName);
                if (!string.IsNullOrEmpty(pkCols) && pkCols.IndexOf(col, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.MSG_RESTORE_DROP_FK + pkName + EntornoSQL.MSG_ALTER_POST);
                    string pkOriName = EntornoSQL.VALOR_BDD_ACTIVA_VACIA;
                    string pkOriCols = MakePK(dsOri, tabla, ref pkOriName);
                    // When origin has no PK for the table, the destination's name and columns are
                    // used to recreate it.
                    if (string.IsNullOrEmpty(pkOriCols)) { pkOriName = pkName; pkOriCols = pkCols; }
                    // Put at the front of nuevas because FKs being recreated may reference this
                    // key, and a referenced key must exist first.
                    nuevas.Insert(0, EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.MSG_RESTORE_ADD_UK + pkOriName + EntornoSQL.MSG_RESTORE_PK_BODY_OPEN + pkOriCols + EntornoSQL.MSG_ALTER_POST); // PK primero
                }
            }

            // Sin constraints involucradas: solo el ALTER.
            if (!restricta)
            {
                // No constraints are involved, so the type change is emitted as a single ALTER
                // with no drops or recreates.
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + EntornoSQL.MSG_ALTER_SIN_CONSTRAINTS + col + EntornoSQL.MSG_ALTER_SIN_CONSTRAINTS_PRESERVA + tabla, 0, 0);
                EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.DROP_ALTER_COLUMN + col + EntornoSQL.DROP_ALTER_TYPE + tipoDdl + EntornoSQL.DROP_ALTER_POST);
                return;
            }

            // The ALTER comes after all drops and before all recreates.
            EstructuraScript?.Invoke(EntornoSQL.DROP_ALTER_TABLE + tabla + EntornoSQL.DROP_ALTER_COLUMN + col + EntornoSQL.DROP_ALTER_TYPE + tipoDdl + EntornoSQL.DROP_ALTER_POST);
            foreach (string s in nuevas) { EstructuraScript?.Invoke(s); }
        }

        /// <summary>
        /// Traduce el tipo de un disparador (lo anterior al primer punto) a su momento. Los valores
        /// ACTIVE/INACTIVE y similares se devuelven en mayusculas; un tipo desconocido devuelve vacio.
        /// </summary>
        public string MomentoTrigger(string type)
        {
            // Null becomes empty. The text before the first dot is kept only when the dot is not
            // the first character; for example, "1.0" becomes "1".
            string raw = (type ?? EntornoSQL.VALOR_BDD_ACTIVA_VACIA).Trim();
            int dot = raw.IndexOf('.');
            if (dot > 0) { raw = raw.Substring(0, dot); }
            // State words (active, inactive and the invalid marker) are returned uppercased with
            // exactly one trailing space, not mapped to a moment.
            if (raw.StartsWith(EntornoSQL.VAL_ACTIVE, StringComparison.OrdinalIgnoreCase) || raw.StartsWith(EntornoSQL.VAL_INACTIVE, StringComparison.OrdinalIgnoreCase) || raw.StartsWith(EntornoSQL.VAL_MOMENT_INVALID, StringComparison.OrdinalIgnoreCase))
            {
                return raw.ToUpperInvariant().TrimEnd() + EntornoSQL.SINGLE_SPACE;
            }
            string letra;
            // Exact string match on the trimmed code; any code not listed gives the empty
            // constant.
            switch (raw)
            {
            case "1": letra = EntornoSQL.MOMENTO_TRIGGER_1; break;
            case "2": letra = EntornoSQL.MOMENTO_TRIGGER_2; break;
            case "3": letra = EntornoSQL.MOMENTO_TRIGGER_3; break;
            case "4": letra = EntornoSQL.MOMENTO_TRIGGER_4; break;
            case "5": letra = EntornoSQL.MOMENTO_TRIGGER_5; break;
            case "6": letra = EntornoSQL.MOMENTO_TRIGGER_6; break;
            case EntornoSQL.TRIGGER_TIPO_17: letra = EntornoSQL.MOMENTO_TRIGGER_17; break;
            case EntornoSQL.TRIGGER_TIPO_18: letra = EntornoSQL.MOMENTO_TRIGGER_18; break;
            case EntornoSQL.TRIGGER_TIPO_25: letra = EntornoSQL.MOMENTO_TRIGGER_25; break;
            case EntornoSQL.TRIGGER_TIPO_26: letra = EntornoSQL.MOMENTO_TRIGGER_26; break;
            case EntornoSQL.TRIGGER_TIPO_27: letra = EntornoSQL.MOMENTO_TRIGGER_27; break;
            case EntornoSQL.TRIGGER_TIPO_28: letra = EntornoSQL.MOMENTO_TRIGGER_28; break;
            case EntornoSQL.TRIGGER_TIPO_113: letra = EntornoSQL.MOMENTO_TRIGGER_113; break;
            case EntornoSQL.TRIGGER_TIPO_114: letra = EntornoSQL.MOMENTO_TRIGGER_114; break;
            case EntornoSQL.TRIGGER_TIPO_8192: letra = EntornoSQL.MOMENTO_TRIGGER_8192; break;
            case EntornoSQL.TRIGGER_TIPO_8193: letra = EntornoSQL.MOMENTO_TRIGGER_8193; break;
            case EntornoSQL.TRIGGER_TIPO_8194: letra = EntornoSQL.MOMENTO_TRIGGER_8194; break;
            case EntornoSQL.TRIGGER_TIPO_8195: letra = EntornoSQL.MOMENTO_TRIGGER_8195; break;
            case EntornoSQL.TRIGGER_TIPO_8196: letra = EntornoSQL.MOMENTO_TRIGGER_8196; break;
            default: letra = EntornoSQL.VALOR_BDD_ACTIVA_VACIA; break;
            }
            return letra;
        }

        /// <summary>
        /// FKs del dataset que referencian a tablaReferenciada: devuelve (tabla, nombre de la FK).
        /// </summary>
        private System.Collections.Generic.List<(string tabla, string col)> FksQueReferencian(DataSet ds, string tablaReferenciada)
        {
            // Matches on the referenced table only, whatever the column, and returns each (owning
            // table, constraint name) pair once.
            var res = new System.Collections.Generic.List<(string, string)>();
            if (ds?.Tables[EntornoSQL.TABLE_FK] == null) { return res; }
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in ds.Tables[EntornoSQL.TABLE_FK].Rows)
            {
                if (string.Equals(Nom(r[EntornoSQL.COL_FIELD_TABLE_REF]), tablaReferenciada, StringComparison.OrdinalIgnoreCase))
                {
                    string t = Nom(r[EntornoSQL.COL_TABLE_NAME]), c = Nom(r[EntornoSQL.COL_CONSTRAINT_NAME]);
                    string k = t + EntornoSQL.SEPARATOR_DOUBLE_PIPE + c;
                    if (vistos.Add(k)) { res.Add((t, c)); }
                }
            }
            return res;
        }
        #endregion
    }
}
