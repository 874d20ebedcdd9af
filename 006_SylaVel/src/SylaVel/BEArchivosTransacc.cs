/*
 * Reads and maintains transaction-file records through the shared Entorno. It fetches a file's
 * stored content, resolves its FTP settings from its JSON config according to the file's type,
 * lists the files of one type and deletes expired ones. Overloads fill in a discarded error string
 * and default arguments, then delegate to the fullest version. Methods with a ref errores report
 * failures as text there, while ObtenerDatosFtp and ObtenerArchivosTransac log through MyLogger
 * and throw.
 */
using System;

namespace SylaVel
{
    public class BEArchivosTransacc
    {
        /// <summary>
        /// Every database call in the class goes through this environment, either its DB object or
        /// its EjecutarQuery and Query helpers.
        /// </summary>
        private readonly Entorno ent;
        public BEArchivosTransacc(Entorno ent)
        {
            this.ent = ent;
        }

        private int CanRegTipos(int tipo)
        {
            string sql = RR.QCanRegTiposArch;
            this.ent.DB.AddParameter(RR.TIPO_, tipo);
            return this.ent.DB.GetNumber(sql);
        }

        private int ObtenerArchViejo(int tipo)
        {
            string sql = RR.QArchViejo;
            this.ent.DB.AddParameter(RR.TIPO_, tipo);
            return this.ent.DB.GetNumber(sql);
        }

        /// <summary>
        /// These overloads forward to the seven-argument version; an omitted config or key becomes
        /// null, errores becomes a local string the caller never sees, and CanReg becomes 50.
        /// </summary>
        public int CrearArchivo(string nombre, Comunes.FuncionesComunes.ETiposArchivoTransac tipo, string tarea, object config, object valorPk, ref string errores)
        {
            return CrearArchivo(nombre, tipo, tarea, config, valorPk, ref errores, 50);
        }

        public int CrearArchivo(string nombre, Comunes.FuncionesComunes.ETiposArchivoTransac tipo, string tarea, object config, object valorPk)
        {
            string errores = RR.nada;
            return CrearArchivo(nombre, tipo, tarea, config, valorPk, ref errores, 50);
        }

        public int CrearArchivo(string nombre, Comunes.FuncionesComunes.ETiposArchivoTransac tipo, string tarea, object config)
        {
            string errores = RR.nada;
            return CrearArchivo(nombre, tipo, tarea, config, null, ref errores, 50);
        }

        public int CrearArchivo(string nombre, Comunes.FuncionesComunes.ETiposArchivoTransac tipo, string tarea)
        {
            string errores = RR.nada;
            return CrearArchivo(nombre, tipo, tarea, null, null, ref errores, 50);
        }

        public int CrearArchivo(string nombre, Comunes.FuncionesComunes.ETiposArchivoTransac tipo, string tarea, object config, object valorPk, ref string errores, short CanReg)
        {
            errores = RR.nada;
            return -1;
        }

        public bool CrearLogArchivo(int numArchTransac, Comunes.FuncionesComunes.EEstadosArchivoTransac estado, string observ)
        {
            string errores = RR.nada;
            return CrearLogArchivo(numArchTransac, estado, observ, ref errores);
        }

        public bool CrearLogArchivo(int numArchTransac, Comunes.FuncionesComunes.EEstadosArchivoTransac estado, string observ, ref string errores)
        {
            errores = RR.nada;
            return true;
        }

        public bool ModificarContenidoArchivo(int numArchTransac, string contenido)
        {
            string errores = RR.nada;
            return ModificarContenidoArchivo(numArchTransac, contenido, ref errores);
        }

        public bool ModificarContenidoArchivo(int numArchTransac, string contenido, ref string errores)
        {
            errores = RR.nada;
            return true;
        }

        public void EliminarArchivosCaducados()
        {
            string errores = RR.nada;
            EliminarArchivosCaducados(ref errores);
        }

        /// <summary>
        /// Old files are deleted first and empty transaction files second; if the first query
        /// throws, the second is skipped.
        /// </summary>
        public void EliminarArchivosCaducados(ref string errores)
        {
            try
            {
                string sql = RR.QEliminaArchivosAntiguos;
                ent.EjecutarQuery(sql);
                sql = RR.QEliminaArchivosTransacVacios;
                ent.EjecutarQuery(sql);
            }
            catch (Exception ex)
            {
                // errores is only written here, so on success it keeps whatever the caller passed
                // in.
                errores = RR.Error_eliminando_archivos_conta + Comunes.FuncionesComunes.ObtenerStackExcepcion(ex);
            }
        }

        public string ObtenerContenidoArchivo(int numArchTransac)
        {
            string errores = RR.nada;
            return ObtenerContenidoArchivo(numArchTransac, ref errores);
        }

        /// <summary>
        /// Loads the record whose NUMINT_ is numArchTransac and returns its ARCHIV_ field; errores
        /// is reset first, so it only holds text when loading throws.
        /// </summary>
        public string ObtenerContenidoArchivo(int numArchTransac, ref string errores)
        {
            string resp = RR.nada;
            errores = RR.nada;
            try
            {
                ARCHIVOS_TRANSAC AT = new ARCHIVOS_TRANSAC(ent) { NUMINT_ = numArchTransac };
                // A record that fails Validar yields an empty string and leaves errores reset
                // rather than filled with a message.
                if (!AT.Validar())
                {
                    return "";
                }
                resp = AT.ARCHIV_;
            }
            catch (Exception ex)
            {
                // After an exception resp keeps its initial RR.nada value, and the stack text
                // reaches the caller through errores instead of a throw.
                errores = RR.Error_Obteniendo_contenido_archivo + Comunes.FuncionesComunes.ObtenerStackExcepcion(ex);
            }
            return resp;
        }

        /// <summary>
        /// Two lookups are needed: the file record gives its type number, and that type's EXPORT_
        /// flag decides whether CONFIG_ is read as a ConfigExport or a ConfigImport.
        /// </summary>
        public ModelObjects.DatosFTP ObtenerDatosFtp(int numArchTransac)
        {
            // If CONFIG_ deserializes to null, this new DatosFTP is what the caller gets.
            ModelObjects.DatosFTP resp = new ModelObjects.DatosFTP();
            try
            {
                ARCHIVOS_TRANSAC AT = new ARCHIVOS_TRANSAC(ent) { NUMINT_ = numArchTransac };
                if (!AT.Validar())
                {
                    Comunes.MyLogger.logger.Error("No se pudo cargar el archivo " + numArchTransac.ToString());
                    throw new Exception("No se pudo cargar el archivo " + numArchTransac.ToString());
                }
                // The type record is keyed by the file's TIPO_, so it can only be loaded after the
                // file itself validates.
                ARCHIVOS_TRANSAC_TIPOS ATT = new ARCHIVOS_TRANSAC_TIPOS(ent) { NUMINT_ = AT.TIPO_ };
                if (!ATT.Validar())
                {
                    Comunes.MyLogger.logger.Error("No se pudo cargar el tipo de archivo " + AT.TIPO_.ToString());
                    throw new Exception("No se pudo cargar el tipo de archivo " + AT.TIPO_.ToString());
                }
                if (ATT.EXPORT_)
                {
                    ModelObjects.ConfigExport jConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<ModelObjects.ConfigExport>(AT.CONFIG_);
                    if (jConfig != null)
                    {
                        resp = jConfig.DatosFtp;
                    }
                }
                else
                {
                    ModelObjects.ConfigImport jConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<ModelObjects.ConfigImport>(AT.CONFIG_);
                    if (jConfig != null)
                    {
                        resp = jConfig.DatosFtp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, including the two validation exceptions above, are logged again here
                // with the exception attached and then rethrown.
                Comunes.MyLogger.logger.Error("No se pudo cargar el archivo " + numArchTransac.ToString(), ex);
                throw ex;
            }
            return resp;
        }

        public System.Data.DataTable ObtenerArchivosTransac(Comunes.FuncionesComunes.ETiposArchivoTransac tipo)
        {
            System.Data.DataTable data;
            string E_Sql = null;
            E_Sql = RR.QObtenerArchTr;
            try
            {
                // The parameter is added to the shared DB just before the query that uses it; the
                // enum goes in as its hash code passed through NNInt32.
                ent.DB.AddParameter(RR.pTipo_, Comunes.FuncionesComunes.NNInt32(tipo.GetHashCode()));
                data = ent.Query(E_Sql);
                // An extra empty string column is appended after the query. Its name is the eight
                // Inicio_P parts joined with SEP.
                var DC = new System.Data.DataColumn(RR.Inicio_P1_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P2_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P3_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P4_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P5_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P6_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P7_ + Comunes.FuncionesComunes.SEP + RR.Inicio_P8_, System.Type.GetType(RR.System_String));
                DC.DataType = System.Type.GetType(RR.System_String);
                data.Columns.Add(DC);
            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown wrapped, so no partially built table is
                // returned.
                Comunes.MyLogger.logger.Error("Error obteniendo ObtenerArchivosTransac " + ex?.ToString());
                throw new Exception("Error obteniendo ObtenerArchivosTransac", ex);
            }
            return data;
        }
    }
}
