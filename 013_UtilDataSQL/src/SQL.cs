using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Comunes.PatronObservador;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using FirebirdSql.Data.Services;

namespace UtilData.SQL
{
    public partial class SQL : IDisposable, IObserver
    {
        // Conexiones efimeras (modo agente) ------------------------------
        // Cuando ModoConexionEfimera es true, el SQL no mantiene una conexion FB viva entre llamadas:
        // abre y cierra la conexion alrededor de cada Query/Execute/ExecuteScalar, y la transaccion
        // de la capa de datos tambien es efimera (se cierra al hacer Commit/Rollback).
        public static bool ModoConexionEfimera { get; set; } = false;
        /// <summary>
        /// Caps the pool while ModoConexionEfimera is on. Each operation opens and closes its own
        /// connection, so this bounds how many can be held at once.
        /// </summary>
        public static int EfimeraMaxPoolSize { get; set; } = 25;
        /// <summary>
        /// Lifetime in seconds for pooled connections while ModoConexionEfimera is on.
        /// </summary>
        public static int EfimeraConnectionLifeTime { get; set; } = 30;

        /// <summary>
        /// Ephemeral behaviour needs both the static switch and pooling on this instance. Without
        /// pooling, opening and closing per operation would build a fresh physical connection every
        /// time.
        /// </summary>
        private bool ConexionEfimeraActiva { get { return ModoConexionEfimera && ConPool; } }

        // Telemetria de vida de conexion (forense de pool agotado).
        // Cualquier cambio de estado de la conexion se registra aqui, para poder
        // reconstruir quien la abrio/cerro.
        private static int conexionesAbiertas;
        /// <summary>
        /// These are process-wide counters shared by every SQL instance. They only change through
        /// Interlocked so that concurrent instances do not lose updates.
        /// </summary>
        private static long aperturasTotales;
        private static long cierresTotales;

        /// <summary>
        /// This is a plain int read. A 32-bit read is atomic in .NET, so it needs no Interlocked
        /// call, unlike the long counters below.
        /// </summary>
        public static int ConexionesAbiertasProceso { get { return conexionesAbiertas; } }
        /// <summary>
        /// Interlocked.Read keeps the 64-bit counter from being read torn on 32-bit processes.
        /// </summary>
        public static long AperturasTotales { get { return System.Threading.Interlocked.Read(ref aperturasTotales); } }
        public static long CierresTotales { get { return System.Threading.Interlocked.Read(ref cierresTotales); } }

        /// <summary>
        /// Abre la conexion si estaba cerrada y registra el cambio de estado.
        /// </summary>
        private void AbrirCn()
        {
            // Opening only from Closed keeps the counters balanced. Broken, Connecting and Open
            // states are not counted again.
            if (cn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    // The open itself is watched, so a hang while waiting for a pool slot shows up
                    // as a long-running operation.
                    using (Vigilar("Open", null))
                    {
                        cn.Open();
                    }
                }
                catch (InvalidOperationException ex)
                when (ex.Message.Contains("exceeded the maximum pool size"))
                {
                    // Diagnostico de pool agotado: se loguea y se relanza.
                    MyLogger.logger.Error(ex, "Pool de conexiones agotado (pool llena/leak): MaxPoolSize {max}, abiertas {abiertas}.", MaxPoolSize, conexionesAbiertas);
                    // Source = "CONEXION" matches the other connection errors, so callers that
                    // filter on Source treat pool exhaustion as a connection failure.
                    throw new Exception("Pool de conexiones agotado (se excedio MaxPoolSize). Posible leak de conexiones sin cerrar.", ex) { Source = "CONEXION" };
                }
                // The counters move only after Open succeeds. If Open throws, nothing is counted
                // and CerrarCn stays balanced.
                System.Threading.Interlocked.Increment(ref conexionesAbiertas);
                System.Threading.Interlocked.Increment(ref aperturasTotales);
            }
        }

        /// <summary>
        /// Inicia el vigilante de la operacion SQL; avance informa el progreso (por ejemplo filas leidas).
        /// </summary>
        private IDisposable Vigilar(string descripcion, Func<int> avance = null)
        {
            return VigilanteConexion.Inicio(descripcion, cn.ConnectionString, avance);
        }

        /// <summary>
        /// Cierra la conexion y registra el cambio de estado. Idempotente: no cierra dos veces.
        /// </summary>
        private void CerrarCn()
        {
            // Closing from any non-Closed state (Open or Broken) decrements the counter. This
            // mirrors AbrirCn, which counted it only when it left Closed.
            if (cn.State != System.Data.ConnectionState.Closed)
            {
                cn.Close();
                System.Threading.Interlocked.Decrement(ref conexionesAbiertas);
                System.Threading.Interlocked.Increment(ref cierresTotales);
            }
        }

        /// <summary>
        /// En modo efimera abre la conexion si estaba cerrada. Se invoca al inicio de cada operacion SQL.
        /// </summary>
        private void AsegurarConexionAbierta()
        {
            // Nothing is opened while the connection string is still empty, for example before
            // GetConnectionString or AbrirConexion have run. Open would fail with no target.
            if (ConexionEfimeraActiva && cn.State == System.Data.ConnectionState.Closed && !string.IsNullOrEmpty(cn.ConnectionString))
            {
                AbrirCn();
            }
        }

        /// <summary>
        /// En modo efimera cierra la conexion al terminar la operacion, a menos que haya una
        /// transaccion activa (la conexion sostiene la transaccion y sus cursores).
        /// </summary>
        private void LiberarCnSiEfimera()
        {
            // An open transaction pins the connection: closing it would end the transaction and
            // its cursors. FinTransaccion and RollbackTransaccion clear cmd.Transaction first, so
            // their call here does close.
            if (ConexionEfimeraActiva && cmd.Transaction == null)
            {
                CerrarCn();
            }
        }

        // Clasifica si una excepcion es de CONEXION rota (puerto 3050 cerrado, E/S abajo,
        // FB caido) en lugar de error logico de SQL. Solo las de conexion disparan la
        // destruccion/reapertura de la conexion compartida.
        private static bool EsErrorDeConexion(Exception ex)
        {
            if (ex is FirebirdSql.Data.FirebirdClient.FbException fb)
            {
                // The numbers below are Firebird ISC error codes, compared against ErrorCode.
                int c = fb.ErrorCode;
                // connection_lost / shutdown / net read-write error: transporte caido.
                if (c == 335544721 || c == 335544726 || c == 335544727 || c == 335544741) return true;
            }
            // Besides the codes, plain IOExceptions and message or type-name matches are treated
            // as transport failures. Any other exception is left to the logical-SQL error
            // handling.
            return ex is System.IO.IOException
                || ex.Message.Contains("on the network")
                || ex.Message.Contains("shutdown")
                || ex.GetType().ToString().Contains("FbNetException");
        }

        /// <summary>
        /// GENTE PRIMERO (BDA-TX-PERDIDA): transaccion clasificada como perdida. Mientras no
        /// pase este tiempo sin transaccion, las operaciones levantan el error de transaccion perdida.
        /// </summary>
        private const int SegundosBloqueoTransaccionPerdida = 60;
        /// <summary>
        /// This is null unless a transaction was lost with its connection. It is the start of the
        /// lock-out window checked by VerificarTransaccionPerdida.
        /// </summary>
        private DateTime? transaccionPerdidaEn;

        /// <summary>
        /// Da de baja la conexion rota y crea una limpia. DESCARTA tambien la transaccion
        /// colgada: si la conexion murio, FB dio por abortada la transaccion.
        /// Devuelve true si habia una transaccion activa descartada.
        /// El BeginTransaction no va aqui (el llamador decide).
        /// </summary>
        private bool DescartarConexionRota()
        {
            // The transaction must be read before cmd is replaced below, because the new FbCommand
            // has none.
            bool huboTransaccion = cmd.Transaction != null;
            if (huboTransaccion)
            {
                transaccionPerdidaEn = DateTime.Now;
                // Disposing a transaction on a dead connection may throw. Errors are swallowed so
                // the rebuild always finishes.
                try { cmd.Transaction.Dispose(); } catch { }
            }
            try { CerrarCn(); } catch { }
            // The replacement connection is built but not opened. The next AbrirCn or
            // AsegurarConexionAbierta opens it.
            cn = new FbConnection
            {
                ConnectionString = DefaultConnectionString
            };
            // The old collection is kept so the parameters already set by the caller survive the
            // command swap. Only name and value are copied; Charset and other settings are not.
            FbParameterCollection viejos = cmd.Parameters;
            cmd = new FbCommand() { Connection = cn };
            foreach (FbParameter item in viejos)
            {
                cmd.Parameters.Add(item.ParameterName, item.Value);
            }
            // A new adapter is created because the old one may still reference the dead command
            // through SelectCommand.
            da = new FbDataAdapter();
            // The flag makes the next operation go through RecuperarSiPerdida.
            CnPerdida = true;
            return huboTransaccion;
        }

        /// <summary>
        /// Si la conexion se marco como perdida la recupera. En modo efimera basta con resetear
        /// la marca, porque cada operacion abre su propia conexion.
        /// </summary>
        private void RecuperarSiPerdida()
        {
            if (!CnPerdida)
            {
                return;
            }
            if (ConexionEfimeraActiva)
            {
                // In ephemeral mode the next operation opens a fresh connection by itself, so
                // clearing the flag is enough.
                CnPerdida = false;
                return;
            }
            RecuperarConexion();
        }

        /// <summary>
        /// GENTE PRIMERO (BDA-TX-PERDIDA): si la transaccion se clasifico como perdida hace menos
        /// de SegundosBloqueoTransaccionPerdida, levanta el error inmediato y NO ejecuta.
        /// </summary>
        private void VerificarTransaccionPerdida()
        {
            if (transaccionPerdidaEn.HasValue && cmd.Transaction == null)
            {
                // Example: a transaction lost at 10:00:00 makes operations without a new
                // transaction throw until 10:01:00. After that they run again.
                if ((DateTime.Now - transaccionPerdidaEn.Value).TotalSeconds < SegundosBloqueoTransaccionPerdida)
                {
                    throw ErrorTransaccionPerdida();
                }
                // Cumplido el tiempo de bloqueo se deja de tirar; el flag se limpia en InicioTransaccion.
            }
        }

        private static Exception ErrorTransaccionPerdida()
        {
            return new Exception("Se perdio el lock de transaccion / la transaccion estaba bloqueando la conexion. Reintente la operacion.") { Source = "CONEXION" };
        }

        #region Back UP methods

        private FbBackup FbBack
        {
            [DebuggerNonUserCode]
            get
            {
                return _FbBack;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            set
            {
                // The handler is unhooked from the outgoing instance before replacing it, so
                // output from an old backup is not appended twice.
                if (_FbBack != null)
                {
                    _FbBack.ServiceOutput -= new System.EventHandler<ServiceOutputEventArgs>(FbBack_ServiceOutput);
                }
                _FbBack = value;
                if (value != null)
                {
                    _FbBack.ServiceOutput += new System.EventHandler<ServiceOutputEventArgs>(FbBack_ServiceOutput);
                }
            }
        }

        private FbRestore FbRest
        {
            [DebuggerNonUserCode]
            get
            {
                return _FbRest;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode]
            set
            {
                if (_FbRest != null)
                {
                    _FbRest.ServiceOutput -= new System.EventHandler<ServiceOutputEventArgs>(FbRest_ServiceOutput);
                }
                _FbRest = value;
                if (value != null)
                {
                    _FbRest.ServiceOutput += new System.EventHandler<ServiceOutputEventArgs>(FbRest_ServiceOutput);
                }
            }
        }

        public event BackupServiceOutputEventHandler BackupServiceOutput;

        public event RestoreServiceOutputEventHandler RestoreServiceOutput;

        private void FbBack_ServiceOutput(object sender, ServiceOutputEventArgs e)
        {
            // Every line goes to LastBackupOutput. Lines containing "ERROR" in any case are also
            // collected in LastErrorBackupOutput.
            if (e.Message.ToUpper().Contains("ERROR"))
                LastErrorBackupOutput = LastErrorBackupOutput + e.Message + System.Environment.NewLine;
            LastBackupOutput = LastBackupOutput + e.Message + System.Environment.NewLine;
            if (this.BackupServiceOutput != null)
                this.BackupServiceOutput(e.Message);
        }

        private void FbRest_ServiceOutput(object sender, ServiceOutputEventArgs e)
        {
            if (e.Message.ToUpper().Contains("ERROR"))
                LastErrorRestoreOutput = LastErrorRestoreOutput + e.Message + System.Environment.NewLine;
            LastRestoreOutput = LastRestoreOutput + e.Message + System.Environment.NewLine;
            if (this.RestoreServiceOutput != null)
                this.RestoreServiceOutput(e.Message);
        }

        /// <summary>
        /// Ejecuta un programa externo de backup con los argumentos indicados
        /// </summary>
        /// <param name="sRUN">Ruta del ejecutable</param>
        /// <param name="sARG">Argumentos del comando</param>
        public void BackWithScript(string sRUN, string sARG)
        {
            LastBackupOutput = "";
            LastErrorBackupOutput = "";
            if (System.IO.File.Exists(sRUN))
            {
                System.Diagnostics.Process prc = new Process();
                prc.StartInfo.FileName = sRUN;
                prc.StartInfo.UseShellExecute = false;
                prc.StartInfo.Arguments = sARG;
                // Only stderr is redirected and read to the end before WaitForExit. Stdout is not
                // redirected, so it cannot fill a pipe and block the child.
                prc.StartInfo.RedirectStandardError = true;
                prc.StartInfo.RedirectStandardOutput = false;
                prc.StartInfo.CreateNoWindow = true;
                try
                {
                    prc.Start();
                    // This blocks the calling thread until the external program closes stderr.
                    string t = prc.StandardError.ReadToEnd();
                    prc.WaitForExit();
                    LastBackupOutput = t;
                }
                catch (Exception ex)
                {
                    LastErrorBackupOutput = ex.Message;
                }
            }
            else
            {
                // A missing executable is reported through LastErrorBackupOutput, not thrown.
                LastErrorBackupOutput = "Falta " + sRUN;
            }

        }
        public void BackWithGBAK(string GBAK, bool Restore, string Source, string Destination, string User, string Pass)
        {
            // Only the output pair for the requested direction is reset. The other pair keeps its
            // previous content.
            if (Restore)
            {
                LastRestoreOutput = "";
                LastErrorRestoreOutput = "";
            }
            else
            {
                LastBackupOutput = "";
                LastErrorBackupOutput = "";
            }
            if (System.IO.File.Exists(GBAK))
            {
                System.Diagnostics.Process prc = new Process();
                string ss;
                if (Restore)
                    ss = string.Format("-c \"{0}\" \"{1}\" -USER \"{2}\" -PASS \"{3}\"", Source, Destination, User, Pass);
                else
                    ss = string.Format("-backup_database \"{0}\" \"{1}\" -USER \"{2}\" -PASS \"{3}\"", Source, Destination, User, Pass);
                prc.StartInfo.FileName = GBAK;
                prc.StartInfo.UseShellExecute = false;
                prc.StartInfo.Arguments = ss;
                prc.StartInfo.RedirectStandardError = true;
                prc.StartInfo.RedirectStandardOutput = false;
                prc.StartInfo.CreateNoWindow = true;
                try
                {
                    prc.Start();
                    string t = prc.StandardError.ReadToEnd();
                    prc.WaitForExit();
                    if (Restore)
                    {
                        LastRestoreOutput = t;
                        // The output is split on '\r' only, so lines keep their leading '\n'. Each
                        // line that contains "ERROR" is copied to the error output.
                        foreach (string k in t.Split('\r'))
                            if (k.ToUpper().Contains("ERROR"))
                                LastErrorRestoreOutput = LastErrorRestoreOutput + k + System.Environment.NewLine;
                    }
                    else
                    {
                        LastBackupOutput = t;
                        foreach (string k in t.Split('\r'))
                            if (k.ToUpper().Contains("ERROR"))
                                LastErrorBackupOutput = LastErrorBackupOutput + k + System.Environment.NewLine;
                    }
                }
                catch (Exception ex)
                {
                    if (Restore)
                        LastErrorRestoreOutput = ex.Message;
                    else
                        LastErrorBackupOutput = ex.Message;
                }
            }
            else
            {
                if (Restore)
                    LastErrorRestoreOutput = "Falta " + GBAK;
                else
                    LastErrorBackupOutput = "Falta " + GBAK;
            }
        }

        /// <summary>
        /// Realiza un backup del archivo pasado por parámetro
        /// </summary>
        /// <param name="BkpFile">Ruta del archivo a salvar</param>
        /// <param name="strBkp">String de coneccion Origen</param>
        /// <param name="strRes">String de conexion Resultado</param>
        public void BackUp(string BkpFile, string strBkp, string strRes, bool NoBorrar = false)
        {
            FbBackupFile BackFile = new FbBackupFile(BkpFile);
            FbBack = new FbBackup();
            FbBack.ConnectionString = strBkp;
            FbBack.BackupFiles.Add(BackFile);
            FbBack.Verbose = true;
            // The service call runs on its own thread so this thread can poll CancelarHilo every 2
            // seconds. BackUp itself still blocks until the backup and restore finish.
            backupFallido = false;
            Thread aux = new System.Threading.Thread(DoBackup);
            if (BackupServiceOutput != null) BackupServiceOutput("Comienzo de BackUp:" + FuncionesComunes.Now().ToLongTimeString());
            aux.Start();
            while (aux.IsAlive)
            {
                if (CancelarHilo && aux.ThreadState == System.Threading.ThreadState.Running)
                {
                    // Thread.Abort throws PlatformNotSupportedException on .NET Core and .NET 5+.
                    // It only works when hosted on .NET Framework.
                    aux.Abort();
                    if (BackupServiceOutput != null) BackupServiceOutput("!!!!!!!!!!!!!!!!!!! Operacion cancelada por el usuario");
                }
                Thread.Sleep(2000);
            }
            if (BackupServiceOutput != null) BackupServiceOutput("Fin de BackUp:" + FuncionesComunes.Now().ToLongTimeString());
            aux = null;
            FbBack = null;
            if (backupFallido)
                return;

            // The target database is dropped before the restore unless NoBorrar is set. Drop
            // errors, such as the database not existing, are ignored.
            if (!NoBorrar)
            {
                try
                {
                    FbConnection.DropDatabase(strRes);
                }
                catch (Exception) { }
            }

            BackFile = null;
            FbBack = null;
            BackFile = new FbBackupFile(BkpFile);
            FbRest = new FbRestore();
            FbRest.BackupFiles.Add(BackFile);
            FbRest.ConnectionString = strRes;
            FbRest.Verbose = true;
            // The restore always uses 8 KB pages and Replace, which overwrites strRes if it
            // exists. It is skipped if the backup thread reported an error.
            FbRest.PageSize = 8192;
            FbRest.Options = FbRestoreFlags.Replace;
            aux = new System.Threading.Thread(DoRestore);
            if (RestoreServiceOutput != null) RestoreServiceOutput("Comienzo de Restore:" + FuncionesComunes.Now().ToLongTimeString());
            aux.Start();
            while (aux.IsAlive)
            {
                if (CancelarHilo && aux.ThreadState == System.Threading.ThreadState.Running)
                {
                    aux.Abort();
                    if (RestoreServiceOutput != null) RestoreServiceOutput("!!!!!!!!!!!!!!!!!!! Operacion cancelada por el usuario");
                }
                Thread.Sleep(2000);
            }
            if (RestoreServiceOutput != null) RestoreServiceOutput("Fin del Restore:" + FuncionesComunes.Now().ToLongTimeString());
            aux = null;
            FbRest = null;
            BackFile = null;
        }
        private volatile bool backupFallido;
        private void DoBackup()
        {
            try
            {
                LastErrorBackupOutput = "";
                LastBackupOutput = "";
                FbBack.Execute();
            }
            catch (Exception ex)
            {
                // Backup errors are raised through the RestoreServiceOutput event, not
                // BackupServiceOutput. Listeners have to subscribe to the restore event to see
                // them.
                backupFallido = true;
                if (RestoreServiceOutput != null) RestoreServiceOutput("! Error del backup:" + ex.Message);
            }
        }
        private void DoRestore()
        {
            try
            {
                LastErrorRestoreOutput = "";
                LastRestoreOutput = "";
                FbRest.Execute();
            }
            catch (Exception ex)
            {
                if (RestoreServiceOutput != null) RestoreServiceOutput("! Error del restore:" + ex.Message);
            }
        }
        /// <summary>
        /// Borra la base del datasource del string de coneccion pasado por parámetro
        /// </summary>
        /// <param name="strConn">string de coneccion</param>
        public void BorrarBase(string strConn)
        {
            FbConnection.DropDatabase(strConn);
        }

        #endregion
    }
}
