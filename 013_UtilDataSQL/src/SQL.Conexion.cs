using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Comunes;
using Comunes.PatronObservador;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace UtilData.SQL
{
    /// <summary>
    /// Arquitectura SQL, tiene Op1 que tiene todos los métodos para ver tamaño de la base, borrar pool, conectarse, etc y el OP2 que tiene los query SELECT, INSERT, DELETE y UPDATES 
    /// por su parte el OP3 hace el seteo de parámetros
    /// </summary>
    public partial class SQL : ISQL
    {
        #region ISQL Members

        public string LastQueryIntentada => cmd?.CommandText;

        bool ISQL.ConPool { get { return ConPool; } set { this.ConPool = value; } }
        /// <summary>
        /// Pooling is on by default. Turning it off also disables ephemeral mode through
        /// ConexionEfimeraActiva.
        /// </summary>
        private bool ConPool { get; set; } = true;

        int ISQL.ConnectionTimeout { get { return ConnectionTimeout; } set { this.ConnectionTimeout = value; } }
        private int ConnectionTimeout { get; set; } = 15;

        int ISQL.MinPoolSize { get { return MinPoolSize; } set { this.MinPoolSize = value; } }
        private int MinPoolSize { get; set; } = 1;

        int ISQL.MaxPoolSize { get { return MaxPoolSize; } set { this.MaxPoolSize = value; } }
        private int MaxPoolSize { get; set; } = 60;

        int ISQL.ConnectionLifeTime { get { return ConnectionLifeTime; } set { this.ConnectionLifeTime = value; } }
        /// <summary>
        /// These pool settings only apply to connection strings built by GetConnectionString after
        /// they are set.
        /// </summary>
        private int ConnectionLifeTime { get; set; } = 15;

        bool ISQL.CancelarHilo { get { return CancelarHilo; } set { this.CancelarHilo = value; } }
        private bool CancelarHilo { get; set; }

        int ISQL.Orden { get { return Orden; } set { this.Orden = value; } }
        private int Orden { get; set; }

        bool ISQL.SinNotify { get { return SinNotify; } set { this.SinNotify = value; } }
        private bool SinNotify { get; set; }

        BackgroundWorker ISQL.Worker { get { return Worker; } set { this.Worker = value; } }
        private BackgroundWorker Worker { get; set; }

        DoWorkEventArgs ISQL.WEvent { get { return WEvent; } set { this.WEvent = value; } }
        private DoWorkEventArgs WEvent { get; set; }

        string ISQL.LastErrorBackupOutput { get { return LastErrorBackupOutput; } set { this.LastErrorBackupOutput = value; } }
        private string LastErrorBackupOutput { get; set; } = string.Empty;

        string ISQL.LastErrorRestoreOutput { get { return LastErrorRestoreOutput; } set { this.LastErrorRestoreOutput = value; } }
        private string LastErrorRestoreOutput { get; set; } = string.Empty;

        string ISQL.LastBackupOutput { get { return LastBackupOutput; } set { this.LastBackupOutput = value; } }
        private string LastBackupOutput { get; set; } = string.Empty;

        string ISQL.LastRestoreOutput { get { return LastRestoreOutput; } set { this.LastRestoreOutput = value; } }
        private string LastRestoreOutput { get; set; } = string.Empty;
        #endregion

        // en este caso en particular la compresión aplica solo a conexiones remotas
        public bool Compress { get; set; }

        #region Libreria

        #region Constructores

        public SQL()
        {
            cn = new FbConnection();
            cmd = new FbCommand() { Connection = cn };
            da = new FbDataAdapter();
            sb = new FbConnectionStringBuilder();
        }
        #endregion

        public FbConnection connection
        {
            get
            {
                return cn;
            }
        }

        public FbCommand command
        {
            get
            {
                return cmd;
            }
        }

        public void CrearBase(string strCon)
        {
            // This creates the database with 8 KB pages, the same size BackUp uses for restores.
            // The trailing flags are passed straight to CreateDatabase.
            FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(strCon, 8192, true, false);
        }

        /// <summary>
        /// Configuración por si se utiliza la máquina de conecciones
        /// </summary>
        /// <param name="sServer">nombre o ip del server</param>
        /// <param name="sBase">nombre o ruta de la base de datos</param>
        /// <param name="sUser">usuario que se utiliza en la base</param>
        /// <param name="sPass">password del usuario</param>
        /// <param name="sPort">puerto en el que corre</param>
        /// <param name="sChar">formato en el que se va a enviar</param>
        /// <param name="Embebido">indica si la conexion es embebida o no</param>
        /// <returns></returns>
        public string GetConnectionString(string sServer, string sBase, string sUser = "SYSDBA", string sPass = "<password>", int sPort = 3050, string sChar = "ISO8859_1", bool Embebido = false)
        {
            sb.DataSource = sServer;
            sb.Database = sBase;
            sb.UserID = sUser;
            sb.Password = sPass;
            sb.Port = sPort;
            sb.Charset = sChar;
            // The builder is an instance field, so values from a previous call carry over unless
            // they are overwritten here.
            sb.Pooling = ConPool;

            sb.ConnectionTimeout = ConnectionTimeout;

            sb.MinPoolSize = MinPoolSize;
            sb.MaxPoolSize = MaxPoolSize;
            sb.ConnectionLifeTime = ConnectionLifeTime;

            // parámetros de red
            sb.Compression = Compress;
            // Wire encryption is always requested as Enabled, not Required, so a server without it
            // can still connect.
            sb.WireCrypt = FbWireCrypt.Enabled;

            // arquitectura
            if (Embebido)
            {
                // Embedded mode clears DataSource so the client loads the engine locally instead
                // of contacting a server.
                sb.DataSource = null;
                sb.ServerType = FbServerType.Embedded;
            }
            else
            {
                sb.ServerType = FbServerType.Default;
            }

            // Guarda la cadena por defecto
            DefaultConnectionString = sb.ConnectionString.ToString();
            return DefaultConnectionString;
        }

        public string EjecutarScriptFromPath(string sPath)
        {
            try
            {
                FbScript script = FbScript.LoadFromFile(sPath);
                script.Parse();
                // Scripts run on cn without AsegurarConexionAbierta, the watcher or the
                // lost-connection recovery used by Execute.
                FbBatchExecution fbBatch = new FbBatchExecution(cn);
                fbBatch.AppendSqlStatements(script);
                fbBatch.Execute();
                return Sql.StrVacio;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string EjecutarScriptFromString(string sSQL)
        {
            try
            {
                FbScript script = new FbScript(sSQL);
                script.Parse();
                FbBatchExecution fbBatch = new FbBatchExecution(cn);
                fbBatch.AppendSqlStatements(script);
                fbBatch.Execute();
                return Sql.StrVacio;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        public async Task<string> EjecutarScriptFromStringAsync(string sSQL)
        {
            try
            {
                FbScript script = new FbScript(sSQL);
                script.Parse();
                FbBatchExecution fbBatch = new FbBatchExecution(cn);
                fbBatch.AppendSqlStatements(script);
                // Ejecucion asincrona del script, sin autocommit.
                await fbBatch.ExecuteAsync(false, default(System.Threading.CancellationToken));
                return Sql.StrVacio;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Abre la conexión propia del objeto
        /// </summary>
        /// <param name="strConn">Si quieren que abra una conexión diferente a la actual, por ej por los diferentes select</param>
        public void AbrirConexion(string strConn = "")
        {
            try
            {
                // si la conexion estaba en la app la liberamos aca
                CerrarCn();
                if (string.IsNullOrEmpty(strConn))
                {
                    cn.ConnectionString = DefaultConnectionString;
                }
                else
                {
                    // tambien mantengo la coherencia cambiando el string default por el nuevo ingresado
                    cn.ConnectionString = strConn;
                    DefaultConnectionString = strConn;
                }
                // nueva conexion
                AbrirCn();
                // In ephemeral mode the connection is opened only to test it, then closed again
                // right away.
                LiberarCnSiEfimera();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al conectarse a la base de datos, en la conexion:{connectionstring}", SinPassword(cn.ConnectionString));

                // seg. si el problema es con la red lo informamos
                if (ex.Message.Contains("on the network") || ex.Message.Contains("datastream") || ex.GetType().ToString().Contains("FbNetException") | ex.GetType().ToString().Contains("System.IO"))
                {
                    RaiseConexionException();
                }
            }
        }

        /// <summary>Devuelve el connection string sin la contraseña, para el log.</summary>
        private static string SinPassword(string connectionString)
        {
            try
            {
                FbConnectionStringBuilder b = new FbConnectionStringBuilder(connectionString);
                b.Password = string.Empty;
                return b.ConnectionString;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary> Cierra la conexión propia de la instancia (la devuelve al pool). </summary>
        public void CerrarConexion()
        {
            CerrarCn();
        }
        #endregion

        #region solo MS SQL
        private DataSet dsXML = null;
        #endregion
    }
}
