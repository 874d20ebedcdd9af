/*
 * Clones the database of environment EN into environment EN2 by backing it up to a temporary local
 * file and restoring it. The copy goes through either the DB object's BackUp call or the GBAK
 * route. When cleanup scripts are listed, each non-blank script line is run as DDL against EN2,
 * and EN2 is then backed up and restored onto itself. Progress text goes out through
 * CloneProgress. The Last*Output properties report on whichever environment ran the latest backup
 * step.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;
using System.Threading.Tasks;
using Comunes;
using static Comunes.FuncionesComunes;

namespace SylaVel
{    
    public partial class BEAsistente : IDisposable
    {
        /// <summary>
        /// Field initializers run before this body, so under an attached debugger the LARA_SUP
        /// paths replace the LCONTA_SUP defaults set below.
        /// </summary>
        public BEAsistente()
        {
            if (Debugger.IsAttached)
            {
                Limpieza_Basica = APP_PATH + LARA_SUP + SB + BASICA ;
                Limpieza_X2 = APP_PATH + LARA_SUP  + SB + X2;
                Limpieza_A_Fecha = APP_PATH + LARA_SUP + SB + A_FECHA;
                Limpieza_Articulos = APP_PATH + LARA_SUP + SB + ARTICULOS;
                Limpieza_Cuentas = APP_PATH + LARA_SUP + SB + CUENTAS;
            }
        }

        private List<string> ListaLimpiar_;
        /// <summary>
        /// Compared with FUERA to choose the copy route; any other value is passed as the first
        /// argument of BackWithGBAK.
        /// </summary>
        public string GBAK { get; set; }
        /// <summary>
        /// Never null when read: a missing list, including one set to null, is replaced by an empty
        /// list on the next read.
        /// </summary>
        public List<string> ListaLimpiar { get { if (ListaLimpiar_ == null) { ListaLimpiar_ = new List<string>(); } return ListaLimpiar_; } set { ListaLimpiar_ = value; } }
        public string Limpieza_Basica = APP_PATH + LCONTA_SUP + SB + BASICA;
        public string Limpieza_X2 = APP_PATH + LCONTA_SUP  + SB + X2;
        public string Limpieza_A_Fecha = APP_PATH + LCONTA_SUP + SB + A_FECHA;
        public string Limpieza_Articulos = APP_PATH + LCONTA_SUP + SB + ARTICULOS;
        public string Limpieza_Cuentas = APP_PATH + LCONTA_SUP + SB + CUENTAS;

        private Entorno EN_;
        /// <summary>
        /// Source environment, created on first read with EntornoUnico set unless one was assigned
        /// beforehand.
        /// </summary>
        public Entorno EN
        {
            get
            {
                if (EN_==null)
                {
                    EN_ = SylaVel.Entorno.GetInstance(true);
                    EN_.EntornoUnico = true;
                }
                return EN_;
            }
            set => EN_ = value;
        }

        private Entorno EN2_;
        /// <summary>
        /// Target environment, created the same way as EN; the copy is restored into it and the
        /// cleanup scripts run against it.
        /// </summary>
        public Entorno EN2
        {
            get
            {
                if (EN2_ == null)
                {
                    EN2_ = SylaVel.Entorno.GetInstance(true);
                    EN2_.EntornoUnico = true;
                }
                return EN2_;
            }
            set => EN2_ = value;
        }

        /// <summary>
        /// Reset to false at the start of each clone and set true just before EN2's own backup, so
        /// from then on the output properties and the catch use EN2.DB.
        /// </summary>
        private bool SalidaEN2_ = false;

        /// <summary>
        /// These outputs are read from EN.DB, or from EN2.DB once the cleanup step has run its
        /// backup and restore through EN2.DB.
        /// </summary>
        public string LastBackupOutput { get => (SalidaEN2_ ? EN2 : EN).DB.LastBackupOutput; }
        public string LastErrorBackupOutput { get => (SalidaEN2_ ? EN2 : EN).DB.LastErrorBackupOutput; }
        public string LastRestoreOutput { get => (SalidaEN2_ ? EN2 : EN).DB.LastRestoreOutput; }
        public string LastErrorRestoreOutput { get => (SalidaEN2_ ? EN2 : EN).DB.LastErrorRestoreOutput; }

        public event CloneProgressEventHandler CloneProgress;

        public delegate void CloneProgressEventHandler(string texto);

        public async Task DoClonarDBAsync()
        {
            // DoClonarDB runs on a thread-pool thread, so CloneProgress handlers are called from
            // that thread too.
            await Task.Run(() => DoClonarDB());
        }

        public void DoClonarDB()
        {
            SalidaEN2_ = false;
            try
            {
                // If connecting to EN throws, the catch records the message before any backup is
                // attempted.
                EN.Conectar();
                EN.DesConectar();
                string backup_file_name = FuncionesComunes.LOCAL_PATH + BACKUP_TEMP_FILE;
                CloneProgress?.Invoke(COPY_FROM_DB + EN.Server + ":" + EN.Port.ToString() + SEP + EN.Base);
                // Mientras tanto, hacemos el backup
                if (GBAK == FUERA)
                {
                    // On this route a single BackUp call receives the temporary file path and both
                    // the source and target connection strings.
                    string origen_conn = EN.DB.GetConnectionString(EN.Server, EN.Base, EN.User, EN.Pass, EN.Port);
                    string destino_conn = EN.DB.GetConnectionString(EN2.Server, EN2.Base, EN2.User, EN2.Pass, EN2.Port);
                    EN.DB.BackUp(backup_file_name, origen_conn, destino_conn, true);
                }
                else
                {
                    // Two BackWithGBAK calls do the copy: false backs EN up into the temporary
                    // file and true restores it into EN2. Each database is addressed as server, a
                    // colon, the port, SEP and then the base name.
                    EN.DB.BackWithGBAK(GBAK, false, EN.Server + ":" + EN.Port.ToString() + SEP + EN.Base, backup_file_name, EN.User, EN.Pass);
                    // Restauramos en la BD;
                    string nueva_base = EN2.Server + ":" + EN2.Port.ToString() + SEP + EN2.Base;
                    CloneProgress?.Invoke(PASTE_ON_DB + nueva_base);
                    EN.DB.BackWithGBAK(GBAK, true, backup_file_name, nueva_base, EN2.User, EN2.Pass);
                }
                // Cleanup runs only when both of EN's error outputs equal RR.nada and at least one
                // script is listed; otherwise the clone ends after the plain copy.
                if (EN.DB.LastErrorBackupOutput == RR.nada && EN.DB.LastErrorRestoreOutput == RR.nada && ListaLimpiar.Count > 0)
                {
                    // Hay que limpiar la BD, conectamos la BD destino
                    EN2.Conectar();
                    // Aquí realizar la limpieza.
                    foreach (string script in ListaLimpiar)
                    {
                        CloneProgress?.Invoke("" + script);
                        // Each non-blank line is executed on its own, so a statement in a script
                        // cannot span several lines.
                        StreamReader sr = new StreamReader(script);
                        string line;
                        do
                        {
                            // Cancellation is checked before each line. The break only leaves the
                            // current script: the remaining scripts still open and stop at their
                            // first check while the flag stays set, and the second backup still
                            // runs.
                            if (EN2.DB.CancelarHilo)
                            {
                                break;
                            }
                            line = sr.ReadLine();
                            if (line != null && line.Trim().Length > 0)
                            {
                                CloneProgress?.Invoke(line);
                                string inf = RR.nada;
                                inf = EN2.EjecutarDDL(line);
                                CloneProgress?.Invoke(inf);
                            }
                        }
                        while (!(line == null));
                        sr.Close();
                    }
                    EN2.DesConectar();
                    // Ahora, volvemos hacer el backup
                    CloneProgress?.Invoke(CLEANING_DB);
                    SalidaEN2_ = true;
                    if (GBAK == FUERA)
                    {
                        // Source and target are both EN2, so the cleaned database is copied back
                        // onto itself.
                        string origen_conn = EN2.DB.GetConnectionString(EN2.Server, EN2.Base, EN2.User, EN2.Pass, EN2.Port);
                        string destino_conn = EN2.DB.GetConnectionString(EN2.Server, EN2.Base, EN2.User, EN2.Pass, EN2.Port);
                        EN2.DB.BackUp(backup_file_name, origen_conn, destino_conn, true);
                    }
                    else
                    {
                        // The GBAK route reuses the same temporary file path and restores into the
                        // same EN2 address it backed up from.
                        EN2.DB.BackWithGBAK(GBAK, false, EN2.Server + ":" + EN2.Port.ToString() + SEP + EN2.Base, backup_file_name, EN2.User, EN2.Pass);
                        // Restauramos en la MISMA BD;
                        CloneProgress?.Invoke(RESTORE_CLEAN_TO_DB);
                        string nueva_base = EN2.Server + ":" + EN2.Port.ToString() + SEP + EN2.Base;
                        EN2.DB.BackWithGBAK(GBAK, true, backup_file_name, nueva_base, EN2.User, EN2.Pass);
                    }
                }
            }
            catch (Exception ex)
            {
                (SalidaEN2_ ? EN2 : EN).DB.LastErrorBackupOutput = ex.Message;
            }
            finally
            {
                // Runs after success or a caught exception; by then any exception message sits in
                // LastErrorBackupOutput of the environment that SalidaEN2_ selects.
                EN.DesConectar();
                EN2.DesConectar();
            }
        }
        #region "Clean Up and Dispose functions"

        #region "IDisposable Support"
        // Para detectar llamadas redundantes
        private bool disposedValue = false;
        // Este código se añade para implementar correctamente el patrón descartable.

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposedValue makes later calls do nothing; with disposing false nothing is released,
        /// but the flag is still set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    EN.Dispose();
                    EN2.Dispose();
                }
            }
            disposedValue = true;
        }
        #endregion "IDisposable Support"
        #endregion
    }
}
