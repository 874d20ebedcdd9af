/*
 * Wraps one Npgsql connection, command and data adapter so callers can run SQL against PostgreSQL
 * through the ISQL interface. A connection string is built from the pool settings and kept as the
 * default, and AbrirConexion opens the shared connection. The Execute, ExecuteScalar, Query and
 * Get* methods then reuse the same command, its parameters and its transaction. ExecuteScalar and
 * Query first rewrite Firebird-style text (FIRST/SKIP, backtick names) into PostgreSQL form, and
 * the typed Get* helpers sit on top of ExecuteScalar. Errors that look like connection or server
 * failures are reported to a shared observer subject and rethrown as a generic exception, and a
 * lost-connection flag set by the observer callback is checked before each command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using NpgsqlTypes;

namespace UtilData.SQL
{
    /// <summary>
    /// Every query method rewrites cmd.CommandText and reuses cmd.Parameters and cmd.Transaction,
    /// so calls on one instance share that state and run one command at a time.
    /// </summary>
    public class SQLPostgreSQL : IDisposable, Comunes.PatronObservador.IObserver, ISQL
    {
        /// <summary>
        /// Set by UpdateState when the observer subject notifies. Execute, ExecuteWithRowsAffected,
        /// ExecuteScalar and Query check it before running and clear it after a command succeeds.
        /// </summary>
        private bool CnPerdida;
        /// <summary>
        /// Used when AbrirConexion or ProbarConexion get an empty argument, and by Gen_ID's
        /// separate connection. It is set by GetConnectionString and by AbrirConexion when given a
        /// non-empty string.
        /// </summary>
        string DefaultConnectionString;
        NpgsqlConnection cn;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        NpgsqlConnectionStringBuilder sb;
        DataSet dsXML;
        /// <summary>
        /// Returns the text most recently placed on cmd. For ExecuteScalar and Query this is the
        /// text after ConvertFirebirdToPostgreSql, and it is null once Dispose has cleared cmd.
        /// </summary>
        public string LastQueryIntentada => cmd?.CommandText;

        #region ISQL implements
        /// <summary>
        /// The ISQL members are implemented explicitly and forward to private properties. The pool
        /// and timeout values are read only when GetConnectionString runs, so they must be set
        /// before that call to take effect.
        /// </summary>
        bool ISQL.ConPool { get { return ConPool; } set { ConPool = value; } }
        private bool ConPool { get; set; } = true;
        int ISQL.ConnectionTimeout { get { return ConnectionTimeout; } set { ConnectionTimeout = value; } }
        private int ConnectionTimeout { get; set; } = 15;
        int ISQL.MinPoolSize { get { return MinPoolSize; } set { MinPoolSize = value; } }
        private int MinPoolSize { get; set; } = 1;
        int ISQL.MaxPoolSize { get { return MaxPoolSize; } set { MaxPoolSize = value; } }
        private int MaxPoolSize { get; set; } = 60;
        int ISQL.ConnectionLifeTime { get { return ConnectionLifeTime; } set { ConnectionLifeTime = value; } }
        private int ConnectionLifeTime { get; set; } = 15;
        bool ISQL.CancelarHilo { get { return CancelarHilo; } set { CancelarHilo = value; } }
        private bool CancelarHilo { get; set; }
        int ISQL.Orden { get { return Orden; } set { Orden = value; } }
        public FbConnection connection { get { throw new System.NotImplementedException(); } }
        public FbCommand command { get { throw new System.NotImplementedException(); } }
        private int Orden { get; set; }

        public void BorrarPool()
        {
        }

        bool ISQL.SinNotify { get { return SinNotify; } set { SinNotify = value; } }
        private bool SinNotify { get; set; }
        BackgroundWorker ISQL.Worker { get { return Worker; } set { Worker = value; } }
        private BackgroundWorker Worker { get; set; }
        DoWorkEventArgs ISQL.WEvent { get { return WEvent; } set { WEvent = value; } }
        private DoWorkEventArgs WEvent { get; set; }
        string ISQL.LastErrorBackupOutput { get { return LastErrorBackupOutput; } set { LastErrorBackupOutput = value; } }
        private string LastErrorBackupOutput { get; set; } = String.Empty;
        string ISQL.LastErrorRestoreOutput { get { return LastErrorRestoreOutput; } set { LastErrorRestoreOutput = value; } }
        private string LastErrorRestoreOutput { get; set; } = String.Empty;
        string ISQL.LastBackupOutput { get { return LastBackupOutput; } set { LastBackupOutput = value; } }
        private string LastBackupOutput { get; set; } = String.Empty;
        string ISQL.LastRestoreOutput { get { return LastRestoreOutput; } set { LastRestoreOutput = value; } }
        private string LastRestoreOutput { get; set; } = String.Empty;

        #endregion

        public bool Compress { get; set; }

        #region "Constructor"

        /// <summary>
        /// cmd is bound to cn from the start, but cn has no connection string until AbrirConexion
        /// assigns one.
        /// </summary>
        public SQLPostgreSQL()
        {
            cn = new NpgsqlConnection();
            cmd = new NpgsqlCommand { Connection = cn };
            da = new NpgsqlDataAdapter();
            sb = new NpgsqlConnectionStringBuilder();
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the disposing path releases anything: it drops the command objects and disposes cn,
        /// while the finalizer path touches no managed objects. After this, methods that use cmd or
        /// cn no longer work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    sb = null;
                    da = null;
                    cmd = null;
                    cn.Dispose();
                }
            }

            this.disposedValue = true;
        }

        ~SQLPostgreSQL()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #endregion

        #region "Conexion"

        /// <summary>
        /// Connects to the server's postgres database instead of the target, which does not exist
        /// yet, then runs CREATE DATABASE with the name read from strCon.
        /// </summary>
        public void CrearBase(string strCon)
        {
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(strCon);
            string BDName = csb.Database;
            csb.Database = "postgres";
            using (NpgsqlConnection conn = new NpgsqlConnection(csb.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("CREATE DATABASE " + BDName + ";", conn))
                {
                    cmd.ExecuteNonQuery();
                    Console.WriteLine("Base de datos " + BDName + " creada.");
                }
            }
        }

        /// <summary>
        /// Runs sQuery as sent, without the Firebird rewrite, and returns an open reader on the
        /// shared cmd and connection. Any failure yields null, so callers must check for null and
        /// dispose the reader before issuing another command on cn.
        /// </summary>
        public IDataReader GetReader(string sQuery)
        {
            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sQuery;
                return cmd.ExecuteReader(CommandBehavior.Default);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the shared builder from the arguments and the pool properties, stores the result
        /// as DefaultConnectionString and opens nothing. IncludeErrorDetail makes server error
        /// messages carry their detail fields.
        /// </summary>
        public string GetConnectionString(string sServer, string sBase, string sUser = "postgres", string sPass = "changeme",
                                                int sPort = 5432, string sChar = "ISO8859_1", bool Embebido = false)
        {
            sb.Host = sServer;
            sb.Database = sBase;
            sb.Username = sUser;
            sb.Password = sPass;
            sb.Port = sPort;
            sb.Pooling = ConPool;
            sb.Timeout = ConnectionTimeout;
            sb.MinPoolSize = MinPoolSize;
            sb.MaxPoolSize = MaxPoolSize;
            sb.ConnectionLifetime = ConnectionLifeTime;
            sb.IncludeErrorDetail = true;
            DefaultConnectionString = sb.ConnectionString.ToString();
            return DefaultConnectionString;
        }

        public void BackUp(string BkpFile, string strBkp, string strRes, bool NoBorrar = false)
        {
            throw new NotImplementedException();
        }

        public void BackWithGBAK(string GBAK, bool Restore, string Source, string Destination, string User, string Pass)
        {
            throw new NotImplementedException();
        }

        public void BackWithScript(string sRUN, string sARG)
        {
            throw new NotImplementedException();
        }

        public void BorrarBase(string strConn)
        {
            throw new NotImplementedException();
        }

        public string ConvierteTiposFB(string dbType)
        {
            throw new NotImplementedException();
        }

        public string EjecutarScriptFromPath(string sPath)
        {
            try
            {
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Handle and return the exception
                return ex.Message;
            }
        }

        public string EjecutarScriptFromString(string sSQL)
        {
            try
            {
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Handle and return the exception
                return ex.Message;
            }
        }

        public async Task<string> EjecutarScriptFromStringAsync(string sSQL)
        {
            try
            {
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Handle and return the exception
                return ex.Message;
            }
        }

        public byte[] GetBytes(string str)
        {
            throw new NotImplementedException();
        }

        public Task<byte[]> GetBytesAsync(string str)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Closes cn first so its connection string can be replaced.
        /// </summary>
        public void AbrirConexion(string strConn = "")
        {
            try
            {
                if (cn.State != ConnectionState.Closed)
                {
                    cn.Close();
                }

                // An empty argument reuses DefaultConnectionString; a non-empty one also becomes
                // the new default for later calls.
                if (String.IsNullOrEmpty(strConn))
                {
                    cn.ConnectionString = DefaultConnectionString;
                }
                else
                {
                    cn.ConnectionString = strConn;
                    DefaultConnectionString = strConn;
                }
                cn.Open();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Failed to execute SQLInputQuestion.");
                // Errors that mention connected or closed, or whose type name contains Npgsql or
                // Postgres, go to RaiseConexionException, which throws out of this catch. Other
                // failures are only logged and cn stays closed.
                if (ex.Message.Contains(@"connected") || ex.Message.Contains(@"closed") || ex.GetType().ToString().Contains(@"Npgsql") | ex.GetType().ToString().Contains(@"Postgres") )
                {
                    RaiseConexionException();
                }
            }
        }

        public void CerrarConexion()
        {
            if (cn.State != ConnectionState.Closed)
            {
                cn.Close();
            }
        }

        /// <summary>
        /// pg_database_size returns bytes as bigint and both divisions are integer ones, so the
        /// megabyte figure is truncated before the cast: 15,728,640 bytes gives 15 and 1,500,000
        /// bytes gives 1.
        /// </summary>
        public decimal GetSize()
        {
            const string sQ = "SELECT CAST(pg_database_size(current_database()) /1024/1024 AS decimal) AS size";
            return GetDecimal(sQ);
        }

        public string GetDBName()
        {
            const string sQ = @"SELECT current_database()";
            return GetString(sQ);
        }

        /// <summary>
        /// Parameters live on the shared cmd and stay attached to every later command until
        /// cleared.
        /// </summary>
        public void ClearAllParameters()
        {
            cmd.Parameters.Clear();
        }

        public string ObtenerParametrosComoString()
        {
            List<string> parametros = new List<string>();
            foreach (NpgsqlParameter parametro in cmd.Parameters)
            {
                parametros.Add($"{parametro.ParameterName}: {parametro.Value}");
            }
            return string.Join(", ", parametros);
        }

        /// <summary>
        /// Any parameter with the same name is removed first, so repeated calls replace rather than
        /// duplicate. The Npgsql type comes from the value's runtime type, or from T when the value
        /// is null, and null is stored as DBNull.Value. Example: a null int? gives typeof(int?),
        /// hence Integer with DBNull, while a null passed as object gives typeof(object), which
        /// falls to Text.
        /// </summary>
        public void AddParameter<T>(string name, T value, Type tipo = null)
        {
            if (cmd.Parameters.Contains(name))
            {
                cmd.Parameters.Remove(cmd.Parameters[name]);
            }
            cmd.Parameters.Add(name, GetPostgreSqlDbType(GetVariableType(value))).Value = (object)value ?? DBNull.Value;
        }

        /// <summary>
        /// A boxed non-null int? reports int, which maps the same way as int?.
        /// </summary>
        public Type GetVariableType<T>(T value)
        {
            return value?.GetType() ?? typeof(T);
        }

        /// <summary>
        /// Nullable and non-nullable forms map alike; types not listed here, such as Guid or
        /// byte[], fall through to Text.
        /// </summary>
        public NpgsqlDbType GetPostgreSqlDbType(Type type)
        {
            if (type == typeof(short) || type == typeof(short?))
                return NpgsqlDbType.Smallint;
            if (type == typeof(int) || type == typeof(int?))
                return NpgsqlDbType.Integer;
            if (type == typeof(long) || type == typeof(long?))
                return NpgsqlDbType.Bigint;
            if (type == typeof(float) || type == typeof(float?))
                return NpgsqlDbType.Real;
            if (type == typeof(double) || type == typeof(double?))
                return NpgsqlDbType.Double;
            if (type == typeof(decimal) || type == typeof(decimal?))
                return NpgsqlDbType.Numeric;
            if (type == typeof(bool) || type == typeof(bool?))
                return NpgsqlDbType.Boolean;
            if (type == typeof(string))
                return NpgsqlDbType.Text;
            if (type == typeof(DateTime) || type == typeof(DateTime?))
                return NpgsqlDbType.Date;
            // A DBNull value (a Tabla column with no value) goes untyped, so the server takes the column's type.
            if (type == typeof(DBNull))
                return NpgsqlDbType.Unknown;
            // Default or unhandled types
            return NpgsqlDbType.Text;
        }

        public void ImportParameters(Dictionary<string, object> cp)
        {
            foreach (var param in cp)
            {
                // A value whose text ends in "Z" and parses as a date is treated as a date. It is reformatted as
                // "yyyy-MM-dd HH:mm:ss.fff" and sent as a string, so it is typed Text, not Date. A
                // key with no "@" anywhere gets one in front, so "fecha" becomes "@fecha".
                if (param.Value != null && param.Value.ToString().EndsWith(@"Z") && DateTime.TryParse(param.Value.ToString(), out _))
                {
                    this.AddParameter((param.Key.Contains(@"@") ? string.Empty : @"@") + param.Key, Comunes.FuncionesComunes.NNDate(param.Value).ToString(@"yyyy-MM-dd HH:mm:ss.fff"));
                }
                else
                {
                    this.AddParameter((param.Key.Contains(@"@") ? string.Empty : @"@") + param.Key, param.Value);
                }
            }
        }

        /// <summary>
        /// Opens cn if needed because BeginTransaction requires an open connection, and starts a
        /// transaction only when cmd has none, so a nested call joins the existing one. Commands on
        /// other connections, such as ProbarConexion or Gen_ID with i equal to 1, run outside it.
        /// </summary>
        public void InicioTransaccion()
        {
            if (cn.State == ConnectionState.Closed) { cn.Open(); }
            if (!HayTransaccionActiva())
            {
                cmd.Transaction = cn.BeginTransaction();
            }
            Comunes.FuncionesComunes.LastErrors.Clear();
        }

        /// <summary>
        /// Commits only when cmd holds a transaction, then detaches it from cmd either way, so
        /// later commands run without one.
        /// </summary>
        public void FinTransaccion()
        {
            if (HayTransaccionActiva())
            {
                cmd.Transaction.Commit();
            }
            cmd.Transaction = null;
        }

        /// <summary>
        /// Mirrors FinTransaccion but rolls back; with no transaction it only clears
        /// cmd.Transaction.
        /// </summary>
        public void RollbackTransaccion()
        {
            if (HayTransaccionActiva())
            {
                cmd.Transaction.Rollback();
            }
            cmd.Transaction = null;
        }

        /// <summary>
        /// Reflects only whether cmd still references a transaction object, not the state on the
        /// server.
        /// </summary>
        public bool HayTransaccionActiva()
        {
            return cmd.Transaction != null;
        }
        #endregion

        #region "Ejecutar"

        public bool Execute(string str, bool NoParar)
        {
            string strErr = String.Empty;
            return this.Execute(str, NoParar, ref strErr);
        }

        public bool Execute(string str)
        {
            string strErr = String.Empty;
            return this.Execute(str, false, ref strErr);
        }

        /// <summary>
        /// Runs str exactly as given, without the Firebird rewrite. A failure sets strErr and
        /// returns false, except when the message contains connected or the exception type name
        /// contains Postgres. The type test also matches Npgsql.PostgresException, which Npgsql
        /// raises for errors the server reports, and in those cases RaiseConexionException throws
        /// instead of returning.
        /// </summary>
        public bool Execute(string str, bool NoParar, ref string strErr)
        {
            try
            {
                // A lost connection reported through UpdateState triggers RecuperarConexion before
                // the command; the flag is cleared only after a successful run.
                if (CnPerdida) { RecuperarConexion(); }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                cmd.ExecuteNonQuery();
                CnPerdida = false;
                return true;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                if (ex.Message.Contains(@"connected") | ex.GetType().ToString().Contains(@"Postgres"))
                {
                    RaiseConexionException();
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the count from ExecuteNonQuery. On failure it returns 0 with strErr set and
        /// never raises the connection exception, so 0 alone does not tell an error from a
        /// statement that touched no rows.
        /// </summary>
        public int ExecuteWithRowsAffected(string str, ref string strErr)
        {
            try
            {
                if (CnPerdida) { RecuperarConexion(); }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                int rowsAffected = cmd.ExecuteNonQuery();
                CnPerdida = false;
                return rowsAffected;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Skips the lost-connection check and the rewrite; success returns an empty string and
        /// failure returns the exception message.
        /// </summary>
        public async Task<string> ExecuteAsync(string str)
        {
            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                await cmd.ExecuteNonQueryAsync();
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public object ExecuteScalar(string str, bool NoParar)
        {
            string strErr = string.Empty;
            return this.ExecuteScalar(str, NoParar, ref strErr);
        }

        public object ExecuteScalar(string str)
        {
            string strErr = String.Empty;
            return this.ExecuteScalar(str, false, ref strErr);
        }

        /// <summary>
        /// Rewrites Firebird-style SELECT text in three regex passes. Example: SELECT FIRST 10 SKIP
        /// 20 * FROM t becomes SELECT, a newline, then * FROM t LIMIT 10 OFFSET 20.
        /// </summary>
        public static string ConvertFirebirdToPostgreSql(string firebirdQuery)
        {
            // Paso 1: los literales entre comillas simples (') y CURRENT_TIMESTAMP quedan como están:
            // en Postgres dicen lo mismo que en Firebird
            string result = Regex.Replace(firebirdQuery, @"(?<=\s|^)('[^']+'|\bCURRENT_TIMESTAMP\b)(?=\s|$)", match =>
            {
                string value = match.Groups[1].Value;
                if (value.StartsWith("@"))
                {
                    // No modificar comillas simples alrededor procedimientos almacenados y funciones
                    return $" {value} ";
                }
                else
                {
                    return value;
                }
            }, RegexOptions.IgnoreCase);

            // Paso 2: Manejo de FIRST y SKIP al inicio de la consulta
            string firstSkipPattern = @"^\s*SELECT\s+(FIRST\s+\d+\s+)?(SKIP\s+\d+\s+)?";
            Match firstSkipMatch = Regex.Match(result, firstSkipPattern, RegexOptions.IgnoreCase);
            // FIRST and SKIP are recognised only directly after the leading SELECT and in that
            // order. The clauses are stripped there, and LIMIT then OFFSET are appended at the end
            // of the whole text, so a query with only SKIP 5 gains just OFFSET 5.
            if (firstSkipMatch.Groups[1].Success || firstSkipMatch.Groups[2].Success)
            {
                string firstClause = Regex.Match(firstSkipMatch.Groups[1].Value, @"\d+").Value;
                string skipClause = Regex.Match(firstSkipMatch.Groups[2].Value, @"\d+").Value;
                result = Regex.Replace(result, firstSkipPattern, "SELECT\n", RegexOptions.IgnoreCase);
                result += firstClause.Length > 0 ? $" LIMIT {firstClause}" : "";
                result += skipClause.Length > 0 ? $" OFFSET {skipClause}" : "";
            }

            // Paso 3: Convertir backticks (`) a comillas dobles (") para los nombres de campos
            string pattern = @"`([^`]+)`";
            // Each backtick-quoted name becomes a double-quoted identifier with one space on each
            // side, so `Nombre` turns into "Nombre" and keeps its case in PostgreSQL.
            result = Regex.Replace(result, pattern, match =>
            {
                string value = match.Groups[1].Value;
                if (value.StartsWith("@"))
                {
                    // No modificar comillas simples alrededor procedimientos almacenados y funciones
                    return $" {value} ";
                }
                else
                {
                    // Convertir backticks a comillas dobles para los campos y valores
                    return $" \"{value}\" ";
                }
            }, RegexOptions.IgnoreCase);

            return result;
        }

        /// <summary>
        /// Unlike Execute, the text goes through ConvertFirebirdToPostgreSql first. The error
        /// handling matches Execute: it returns null with strErr set, or throws through
        /// RaiseConexionException.
        /// </summary>
        public object ExecuteScalar(string str, bool NoParar, ref string strErr)
        {
            try
            {
                if (CnPerdida) { RecuperarConexion(); }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = ConvertFirebirdToPostgreSql(str);
                object obj = cmd.ExecuteScalar();
                CnPerdida = false;
                return obj;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                if (ex.Message.Contains(@"connected") | ex.GetType().ToString().Contains(@"Postgres"))
                {
                    RaiseConexionException();
                }
                return null;
            }
        }

        public void Query(string str, DataTable dt, bool NoParar)
        {
            string strErr = string.Empty;
            this.Query(str, dt, NoParar, ref strErr);
        }

        public void Query(string str, DataTable dt)
        {
            string strErr = String.Empty;
            this.Query(str, dt, false, ref strErr);
        }

        /// <summary>
        /// dt loses its rows but keeps its columns, so Fill adds the new rows into the existing
        /// schema. The text is rewritten as in ExecuteScalar, and errors other than the connection
        /// kind leave dt empty and only set strErr.
        /// </summary>
        public void Query(string str, DataTable dt, bool NoParar, ref string strErr)
        {
            try
            {
                if (dt == null)
                {
                    dt = new DataTable();
                }
                else
                {
                    dt.Clear();
                }
                if (CnPerdida) { RecuperarConexion(); }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = ConvertFirebirdToPostgreSql(str);
                da.SelectCommand = cmd;                
                da.Fill(dt);
                CnPerdida = false;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                if (ex.Message.Contains(@"connected") | ex.GetType().ToString().Contains(@"Postgres"))
                {
                    RaiseConexionException();
                }
            }
        }

        private void RaiseConexionException()
        {
            string strErr = string.Empty;
            RaiseConexionException(ref strErr);
        }

        /// <summary>
        /// Notifies the shared observer subject unless SinNotify is set, then always throws.
        /// Callers reach it from inside their catch blocks, so the exception leaves the calling
        /// method rather than becoming a false or null return.
        /// </summary>
        private void RaiseConexionException(ref string strErr)
        {
            if (!this.SinNotify)
            {
                Comunes.PatronObservador.Subject.Instance.Notify();
            }
            strErr = "Conexion perdida, reintentar operaciones";
            throw new Exception(strErr) { Source = "SQLExpress" };
        }

        /// <summary>
        /// Observer callback that marks the connection as lost, so the next Execute,
        /// ExecuteWithRowsAffected, ExecuteScalar or Query calls RecuperarConexion first.
        /// </summary>
        public void UpdateState(Comunes.PatronObservador.ISubject sender)
        {
            CnPerdida = true;
        }

        private bool RecuperarConexion()
        {
            return false;
        }

        public int GetNumber(string str, bool NoParar)
        {
            string strErr = string.Empty;
            return this.GetNumber(str, NoParar, ref strErr);
        }

        public int GetNumber(string str)
        {
            string strErr = String.Empty;
            return this.GetNumber(str, false, ref strErr);
        }

        /// <summary>
        /// Runs str through ExecuteScalar, so it gets the Firebird rewrite and the same error
        /// handling, then converts the scalar with NNInt32.
        /// </summary>
        public int GetNumber(string str, bool NoParar, ref string strErr)
        {
            return Comunes.FuncionesComunes.NNInt32(this.ExecuteScalar(str, NoParar, ref strErr));
        }

        public decimal GetDecimal(string str, bool NoParar)
        {
            string strErr = string.Empty;
            return this.GetDecimal(str, NoParar, ref strErr);
        }

        public decimal GetDecimal(string str)
        {
            string strErr = String.Empty;
            return this.GetDecimal(str, false, ref strErr);
        }

        /// <summary>
        /// Same path as GetNumber, converting with NNDecimal; GetString and GetDate below differ
        /// only in the converter.
        /// </summary>
        public decimal GetDecimal(string str, bool NoParar, ref string strErr)
        {
            return Comunes.FuncionesComunes.NNDecimal(this.ExecuteScalar(str, NoParar, ref strErr));
        }

        public string GetString(string str, bool NoParar)
        {
            string strErr = string.Empty;
            return this.GetString(str, NoParar, ref strErr);
        }

        public string GetString(string str)
        {
            string strErr = String.Empty;
            return this.GetString(str, false, ref strErr);
        }

        public string GetString(string str, bool NoParar, ref string strErr)
        {
            return Comunes.FuncionesComunes.NNString(this.ExecuteScalar(str, NoParar, ref strErr));
        }

        public DateTime GetDate(string str, bool NoParar)
        {
            string strErr = string.Empty;
            return this.GetDate(str, NoParar, ref strErr);
        }

        public DateTime GetDate(string str)
        {
            string strErr = String.Empty;
            return this.GetDate(str, false, ref strErr);
        }

        public DateTime GetDate(string str, bool NoParar, ref string strErr)
        {
            return Comunes.FuncionesComunes.NNDateTime(this.ExecuteScalar(str, NoParar, ref strErr));
        }

        /// <summary>
        /// Any failure falls back to the local clock. A non-connection error in Query leaves dt
        /// without rows, so Rows[0] throws and the catch returns
        /// Comunes.FuncionesComunes.Now().TimeOfDay; the exception from RaiseConexionException is
        /// caught the same way.
        /// </summary>
        public TimeSpan HoraServer()
        {
            TimeSpan ts;
            try
            {
                DataTable dt = new DataTable();
                Query("SELECT CURRENT_TIME", dt);
                ts = Comunes.FuncionesComunes.NNTimeSpan(dt.Rows[0][0]);
                dt = null;
            }
            catch (Exception)
            {
                ts = Comunes.FuncionesComunes.Now().TimeOfDay;
            }
            return ts;
        }

        /// <summary>
        /// Same fallback as HoraServer; the value is passed to NNDateTime as text.
        /// </summary>
        public DateTime FechaServer()
        {
            DateTime fs;
            try
            {
                DataTable dt = new DataTable();
                Query("SELECT CURRENT_DATE", dt);
                fs = Comunes.FuncionesComunes.NNDateTime(dt.Rows[0][0].ToString());
                dt = null;
            }
            catch (Exception)
            {
                fs = Comunes.FuncionesComunes.Now();
            }
            return fs;
        }

        /// <summary>
        /// Sends str without the rewrite and without the lost-connection check. FillSchema with
        /// SchemaType.Source reads the column definitions, including key information, without
        /// loading rows.
        /// </summary>
        public void QueryFillSchema(string str, DataTable dt)
        {
            cmd.Connection = cn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = str;
            da.SelectCommand = cmd;
            if (dt == null)
            {
                dt = new DataTable();
            }
            else
            {
                dt.Clear();
            }
            da.FillSchema(dt, SchemaType.Source);
        }

        #endregion

        /// <summary>
        /// Doubles single quotes so a name stays inside the SQL string literal: seq'a becomes
        /// seq''a. A null stays null.
        /// </summary>
        private static string EscaparComillas(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// i selects the mode: 1 takes the next sequence value, 0 reads currval plus one without
        /// consuming anything, and any other value resets the sequence before taking nextval.
        /// </summary>
        public int Gen_ID(string Gen, int i = 1)
        {
            if (i == 1) //Obtengo un nuevo numero, generador esta en MAX+1?
            {
                // For i equal to 1 the value is read on a separate connection built from
                // DefaultConnectionString, not on cn, so it does not depend on cmd's transaction;
                // PostgreSQL does not roll back nextval in any case.
                System.Transactions.TransactionScope transaction = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, new System.Transactions.TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted });
                using (transaction)
                {
                    int id;
                    using (NpgsqlConnection conn = new NpgsqlConnection(DefaultConnectionString))
                    {
                        conn.Open();
                        id = Comunes.FuncionesComunes.NNInt32(new NpgsqlCommand(@"SELECT nextval('" + EscaparComillas(Gen) + @"')", conn).ExecuteScalar());
                    }
                    transaction.Complete();
                    return id;
                }
            }
            else
            {
                //Devuelvo MAX(aKey)+1 y apunto el generador al mismo, no sera reutilizado
                if (i == 0)
                {
                    //Devuelvo un nuevo numero, pero no consumo el generador
                    return GetNumber(@"SELECT COALESCE(max(currval('" + EscaparComillas(Gen) + @"')),0)+1");
                }
                else
                {
                    //Sincronizano generador con la tabla
                    int id = GetNumber(@"SELECT COALESCE(max(currval('" + EscaparComillas(Gen) + @"')),0)+1");
                    GetNumber(@"SELECT setval('" + EscaparComillas(Gen) + "'," + id.ToString() + i.ToString() + ");");
                    return GetNumber(@"SELECT nextval('" + EscaparComillas(Gen) + @"')");
                }
            }
        }

        /// <summary>
        /// checked makes the + 1 throw OverflowException when the maximum is int.MaxValue instead
        /// of wrapping. The query goes through GetNumber, so it also gets the Firebird rewrite.
        /// </summary>
        public int Proximo(string sTabla, string sCampo)
        {
            checked
            {
                return GetNumber("SELECT Max(" + sCampo + ") from " + sTabla) + 1;
            }
        }

        /// <summary>
        /// Returns Execute's result, so a server error can throw through RaiseConexionException
        /// rather than return false.
        /// </summary>
        public bool SetGenerator(string gen, int i)
        {
            string sSQL = @"SELECT setval('" + EscaparComillas(gen) + "'," + i.ToString() + ");";
            return Execute(sSQL);
        }

        public bool CrearGenerador(string Gen)
        {
            return Execute(@"CREATE GENERATOR " + Gen);
        }

        public bool ExisteGenerador(string g)
        {
            return false;
        }

        /// <summary>
        /// Uses its own connection, so the shared cn and any transaction on cmd are untouched. Any
        /// exception, including a malformed connection string, yields false.
        /// </summary>
        public bool ProbarConexion(string strConn = "")
        {
            if (String.IsNullOrEmpty(strConn))
            {
                strConn = DefaultConnectionString;
            }
            NpgsqlConnection conn = new NpgsqlConnection(strConn);
            bool PruebaConexion;
            try
            {
                conn.Open();
                PruebaConexion = conn.State == ConnectionState.Open ? true : false;
                conn.Close();
            }
            catch (Exception)
            {
                PruebaConexion = false;
            }
            return PruebaConexion;
        }

        public DataSet GetSchema()
        {
            throw new NotImplementedException();
        }

        public DataSet GetSchemaXML()
        {
            throw new NotImplementedException();
        }

        public event BackupServiceOutputEventHandler BackupServiceOutput;
        public event RestoreServiceOutputEventHandler RestoreServiceOutput;
    }
}
