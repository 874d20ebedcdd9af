using Comunes;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;

namespace UtilData.SQL
{
    public partial class SQL : IDisposable
    {
        // ===============================================
        // 1. ATRIBUTOS DE INSTANCIA (Conexión y Estado)
        // ===============================================

        /// <summary>
        /// Bandera que indica si la conexión ha sido perdida.
        /// Se usa en UpdateState para forzar la reconexión.
        /// </summary>
        private bool CnPerdida = false;

        /// <summary>
        /// Connection string por defecto utilizado para reconexiones.
        /// </summary>
        private string DefaultConnectionString;

        /// <summary>
        /// Conexión de Firebird. Estado privado.
        /// </summary>
        private FbConnection cn;

        /// <summary>
        /// Comando SQL a ejecutar.
        /// </summary>
        private FbCommand cmd;

        /// <summary>
        /// DataAdapter para manejar resultados SELECT.
        /// </summary>
        private FbDataAdapter da;

        /// <summary>
        /// String de conección a la base de datos elegida.
        /// </summary>
        private FbConnectionStringBuilder sb;

        // ===============================================
        // 2. ATRIBUTOS DE SERVICIOS (Backup/Restore)
        // ===============================================
        [System.Runtime.CompilerServices.AccessedThroughProperty("FbBack")]
        private FbBackup _FbBack;

        [System.Runtime.CompilerServices.AccessedThroughProperty("FbRest")]
        private FbRestore _FbRest;

        // ===============================================
        // 3. LIBERACIÓN DE RECURSOS
        // ===============================================
        private bool disposedValue;

        /// <summary> 
        /// Implementa IDisposable, asegurando la liberación de recursos no administrados.
        /// </summary> 
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Libera recursos administrados (objetos managed)
                    this.sb = null;
                    // The fields are cleared before CerrarCn, but CerrarCn only uses cn, which is
                    // still set here.
                    this.da = null;
                    this.cmd = null;
                    try
                    {
                        this.CerrarCn();
                    }
                    catch
                    {
                        // Ignorar errores al cerrar, continuar con Dispose
                    }
                    // With disposing false, the finalizer path, nothing is released. Other managed
                    // objects may already be finalized.
                    this.cn.Dispose();
                }
            }
            // The flag is set on every path, so a Dispose(true) after the finalizer has run does
            // nothing.
            this.disposedValue = true;
        }

        // Este código se agregó para implementar correctamente el patrón descartable.
        ~SQL() {
          // No cambie este código. Coloque el código de limpieza en Dispose(bool disposing) antes.
          Dispose(false);
        }

        // Este código se agregó para implementar correctamente el modelo descartable.
        public void Dispose()
        {
          // No cambie este código. Coloque el código de limpieza en Dispose(bool disposing) antes.
          Dispose(true);
          GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Obtiene un IDataReader de la consulta (posible uso en listados masivos)
        /// </summary>
        /// <param name="sQuery">Query a ejecutar</param>
        /// <returns>IDataReader de la base, o null si hubo error</returns>
        public IDataReader GetReader(string sQuery)
        {
            try
            {
                this.AsegurarConexionAbierta();
                this.cmd.CommandType = CommandType.Text;
                this.cmd.CommandText = sQuery;
                // Vigilante del ExecuteReader.
                using (Vigilar(sQuery))
                {
                    // The returned reader keeps the connection open. LiberarCnSiEfimera is not
                    // called here, so the caller must dispose the reader. Any error returns null
                    // instead of throwing.
                    return this.cmd.ExecuteReader();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
