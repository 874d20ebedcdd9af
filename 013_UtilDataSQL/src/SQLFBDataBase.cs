/*
 * Wraps a Firebird database behind the ISQL interface. An Entity Framework Core context only owns
 * and opens the connection, and every query runs through Dapper on that connection. Callers build
 * a connection string with GetConnectionString, open it with AbrirConexion, fill the shared
 * parameter dictionary with AddParameter or ImportParameters, and then call a Get, Query or
 * Execute method. All of those read that same dictionary and first record the SQL in
 * LastQueryIntentada. Parameters stay in the dictionary until ClearAllParameters runs, so a later
 * query that names the same parameter gets the earlier value. Most query methods come in two
 * kinds: one logs and returns a default value, and the other writes the exception message into a
 * ref strErr instead of logging.
 */
using Comunes;
using Comunes.PatronObservador;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;


namespace UtilData.SQL
{
    /// <summary>
    /// A context with no entity sets, used only to hold and open the Firebird connection; tracking
    /// and change detection are turned off because nothing is read through its change tracker.
    /// </summary>
    internal class DbContextLite : DbContext
    {
        public DbContextLite(DbContextOptions<DbContextLite> options) : base(options)
        {
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            ChangeTracker.AutoDetectChangesEnabled = false;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

        }
    }

    /// <summary>
    /// Keeps one context, one optional transaction and one parameter dictionary per instance, so
    /// every call on the same instance shares them.
    /// </summary>
    public class SQLFBDbContextLite : IDisposable, IObserver, UtilData.SQL.ISQL
    {
        #region variables
        /// <summary>
        /// Null until the first AbrirConexion and replaced on each later one; query methods
        /// dereference it inside their try, so calling them before opening ends in their catch and
        /// returns the default value or sets strErr.
        /// </summary>
        private DbContextLite _dbContext;
        /// <summary>
        /// Set by GetConnectionString and by AbrirConexion when given a non-empty string;
        /// AbrirConexion and ProbarConexion fall back to it when their argument is empty.
        /// </summary>
        private string _defaultConnectionString;

        // Para asegurar múltiples conexiones
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        //dispose
        private Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction _transaction=null;
        private bool _disposedValue;
        /// <summary>
        /// Read only inside GetConnectionString, as are the timeout and pool sizes below, so
        /// changing them affects only strings built afterwards.
        /// </summary>
        public bool ConPool { get; set; } = true;
        /// <summary>
        /// Assigned before each query is tried, so after a failure it still holds the SQL that
        /// failed.
        /// </summary>
        public string LastQueryIntentada { get; private set; }
        public int ConnectionTimeout { get; set; } = 15;
        public int MinPoolSize { get; set; } = 5;
        public int MaxPoolSize { get; set; } = 100;
        public int ConnectionLifeTime { get; set; } = 60;
        private bool _cnPerdida = false;
        #endregion
        public SQLFBDbContextLite()
        {
            MyLogger.logger.Debug("Instanciando SQLFBProvider.SQLFB");
        }

        /// <summary>
        /// Null before the first AbrirConexion; the cast works because UseFirebird makes the
        /// context's connection an FbConnection.
        /// </summary>
        public FbConnection connection { get { return (_dbContext==null)? null: (FbConnection)_dbContext.Database.GetDbConnection(); } }
        public FbCommand command { get { return null; } }

        //backup
        public bool CancelarHilo { get; set; }
        public int Orden { get; set; } = 0;
        public bool SinNotify { get; set; }
        public BackgroundWorker Worker { get; set; } = null;
        public DoWorkEventArgs WEvent { get; set; } = null;
        public string LastErrorBackupOutput { get; set; } = "";
        public string LastErrorRestoreOutput { get; set; } = "";
        public string LastBackupOutput { get; set; } = "";//lo mas nuevo del backup
        public string LastRestoreOutput { get; set; } = "";//lo mas nuevo del restore
        public bool Compress { get; set; } = false;

        /// <summary>
        /// Builds the string with FbConnectionStringBuilder from the arguments plus this instance's
        /// pool, timeout and compression settings, and keeps it as the default for later opens.
        /// With Embebido true, DataSource is left null and ServerType becomes Embedded, so only
        /// Database and the credentials identify the target. For example, ("srv", "C:\\data.fdb")
        /// gives DataSource srv, Port 3050 and Charset ISO8859_1.
        /// </summary>
        public string GetConnectionString(string sServer, string sBase, string sUser = "SYSDBA", string sPass = "<password>", int sPort = 3050, string sChar = "ISO8859_1", bool Embebido = false)
        {
            var builder = new FbConnectionStringBuilder
            {
                DataSource = Embebido ? null : sServer,
                Database = sBase,
                UserID = sUser,
                Password = sPass,
                Port = sPort,
                Charset = sChar, // Codificación
                Pooling = ConPool, // Habilitar pooling
                ConnectionTimeout = this.ConnectionTimeout,
                MinPoolSize = this.MinPoolSize, // Número mínimo de conexiones en el pool
                MaxPoolSize = this.MaxPoolSize, // Número máximo de conexiones
                ConnectionLifeTime = this.ConnectionLifeTime, // Tiempo de vida de la conexión en segundos
                Compression = this.Compress, // Habilitar  para reducir uso de red
                WireCrypt = FbWireCrypt.Enabled, // Cifrado en transmisión
                ServerType = Embebido ? FbServerType.Embedded : FbServerType.Default //EMBEBIDO
            };
            _defaultConnectionString = builder.ConnectionString;
            return _defaultConnectionString;
        }
        /// <summary>
        /// An empty argument reuses the stored default string; a non-empty one is used and also
        /// becomes the new default. Unlike the query methods, a failure here is logged and rethrown
        /// to the caller.
        /// </summary>
        public void AbrirConexion(string strConn = "")
        {
            try
            {
                var strF = string.IsNullOrEmpty(strConn) ? _defaultConnectionString : strConn;
                if (!string.IsNullOrEmpty(strConn)) _defaultConnectionString = strConn;
                var optionsBuilder = new DbContextOptionsBuilder<DbContextLite>();
                optionsBuilder.UseFirebird(strF);
                // Any previous context and its transaction are released before the new context is
                // created.
                _transaction?.Dispose();
                _transaction = null;
                _dbContext?.Dispose();
                _dbContext = new DbContextLite(optionsBuilder.Options);
                // Opening through the context keeps the connection open across calls; Dapper would
                // otherwise open and close a closed connection around each command.
                if (_dbContext.Database.GetDbConnection().State != ConnectionState.Open)
                {
                    _dbContext.Database.OpenConnection();
                }
                MyLogger.logger.Debug(".Open");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)Error: {message}" , ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Closes the connection but keeps the context, so later Dapper calls still run, opening
        /// and closing the connection for each command.
        /// </summary>
        public void CerrarConexion()
        {

            if (_dbContext?.Database.GetDbConnection().State == ConnectionState.Open)
            {
                _dbContext.Database.CloseConnection();
            }

        }
        /// <summary>
        /// Uses its own FbConnection rather than the context's, so the open connection and
        /// transaction are untouched; any exception, including an invalid string, gives false.
        /// </summary>
        public bool ProbarConexion(string strConn = "")
        {
            var strF = string.IsNullOrEmpty(strConn) ? _defaultConnectionString : strConn;
            try
            {
                using (var connection = new FbConnection(strF))
                {
                    connection.Open();
                    return connection.State == ConnectionState.Open;
                }
            }
            catch
            {
                return false;
            }
        }
        public void BorrarPool()
        {
            // Clears every Firebird pool in the process, not only the pool for this instance's
            // connection string.
            FbConnection.ClearAllPools();
        }
        public void CrearBase(string strCon)
        {
            // Creates the database file named in strCon with 8192-byte pages and forced writes,
            // without overwriting an existing database.
            FbConnection.CreateDatabase(strCon, 8192, true, false);
        }

        /// <summary>
        /// Limpia todos los parametros antes de hacer algun query
        /// </summary>
        public void ClearAllParameters()
        {
            _parameters.Clear();
        }
        public void AddParameter<T>(string name, T value, Type tipo = null)
        {
            var str = name.StartsWith("@") ? name : $"@{name}";
            if (_parameters.ContainsKey(str))
            {
                _parameters[str] = value != null ? (object)value : System.DBNull.Value;
            }
            else
            {
                _parameters.Add(str, value != null ? (object)value : System.DBNull.Value);
            }
        }
        /// <summary>
        /// Añade los parametros al diccionario parametros
        /// </summary>
        /// <param name="cp"></param>
        public void ImportParameters(Dictionary<string, object> cp)
        {
            // Manejar parámetros directamente en el diccionario
            foreach (var param in cp)
            {
                var key = param.Key.StartsWith("@") ? param.Key : $"@{param.Key}";

                // Asegurarse de que el valor sea adecuado
                if (param.Value != null && param.Value.ToString().EndsWith("F"))
                {
                    // The test looks only at the last character of the value's text, so any value
                    // whose ToString ends in an uppercase F is passed through
                    // FuncionesComunes.NNDate and stored as a dd.MM.yyyy string instead of its
                    // original value.
                    AddParameter<string>(key, FuncionesComunes.NNDate(param.Value).ToString("dd.MM.yyyy"));
                }
                else
                {
                    // Agregar el parámetro directamente con su valor original
                    AddParameter(key, param.Value);
                }
            }
        }
        public string ObtenerParametrosComoString()
        {
            var paramStrings = new List<string>();
            foreach (var param in _parameters)
            {
                paramStrings.Add($"{param.Key}={param.Value}");
            }
            return string.Join(", ", paramStrings);
        }
        /// <summary>
        /// Returns the first column of the first row; no rows, a NULL value and a failed query all
        /// give 0, so a 0 result alone can't tell them apart.
        /// </summary>
        public int GetNumber(string str)
        {
            LastQueryIntentada = str;
            try
            {

                int? val = _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<int?>(str, _parameters);
                return val ?? 0;

            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetNumber " + str);
                return 0;
            }


        }
        /// <summary>
        /// Delegates to GetNumber(str) and behaves exactly like it, including logging.
        /// </summary>
        public int GetNumber(string str, bool NoParar)
        {
            return GetNumber(str);
        }
        /// <summary>
        /// Errors are not logged here; strErr is written only on failure and left as it was on
        /// success, so callers should empty it before the call.
        /// </summary>
        public int GetNumber(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                // The query runs here directly so that its errors reach this catch and strErr.
                return _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<int?>(str, _parameters) ?? 0;

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Same rules as GetNumber: no rows, NULL or an error give 0, and errors are logged.
        /// </summary>
        public decimal GetDecimal(string str)
        {
            LastQueryIntentada = str;
            try
            {

                decimal? val = _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<decimal?>(str, _parameters);
                return val ?? 0;

            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider).GetDecimal " + str);
                return 0;
            }
        }
        public decimal GetDecimal(string str, bool NoParar)
        {
            return GetDecimal(str);
        }
        /// <summary>
        /// Errors go into strErr without logging; strErr is untouched on success.
        /// </summary>
        public decimal GetDecimal(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                return _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<decimal?>(str, _parameters) ?? 0;

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// No rows or NULL give an empty string, the same as a logged error.
        /// </summary>
        public string GetString(string str)
        {
            LastQueryIntentada = str;
            try
            {

                return _dbContext.Database.GetDbConnection()
                    .QueryFirstOrDefault<string>(str, _parameters) ?? "";

            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetString " + str);
                return "";
            }
        }
        public string GetString(string str, bool NoParar)
        {
            return GetString(str);
        }
        /// <summary>
        /// Errors fill strErr instead of being logged; both no result and an error return an empty
        /// string.
        /// </summary>
        public string GetString(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                return _dbContext.Database.GetDbConnection()
                    .QueryFirstOrDefault<string>(str, _parameters) ?? "";

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// When there is no row, the value is NULL or the query fails, this returns the client's
        /// current DateTime.Now, which can't be told from a real value.
        /// </summary>
        public DateTime GetDate(string str)
        {
            LastQueryIntentada = str;
            try
            {
                DateTime? val = _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<DateTime?>(str, _parameters);
                return val.HasValue ? val.Value : DateTime.Now;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetDate " + str);
                return DateTime.Now;
            }
        }
        public DateTime GetDate(string str, bool NoParar)
        {
            return GetDate(str);
        }
        /// <summary>
        /// Falls back to the client clock in the same cases, reporting errors only through strErr.
        /// </summary>
        public DateTime GetDate(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                DateTime? val = _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<DateTime?>(str, _parameters);
                return val.HasValue ? val.Value : DateTime.Now;

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Returns null both when no row is found and when the query fails; only the failure is
        /// logged.
        /// </summary>
        public byte[] GetBytes(string str)
        {
            LastQueryIntentada = str;
            try
            {


                byte[] val = _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefault<byte[]>(str, _parameters);
                return val;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetBytes " + str);
                return null;
            }


        }
        /// <summary>
        /// Same as GetBytes but awaits Dapper's asynchronous query on the same shared connection
        /// and parameters.
        /// </summary>
        public async Task<byte[]> GetBytesAsync(string str)
        {
            LastQueryIntentada = str;
            try
            {


                byte[] val = await _dbContext.Database.GetDbConnection()
                .QueryFirstOrDefaultAsync<byte[]>(str, _parameters);
                return val;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetBytesAsync " + str);
                return null;
            }
        }

        /// <summary>
        /// Always returns a table: on failure the error is logged and the table comes back empty,
        /// or holding whatever rows were loaded before the failure.
        /// </summary>
        public DataTable Query(string str)
        {
            LastQueryIntentada = str;


            var dataTable = new DataTable();
            try
            {
                // The using block disposes the reader once DataTable.Load has read it, which frees
                // the connection for the next command.
                using (var reader = _dbContext.Database.GetDbConnection()
                    .ExecuteReader(str, _parameters))
                    dataTable.Load(reader); // Carga datos en el DataTable


            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetListDataTable " + str);

            }

            return dataTable;

        }
        /// <summary>
        /// Rows go into the caller's table; Clear removes rows but keeps columns, and Load then
        /// adds the result's columns by name. When dt is null, the new table exists only inside
        /// this method, so callers must pass a table to receive rows.
        /// </summary>
        public void Query(string str, DataTable dt)
        {
            LastQueryIntentada = str;
            try
            {
                if (dt == null) dt = new DataTable();
                else dt.Clear();
                using (var reader = _dbContext.Database.GetDbConnection()
                    .ExecuteReader(str, _parameters))
                    dt.Load(reader); // Carga datos en el DataTable


            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.GetListDataTable " + str);
                dt = null;
            }
        }
        public void Query(string str, DataTable dt, bool NoParar)
        {
            Query(str, dt);
        }
        /// <summary>
        /// On failure, the caller's table is cleared so it keeps no partial rows, and the message
        /// goes into strErr.
        /// </summary>
        public void Query(string str, DataTable dt, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                if (dt == null) dt = new DataTable();
                else dt.Clear();
                using (var reader = _dbContext.Database.GetDbConnection()
                    .ExecuteReader(str, _parameters))
                    dt.Load(reader); // Carga datos en el DataTable

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                dt?.Clear();
                dt = null;
            }
        }

        /// <summary>
        /// Returns true whenever the statement runs without an exception, even if it affects no
        /// rows.
        /// </summary>
        public bool Execute(string str)
        {
            LastQueryIntentada = str;
            try
            {


                _dbContext.Database.GetDbConnection()
                .Execute(str, _parameters);
                return true;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.Execute " + str);
                return false;
            }
        }
        public bool Execute(string str, bool NoParar)
        {
            return Execute(str);
        }
        public bool Execute(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                _dbContext.Database.GetDbConnection()
                .Execute(str, _parameters);
                return true;

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Returns an empty string on success and the exception message on failure, which is the
        /// reverse of Execute's true and false.
        /// </summary>
        public async Task<string> ExecuteAsync(string str)
        {
            LastQueryIntentada = str;
            try
            {
                await _dbContext.Database.GetDbConnection()
                .ExecuteAsync(str, _parameters);
                return "";
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.ExecuteAsync " + str);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query fails after the error
        /// is logged.
        /// </summary>
        public object ExecuteScalar(string str)
        {
            LastQueryIntentada = str;
            try
            {


                return _dbContext.Database.GetDbConnection()
                .ExecuteScalar(str, _parameters);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.ExecuteScalar " + str);
                return null;
            }
        }
        public object ExecuteScalar(string str, bool NoParar)
        {
            return ExecuteScalar(str);
        }
        public object ExecuteScalar(string str, bool NoParar, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {
                return _dbContext.Database.GetDbConnection()
                .ExecuteScalar(str, _parameters);

            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return null;
            }
        }
        public async Task<object> ExecuteScalarAsync(string str)
        {
            LastQueryIntentada = str;
            try
            {


                return await _dbContext.Database.GetDbConnection()
                .ExecuteScalarAsync(str, _parameters);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)SQLFB.ExecuteScalarAsync " + str);
                return null;
            }
        }

        /// <summary>
        /// Returns Dapper's affected-row count; both an error and a statement that matched nothing
        /// give 0, so strErr tells the two apart.
        /// </summary>
        public int ExecuteWithRowsAffected(string str, ref string strErr)
        {
            LastQueryIntentada = str;
            try
            {

                return _dbContext.Database.GetDbConnection()
                .Execute(str, _parameters);


            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Only one transaction is held at a time: a call while one is active does nothing, so
        /// nested callers share it, and the first FinTransaccion commits everything.
        /// </summary>
        public void InicioTransaccion()
        {
            if (_transaction == null)
            {
                _transaction = _dbContext.Database.BeginTransaction();
                MyLogger.logger.Debug("Transacción iniciada correctamente.");

            }
        }
        /// <summary>
        /// If Commit throws, the exception reaches the caller before Dispose runs, so _transaction
        /// stays set and RollbackTransaccion can still be called.
        /// </summary>
        public void FinTransaccion()
        {
            if (_transaction != null)
            {
                _transaction.Commit();
                _transaction.Dispose();
                _transaction = null;
                MyLogger.logger.Debug("Transacción finalizada correctamente.");
            }
        }
        /// <summary>
        /// As with FinTransaccion, an exception from Rollback leaves _transaction set.
        /// </summary>
        public void RollbackTransaccion()
        {
            if (_transaction != null)
            {
                _transaction.Rollback();
                _transaction.Dispose();
                _transaction = null;
                MyLogger.logger.Debug("Transacción rollback correctamente.");
            }
        }
        public bool HayTransaccionActiva()
        {
            return _transaction != null;
        }

        /// <summary>
        /// Reads CURRENT_DATE from RDB$DATABASE, which has exactly one row; with no context, or
        /// when the query fails, the local date without time is returned.
        /// </summary>
        public DateTime FechaServer()
        {

            DateTime FechaSer;

            try
            {


                if (_dbContext == null) //no pudo conectarse a la db
                {
                    MyLogger.logger.Warning("cnx vacia");
                    FechaSer = DateTime.Now.Date;

                }
                else
                {

                    const string query = "SELECT CURRENT_DATE FROM RDB$DATABASE;";
                    FechaSer = _dbContext.Database.GetDbConnection().QueryFirstOrDefault<DateTime>(query);

                }

            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)");
                FechaSer = DateTime.Now.Date;
            }
            return FechaSer;
        }

        /// <summary>
        /// Goes through Query, so a failure there yields an empty table and the local time; the
        /// value is read as a TimeSpan, through a MillisecondOfDay property, or by parsing its
        /// text, in that order.
        /// </summary>
        public TimeSpan HoraServer()
        {

            DataTable dt;

            try
            {


                if (_dbContext == null) //no pudo conectarse a la db
                {
                    MyLogger.logger.Warning("cnx vacia");
                    return DateTime.Now.TimeOfDay;

                }
                else
                {

                    string query = "SELECT CURRENT_TIME FROM RDB$DATABASE;";
                    dt = Query(query);

                    // Zero rows fall through to the local time returned at the end.
                    if (dt.Rows.Count > 0)
                    {
                        object val = dt.Rows[0]["CURRENT_TIME"];

                        //  Caso 1: el valor ya es TimeSpan
                        if (val is TimeSpan ts)
                            return ts;

                        //  Caso 2: Es un objeto tipado con una propiedad TimeSpan
                        Type valType = val.GetType();
                        // Looked up by reflection on whatever type the provider returned; it is
                        // used only when the property exists and is typed TimeSpan.
                        var propUTC = valType.GetProperty("MillisecondOfDay");
                        if (propUTC != null && propUTC.PropertyType == typeof(TimeSpan))
                            return (TimeSpan)propUTC.GetValue(val);

                        //  Caso 3: Intentar parsear a TimeSpan desde string
                        if (TimeSpan.TryParse(val?.ToString(), out TimeSpan parsed))
                            return parsed;

                        MyLogger.logger.Warning("No se pudo convertir el valor de CURRENT_TIME. Tipo devuelto: " + valType.Name);
                    }
                }

            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "(SQLFbProvider)");
            }
            // Every path that didn't return a server value ends here with the client's local time
            // of day.
            return DateTime.Now.TimeOfDay;
        }


        /// <summary>
        /// The generator name and step are written into the SQL text, not passed as parameters;
        /// GEN_ID(g, 1) advances the generator by one and returns the new value, while a step of 0
        /// reads the current value.
        /// </summary>
        public int Gen_ID(string Gen, int i = 1)
        {

            return GetNumber($"SELECT GEN_ID({Gen},{i}) from rdb$database");
        }
        /// <summary>
        /// Adds one to the column's maximum: with a maximum of 41 this returns 42, and an empty
        /// table (NULL, read as 0) returns 1. A failed query also gives 0 and so returns 1. The
        /// checked addition throws OverflowException when the maximum is int.MaxValue.
        /// </summary>
        public int Proximo(string sTabla, string sCampo)
        {
            return checked(GetNumber("Select max(" + sCampo + ") from " + sTabla) + 1);
        }
        /// <summary>
        /// The name and value are interpolated into the statement text; it returns false after
        /// logging when Firebird rejects it.
        /// </summary>
        public bool SetGenerator(string gen, int i)
        {
            return Execute($"set generator {gen} to {i} ;");
        }

        /// <summary>
        /// Returns false, with the error logged, when the statement fails, for example when the
        /// name is already in use.
        /// </summary>
        public bool CrearGenerador(string Gen)
        {
            return Execute("Create Generator " + Gen);
        }
        public bool ExisteGenerador(string g)
        {
            AddParameter("@generador", g);
            return GetNumber("Select count(RDB$GENERATOR_NAME) as xxx from RDB$GENERATORS WHERE RDB$SYSTEM_FLAG = 0 and RDB$GENERATOR_NAME = @generador") > 0;
        }

        /// <summary>
        /// Computes page size times (MON$ALLOCATED_PAGES minus MON$PAGES) divided by 1048576; with
        /// 8192-byte pages and a difference of 256 pages, this gives 2. The cross join of the
        /// one-row MON$DATABASE with itself still yields one row, and errors give 0.
        /// </summary>
        public decimal GetSize()
        {
            return GetDecimal(@"SELECT (S.MON$PAGE_SIZE * (S.MON$ALLOCATED_PAGES - S.MON$PAGES)) / (1024 * 1024) AS FREE_MB 
                                FROM MON$DATABASE, MON$DATABASE S;");
        }

        /// <summary>
        /// Returns an empty string on failure, after logging it.
        /// </summary>
        public string GetDBName()
        {
            return GetString("SELECT MON$DATABASE_NAME FROM MON$DATABASE;");
        }

        /// <summary>
        /// The reader is returned open, and the caller must dispose it before running another
        /// command on this connection; any failure returns null without logging.
        /// </summary>
        public IDataReader GetReader(string sQuery)
        {
            LastQueryIntentada = sQuery;
            try
            {
                IDataReader reader = _dbContext.Database.GetDbConnection()
                     .ExecuteReader(sQuery, _parameters);
                return reader;
            }
            catch
            {
                return null;
            }

        }

        public void QueryFillSchema(string str, DataTable dt)
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public string EjecutarScriptFromPath(string sPath)
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public string EjecutarScriptFromString(string sSQL)
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public Task<string> EjecutarScriptFromStringAsync(string sSQL)
        {
            throw new NotImplementedException("Falta hacerlo");
        }

        public void BackWithScript(string sRUN, string sARG)
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public void BackWithGBAK(string GBAK, bool Restore, string Source, string Destination, string User, string Pass)
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public void BackUp(string BkpFile, string strBkp, string strRes, bool NoBorrar = false)
        {
            throw new NotImplementedException("Falta hacerlo");
        }

        /// <summary>
        /// Drops the database named in the connection string; exceptions are not caught here and
        /// reach the caller.
        /// </summary>
        public void BorrarBase(string strConn)
        {
            FbConnection.DropDatabase(strConn);
        }
        public DataSet GetSchema()
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        public DataSet GetSchemaXML()
        {
            throw new NotImplementedException("Falta hacerlo");
        }
        /// <summary>
        /// Matches the whole string exactly and case-sensitively: "integer" gives "System.Int32",
        /// while "INTEGER" or "char(3)" falls through to "System.Other".
        /// </summary>
        public string ConvierteTiposFB(string dbType)
        {
            switch (dbType)
            {
                case "bloby":
                    return "byte[]";
                case "cstring":
                    return "System.String";
                case "blob":
                    return "System.String";
                case "double":
                    return "System.Number";
                case "numeric":
                    return "System.Number";
                case "char":
                    return "System.Object";
                case "timestamp":
                    return "System.DATE";
                case @"cstring """"":
                    return "System.String";
                case "char(2)":
                    return "System.String";
                case "char(12)":
                    return "System.String";
                case "char(36)":
                    return "System.String";
                case "char(40)":
                    return "System.String";
                case "char(300)":
                    return "System.Object";
                case "char(5)":
                    return "System.String";
                case "char(50)":
                    return "System.String";
                case "char(10)":
                    return "System.String";
                case "double precision":
                    return "System.Number";
                case "text":
                    return "System.String";
                case "short":
                    return "System.Int16";
                case "long":
                    return "System.Int64";
                case "varchar":
                    return "System.String";
                case "integer":
                    return "System.Int32";
                case "char(4)":
                    return "System.String";
                case "date":
                    return "System.DateTime";
                case "sqlstate":
                    return "System.String";
                case "smallint":
                    return "System.Int16";
                case "bigint":
                    return "System.Int64";
            }
            return "System.Other";
        }
        #region event API
        #region Events
        /// <summary>
        /// Occurs when output is protocoled.
        /// </summary>
        public event BackupServiceOutputEventHandler BackupServiceOutput;
        public event RestoreServiceOutputEventHandler RestoreServiceOutput;
        #endregion
        #endregion

        /// <summary>
        /// Observer callback: a notification from any subject sets the flag and logs a warning,
        /// without checking the sender.
        /// </summary>
        public void UpdateState(ISubject sender)
        {
            _cnPerdida = true;
            MyLogger.logger.Warning("Conexión perdida mientras se realiza Backup");
        }

        #region  Implementacion de IDispose

        /// <summary>
        /// The transaction is disposed before the context whose connection it uses; the flag makes
        /// any later call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _transaction?.Dispose();
                    // Cerrar todas las conexiones y liberar recursos
                    _dbContext?.Dispose();
                    _parameters.Clear();
                    MyLogger.logger.Debug("(SQLFBProvider).Dispose");
                }

                   _disposedValue = true;
            }
        }
        /// <summary>
        /// Disposes managed resources once and removes this object from the finalizer queue.
        /// </summary>
        public void Dispose()
        {
            // No cambie este código. Coloque el código de limpieza en el método "Dispose(bool disposing)".
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }


        #endregion


    }
}
