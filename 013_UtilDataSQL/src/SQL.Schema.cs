using System;
using System.Data;
using Comunes;
using Comunes.PatronObservador;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;

namespace UtilData.SQL
{
    public partial class SQL
    {
        /// <summary>
        /// Obtiene el tamaño de la base en megabytes
        /// </summary>
        /// <returns>Tamaño</returns>
        public decimal GetSize()
        {
            string strSQL = Sql.QryTamanioDB;
            return GetDecimal(strSQL);
        }
        /// <summary>
        /// Obtiene el nombre de la base
        /// </summary>
        /// <returns>Nombre de la base</returns>
        public string GetDBName()
        {
            string strSQL = Sql.QryBaseActiva;
            return GetString(strSQL);
        }
        /// <summary>
        /// Borra la máquina de conecciones
        /// </summary>
        public void BorrarPool()
        {
            // This clears the pools of every FbConnection in the process, not only this instance's
            // connections.
            FbConnection.ClearAllPools();
        }
        /// <summary>
        /// Borra todos los parámetros del comando (para reusarlo con SQL en blanco, por ej)
        /// </summary>
        public void ClearAllParameters()
        {
            cmd.Parameters.Clear();
        }
        /// <summary>
        /// Obtiene los parametros agregados al comando pasados a string (@PARAM,Valor,@PARAM2,Valor2)
        /// </summary>
        /// <returns></returns>
        public string ObtenerParametrosComoString()
        {
            List<string> l = new List<string>();
            foreach (FbParameter p in cmd.Parameters)
            {
                l.Add(string.Format("{0},{1}", p.ParameterName, p.Value));
            }
            return string.Join(",", l);
        }
        /// <summary>
        /// Agrega o modifica un parámetro que se pasará a los comandos
        /// </summary>
        /// <param name="name">Nombre del parámetro CON el "@delante" </param>
        /// <param name="value">Valor del parámetro</param>
        public void AddParameter<T>(string name, T value, Type tipo = null)
        {
            // Removing the old parameter first lets the same name be set again between calls
            // instead of adding a duplicate.
            if (cmd.Parameters.Contains(name))
                cmd.Parameters.Remove(cmd.Parameters[name]);
            // A null value is sent as DBNull so Firebird receives SQL NULL.
            FbParameter parameter = cmd.Parameters.Add(name, value == null ? DBNull.Value : (object)value);
            // Every parameter is forced to ISO8859_1, regardless of the charset in the connection
            // string.
            parameter.Charset = FbCharset.Iso8859_1;
        }

        // funcion que importa parametros de un diccionario
        public void ImportParameters(Dictionary<string, object> cp)
        {
            foreach (var kvp in cp)
            {
                // Values whose text ends in "Z" are taken as dates and sent as "dd.MM.yyyy"
                // strings, with the time part dropped. Keys get an "@" prefix unless they already
                // contain one.
                if (kvp.Value != null && kvp.Value.ToString().EndsWith("Z") && DateTime.TryParse(kvp.Value.ToString(), out _))
                {
                    this.AddParameter<string>((kvp.Key.Contains("@") ? "" : "@") + kvp.Key, FuncionesComunes.NNDate(kvp.Value).ToString("dd.MM.yyyy"));
                }
                else
                {
                    this.AddParameter<object>((kvp.Key.Contains("@") ? "" : "@") + kvp.Key, kvp.Value);
                }
            }
        }

        private void RaiseConexionException()
        {
            string strErr = "";
            RaiseConexionException(ref strErr);
        }
        private void RaiseConexionException(ref string strErr)
        {
            // When SinNotify is off, every observer is notified first. In this class, UpdateState
            // marks CnPerdida, so each subscribed instance will reconnect on its next call.
            if (!SinNotify)
            {
                Subject s = Subject.Instance;
                s.Notify();
            }
            strErr = Sql.SinConexion;
            // This always throws. Callers that write `return false` after it never reach that line
            // through this path.
            throw new Exception(strErr) { Source = "CONEXION" };
        }

        #region IObserver Members

        /// <summary>
        /// Implementación del patron de diseño "OBSERVER": marca la conexión como perdida cuando se notifica
        /// </summary>
        /// <param name="sender"></param>
        public void UpdateState(ISubject sender)
        {
            CnPerdida = true;
        }

        #endregion

        /// <summary>
        /// Intenta recuperar la conexión con la base en el caso de que se haya perdido
        /// </summary>
        /// <returns>TRUE causa error en la conexión FALSE se pudo recuperar</returns>
        private bool RecuperarConexion()
        {
            // The return value of DescartarConexionRota is ignored here. The lost-transaction
            // lock-out is still set inside it when a transaction was pending.
            DescartarConexionRota();
            AbrirCn();
            // This always returns false. A failed reopen surfaces as an exception from AbrirCn.
            return false;
        }

        #region Numericos

        //Este query tiene que devolver un solo registro y una sola columna
        public int GetNumber(string str, bool NoParar)
        {
            string strErr = "";
            return GetNumber(str, NoParar, ref strErr);
        }

        public int GetNumber(string str)
        {
            string strErr = "";
            return GetNumber(str, false, ref strErr);
        }

        //Este devuelve en la salida strErr el cartel del error que se produjo
        public int GetNumber(string str, bool NoParar, ref string strErr)
        {
            // A null scalar result, from no row, a NULL column or a swallowed error, is turned
            // into a number by NNInt32.
            return FuncionesComunes.NNInt32(ExecuteScalar(str, NoParar, ref strErr));
        }

        public byte[] GetBytes(string str)
        {
            return FuncionesComunes.NNByte(ExecuteScalar(str));
        }
        public async System.Threading.Tasks.Task<byte[]> GetBytesAsync(string str)
        {
            return FuncionesComunes.NNByte(await ExecuteScalarAsync(str));
        }

        #endregion

        #region Decimales

        //Este query tiene que devolver un solo registro y una sola columna
        public decimal GetDecimal(string str, bool NoParar)
        {
            string strErr = "";
            return GetDecimal(str, NoParar, ref strErr);
        }

        public decimal GetDecimal(string str)
        {
            string strErr = "";
            return GetDecimal(str, false, ref strErr);
        }

        //Este devuelve en la salida strErr el cartel del error que se produjo
        public decimal GetDecimal(string str, bool NoParar, ref string strErr)
        {
            return FuncionesComunes.NNDecimal(ExecuteScalar(str, NoParar, ref strErr));
        }
        #endregion

        #region Strings

        public string GetString(string str, bool NoParar)
        {
            string strErr = "";
            return GetString(str, NoParar, ref strErr);
        }

        public string GetString(string str)
        {
            string strErr = "";
            return GetString(str, false, ref strErr);
        }

        /// <summary>
        /// Obtiene un string de la base
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="NoParar">Indica si en caso de error se sigue ejecutando(CONEXION TIRA EXCEPTION PASE LO QUE PASE)</param>
        /// <param name="strErr">Captura los errores que se producen</param>
        /// <exception cref="Exception">Sin Conexión,Source=MAPEO o Source=CONEXIONpor falla en mapeo o sin conexion</exception>
        /// <returns>string con el resultado</returns>
        public string GetString(string str, bool NoParar, ref string strErr)
        {
            return FuncionesComunes.NNString(ExecuteScalar(str, NoParar, ref strErr));
        }
        #endregion

        #region Fechas

        public DateTime GetDate(string str, bool NoParar)
        {
            string strErr = "";
            return GetDate(str, NoParar, ref strErr);
        }

        public DateTime GetDate(string str)
        {
            string strErr = "";
            return GetDate(str, false, ref strErr);
        }

        public DateTime GetDate(string str, bool NoParar, ref string strErr)
        {
            return FuncionesComunes.NNDateTime(ExecuteScalar(str, NoParar, ref strErr));
        }

        public TimeSpan HoraServer()
        {
            TimeSpan dr;
            try
            {
                DataTable dtc = new DataTable();
                Query(Sql.QryServerDateTime, dtc);
                // Any failure, including an empty result, falls back to the local clock's time of
                // day.
                dr = FuncionesComunes.NNTimeSpan(dtc.Rows[0]["HORA"]);
                dtc = null;
            }
            catch (Exception)
            {
                dr = FuncionesComunes.Now().TimeOfDay;
            }
            return dr;
        }

        public DateTime FechaServer()
        {
            DateTime dr;
            try
            {
                DataTable dtc = new DataTable();
                Query(Sql.QryFechaBase, dtc);
                dr = FuncionesComunes.NNDateTime(dtc.Rows[0]["DATE_NOW"].ToString());
                dtc = null;
            }
            catch (Exception)
            {
                dr = FuncionesComunes.Now();
            }
            return dr;
        }

        #endregion

        public DataSet GetSchema()
        {
            DataSet ds = new DataSet();
            try
            {
                // AbrirCn is called again for each collection because a nested GetString in
                // ephemeral mode may have closed the shared connection.
                AbrirCn();
                DataTable dtCategories = cn.GetSchema();

                foreach (DataRow row in dtCategories.Rows)
                {
                    AbrirCn();
                    DataTable dtc;
                    try
                    {
                        dtc = cn.GetSchema(row["CollectionName"].ToString());

                        if (row["CollectionName"].ToString() == "ForeignKeys")
                        {
                            dtc.Columns.Add("DESCRIPTION", Type.GetType("System.String"));
                            string strSQL = Sql.QryForeignKeysUndocumented;
                            // Each nested query reuses the shared command and its parameters.
                            // Parameters set here stay on cmd after GetSchema returns.
                            foreach (DataRow dr in dtc.Select("ID IS NULL"))
                            {
                                AddParameter("@FIELD_NAME", dr["Table"]);
                                AddParameter("@CONSTRAINT_NAME", dr["FKEY"]);
                                dr["DESCRIPTION"] = GetString(strSQL);
                            }
                        }
                        if (row["CollectionName"].ToString() == "Columns")
                        {
                            dtc.Columns.Add("DOMAIN_NAME", Type.GetType("System.String"));
                            string strSQL = Sql.QryFieldAttributes;
                            // ISNULL(...) IS NOT NULL is always true, so every column row is
                            // queried.
                            foreach (DataRow dr in dtc.Select("ISNULL(DOMAIN,'') IS NOT NULL"))
                            {
                                AddParameter("@FIELD_NAME", dr["Column"]);
                                dr["DOMAIN_NAME"] = GetString(strSQL);
                            }
                        }
                        if (row["CollectionName"].ToString() == "Indexes")
                        {
                            dtc.Columns.Add("DESCRIPTION", Type.GetType("System.String"));
                            foreach (DataRow dr in dtc.Select("1=1"))
                            {
                                string strSQL = Sql.QryIndexFields;
                                AddParameter("@FIELD_NAME", dr["Column"]);
                                // An empty Type selects the ascending variant with only
                                // @FIELD_NAME. Otherwise @CONSTRAINT_NAME is also set from Type.
                                if (FuncionesComunes.NNString(dr["Type"]) == "")
                                    strSQL += Sql.QryIndexFields2Asc;
                                else
                                {
                                    strSQL += Sql.QryIndexFields2Desc;
                                    AddParameter("@CONSTRAINT_NAME", dr["Type"]);
                                }
                                dr["DESCRIPTION"] = GetString(strSQL);
                            }
                        }

                        if (string.Equals(row["CollectionName"].ToString(), "IndexColumns", StringComparison.OrdinalIgnoreCase))
                        {
                            CompletarExpresionIndices(dtc);
                        }

                        ds.Tables.Add(dtc);
                    }
                    catch (Exception)
                    {
                        dtc = null;
                    }
                }

                string strNewGenerators = Sql.QryNuevosGeneradores;
                DataTable dtCopy = new DataTable();
                Query(strNewGenerators, dtCopy);
                dtCopy.TableName = "NEWGENERATORS";
                ds.Tables.Add(dtCopy);
            }
            catch (Exception ex)
            {
                // Only the whole-method failures reach here, such as the first open or the
                // generators query. They are wrapped with the original error as InnerException.
                throw new Exception("Error al obtener el esquema de la base", ex);
            }
            return ds;
        }

        /// <summary>Complementa el DataTable de IndexColumns con la columna INDEX_EXPR, que trae la
        /// definicion de cada indice leida de la base por INDEX_NAME. Si la consulta falla, la columna
        /// queda NULL y las demas columnas siguen intactas.</summary>
        private void CompletarExpresionIndices(DataTable dtc)
        {
            if (dtc == null) return;
            if (!dtc.Columns.Contains("INDEX_EXPR")) dtc.Columns.Add("INDEX_EXPR", typeof(string));
            try
            {
                DataTable dtDDL = new DataTable();
                Query(Sql.QryIndexDDLDefinicion, dtDDL);
                foreach (DataRow dr in dtDDL.Rows)
                {
                    // Each DDL row matches only the first IndexColumns row with the same name,
                    // ignoring case and spaces. Other segments of a multi-column index keep
                    // INDEX_EXPR null.
                    string indice = (Convert.ToString(dr["INDICE"]) ?? "").Trim();
                    if (indice.Length == 0) continue;
                    foreach (DataRow seg in dtc.Rows)
                    {
                        string idxSeg = (seg["INDEX_NAME"] == null || seg["INDEX_NAME"] == DBNull.Value ? "" : Convert.ToString(seg["INDEX_NAME"]).Trim());
                        if (!idxSeg.Equals(indice, StringComparison.OrdinalIgnoreCase)) continue;
                        seg["INDEX_EXPR"] = (dr["DEFINICION"] == DBNull.Value ? "" : Convert.ToString(dr["DEFINICION"]));
                        break;
                    }
                }
            }
            catch
            {
                // Degradacion silenciosa: queda NULL, las demas columnas del DataTable siguen intactas.
            }
        }

        /// <summary>Retorna la estructura de la base leida desde el archivo schemas.xml de la aplicacion.
        /// No consulta la base. El dataset se cachea: en un mismo proceso solo se lee el archivo la primera vez.</summary>
        public DataSet GetSchemaXML()
        {
            // The cache is per instance. If the file is edited, it is not re-read during this
            // instance's life.
            if (dsXML != null)
            {
                return dsXML;
            }
            dsXML = new DataSet();
            dsXML.ReadXml(FuncionesComunes.APP_PATH + @"/opensyscon/schemas.xml");
            return dsXML;
        }

        /// <summary>
        /// Convierte los tipos de campos de una base Firebird a tipos estándar .NET
        /// </summary>
        /// <param name="dbType">nombre del tipo de dato de Firebird</param>
        /// <returns>nombre del tipo de dato compatible con .NET</returns>
        public string ConvierteTiposFB(string dbType)
        {
            string value;
            switch (dbType)
            {
                // Names are matched case-sensitively. Anything unlisted, including "time" and
                // upper-case names, maps to System.String. Both float and double become
                // System.Decimal.
                case "varchar":
                    value = "System.String";
                    break;
                case "smallint":
                    value = "System.Int16";
                    break;
                case "blob":
                    value = "System.String";
                    break;
                case "char":
                    value = "System.String";
                    break;
                case "decimal":
                    value = "System.Decimal";
                    break;
                case "float":
                    value = "System.Decimal";
                    break;
                case "date":
                    value = "System.DateTime";
                    break;
                case "integer":
                    value = "System.Int32";
                    break;
                case "int8":
                    value = "System.Int64";
                    break;
                case "int64":
                    value = "System.Int64";
                    break;
                case "numeric":
                    value = "System.Decimal";
                    break;
                case "double":
                    value = "System.Decimal";
                    break;
                case "timestamp":
                    value = "System.DateTime";
                    break;
                default:
                    value = "System.String";
                    break;
            }
            return value;
        }
    }
}
