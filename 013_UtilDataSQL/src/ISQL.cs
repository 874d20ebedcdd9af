/*
 * Declares the contract that each database engine gives the rest of the program: connection
 * settings and lifecycle, named parameters kept on the instance, query methods returning typed
 * results, transactions, generator handling, schema export and backup or restore. Callers set the
 * pooling properties, open a connection, add parameters and then run a query. The parameter set is
 * state shared with the commands that follow. Because the connection and command are typed as
 * Firebird client objects, every implementation must expose those types even when it targets
 * another engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;

namespace UtilData.SQL
{
    /// <summary>
    /// Motor de base de datos del Entorno: lo implementan SQL (Firebird), SQLFBDbContextLite (Firebird por EF Core)
    /// y SQLPostgreSQL. Conexión, parámetros, consultas, transacciones, generadores y backup.
    /// </summary>
    public interface ISQL : IDisposable
    {
        #region Configuración
        bool ConPool { get; set; }
        int ConnectionTimeout { get; set; }
        int MinPoolSize { get; set; }
        int MaxPoolSize { get; set; }
        int ConnectionLifeTime { get; set; }
        bool Compress { get; set; }
        /// <summary>
        /// Anything that reaches through these two properties depends on the Firebird provider,
        /// whichever engine implements the interface.
        /// </summary>
        FbConnection connection { get; }
        FbCommand command { get; }
        #endregion

        #region Backup
        /// <summary>
        /// Backup state is exposed as settable properties and events, so a BackgroundWorker and its
        /// DoWorkEventArgs can be supplied from outside. The Last...Output strings are meant to be
        /// read back after a backup or restore run.
        /// </summary>
        bool CancelarHilo { get; set; }
        int Orden { get; set; }
        bool SinNotify { get; set; }
        BackgroundWorker Worker { get; set; }
        DoWorkEventArgs WEvent { get; set; }
        string LastErrorBackupOutput { get; set; }
        string LastErrorRestoreOutput { get; set; }
        string LastBackupOutput { get; set; }
        string LastRestoreOutput { get; set; }
        event BackupServiceOutputEventHandler BackupServiceOutput;
        event RestoreServiceOutputEventHandler RestoreServiceOutput;
        void BackUp(string BkpFile, string strBkp, string strRes, bool NoBorrar = false);
        void BackWithGBAK(string GBAK, bool Restore, string Source, string Destination, string User, string Pass);
        void BackWithScript(string sRUN, string sARG);
        #endregion

        #region Conexión
        /// <summary>
        /// Returns a connection string built from these arguments. The defaults describe a Firebird
        /// server on its standard port 3050 using the ISO8859_1 character set.
        /// </summary>
        string GetConnectionString(string sServer, string sBase, string sUser = "SYSDBA", string sPass = "<password>", int sPort = 3050, string sChar = "ISO8859_1", bool Embebido = false);
        /// <summary>
        /// The empty-string default lets callers open or test a connection without passing a
        /// string; each implementation decides how an empty value is resolved.
        /// </summary>
        void AbrirConexion(string strConn = "");
        void CerrarConexion();
        bool ProbarConexion(string strConn = "");
        void BorrarPool();
        void CrearBase(string strCon);
        void BorrarBase(string strConn);
        string GetDBName();
        /// <summary>Texto del último comando que se intentó ejecutar (para los mensajes de error).</summary>
        string LastQueryIntentada { get; }
        decimal GetSize();
        DateTime FechaServer();
        TimeSpan HoraServer();
        #endregion

        #region Parámetros
        /// <summary>
        /// Parameters are held on the instance rather than passed to each query, so they travel
        /// with the next command until ClearAllParameters is called. The optional Type lets a
        /// caller state the type when T alone does not settle it.
        /// </summary>
        void AddParameter<T>(string name, T value, Type tipo = null);
        void ImportParameters(Dictionary<string, object> cp);
        void ClearAllParameters();
        string ObtenerParametrosComoString();
        #endregion

        #region Consultas
        /// <summary>
        /// Most query shapes come as three overloads: a plain one, one taking NoParar, and one that
        /// also hands error text back to the caller through ref strErr.
        /// </summary>
        bool Execute(string str);
        bool Execute(string str, bool NoParar);
        bool Execute(string str, bool NoParar, ref string strErr);
        Task<string> ExecuteAsync(string str);
        int ExecuteWithRowsAffected(string str, ref string strErr);
        object ExecuteScalar(string str);
        object ExecuteScalar(string str, bool NoParar);
        object ExecuteScalar(string str, bool NoParar, ref string strErr);
        int GetNumber(string str);
        int GetNumber(string str, bool NoParar);
        int GetNumber(string str, bool NoParar, ref string strErr);
        decimal GetDecimal(string str);
        decimal GetDecimal(string str, bool NoParar);
        decimal GetDecimal(string str, bool NoParar, ref string strErr);
        string GetString(string str);
        string GetString(string str, bool NoParar);
        string GetString(string str, bool NoParar, ref string strErr);
        DateTime GetDate(string str);
        DateTime GetDate(string str, bool NoParar);
        DateTime GetDate(string str, bool NoParar, ref string strErr);
        byte[] GetBytes(string str);
        Task<byte[]> GetBytesAsync(string str);
        IDataReader GetReader(string sQuery);
        void Query(string str, DataTable dt);
        void Query(string str, DataTable dt, bool NoParar);
        void Query(string str, DataTable dt, bool NoParar, ref string strErr);
        void QueryFillSchema(string str, DataTable dt);
        string EjecutarScriptFromPath(string sPath);
        string EjecutarScriptFromString(string sSQL);
        Task<string> EjecutarScriptFromStringAsync(string sSQL);
        #endregion

        #region Transacciones
        /// <summary>
        /// Transactions are expected to be paired, with InicioTransaccion followed by either
        /// FinTransaccion or RollbackTransaccion. HayTransaccionActiva lets callers check the state
        /// before starting or ending one.
        /// </summary>
        void InicioTransaccion();
        void FinTransaccion();
        void RollbackTransaccion();
        bool HayTransaccionActiva();
        #endregion

        #region Generadores y esquema
        /// <summary>
        /// With the default step of 1, a plain Gen_ID(name) call asks for the next generator value;
        /// any other step is passed through i.
        /// </summary>
        int Gen_ID(string Gen, int i = 1);
        bool CrearGenerador(string Gen);
        bool ExisteGenerador(string g);
        bool SetGenerator(string gen, int i);
        int Proximo(string sTabla, string sCampo);
        DataSet GetSchema();
        DataSet GetSchemaXML();
        string ConvierteTiposFB(string dbType);
        #endregion
    }
}
