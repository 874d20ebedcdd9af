using System;
using System.Data;
using System.Threading.Tasks;
using Comunes;
using FirebirdSql.Data.FirebirdClient;

namespace UtilData.SQL
{
    public partial class SQL
    {
        /// <summary>
        /// Da comienzo a la transacción actual
        /// </summary>
        public void InicioTransaccion()
        {
            // Contrato del lock de transaccion: si habia una transaccion colgada y
            // ya no queda transaccion viva (se clasifico como perdida), se levanta la excepcion
            // en lugar de abrir una transaccion nueva sobre la conexion recuperada.
            bool habiaTx = HayTransaccionActiva();
            // habiaTx is read before recovery because DescartarConexionRota clears
            // cmd.Transaction. A change from true to false means the open transaction was lost.
            RecuperarSiPerdida();
            if (habiaTx && !HayTransaccionActiva())
            {
                throw ErrorTransaccionPerdida();
            }
            // Reintento permitido: limpiar el estado de la transaccion perdida anterior.
            transaccionPerdidaEn = null;
            AbrirCn();
            // Calling this while a transaction is already open keeps the existing transaction and
            // does not nest a new one.
            if (!HayTransaccionActiva())
            {
                // Vigilante tambien en el BeginTransaction.
                using (Vigilar("Begin transaccion"))
                {
                    cmd.Transaction = cn.BeginTransaction();
                }
            }
            FuncionesComunes.LastErrors.Clear();
        }
        /// <summary>
        /// Hace efectiva la transacción a la base
        /// </summary>
        public void FinTransaccion()
        {
            // GENTE PRIMERO (BDA-TX-PERDIDA): si la transaccion se clasifico como perdida y ya no
            // hay transaccion viva, no hay nada que confirmar: se levanta el error.
            if (transaccionPerdidaEn.HasValue && !HayTransaccionActiva())
            {
                // The lock-out is cleared before throwing, so only the first FinTransaccion after
                // a loss reports it and the next cycle starts clean.
                transaccionPerdidaEn = null;
                throw ErrorTransaccionPerdida();
            }
            if (HayTransaccionActiva())
            {
                try
                {
                    using (Vigilar("Commit transaccion"))
                    {
                        cmd.Transaction.Commit();
                    }
                }
                catch (Exception ex) when (EsErrorDeConexion(ex))
                {
                    // El Commit fallo por conexión rota. La transaccion murio con la
                    // conexion en el server: se descarta la conexion rota y se levanta el error.
                    FuncionesComunes.WriteLog(ex, "Commit fallo por conexion rota (transaccion quedo activa)");
                    DescartarConexionRota();
                    transaccionPerdidaEn = null;
                    throw ErrorTransaccionPerdida();
                }
            }
            // This runs even when no transaction was active, so FinTransaccion without
            // InicioTransaccion is a no-op.
            cmd.Transaction = null;
            transaccionPerdidaEn = null;
            // Modo efimera (agente): al terminar la transaccion se cierra la conexion (abre/cierra
            // por operacion). Sin efecto en modo normal o si aun hay una transaccion activa.
            LiberarCnSiEfimera();
        }

        /// <summary>
        /// Hace el fallback de la transacción actual en la base
        /// </summary>
        public void RollbackTransaccion()
        {
            // A rollback is the caller acknowledging the loss, so the lock-out is cleared first
            // and later operations run without waiting 60 seconds.
            transaccionPerdidaEn = null;
            if (HayTransaccionActiva())
            {
                try
                {
                    using (Vigilar("Rollback transaccion"))
                    {
                        cmd.Transaction.Rollback();
                    }
                }
                catch (Exception ex) when (EsErrorDeConexion(ex))
                {
                    // Rollback con conexión rota; la transacción murió con la conexión en
                    // el server, por lo que se descarta la conexión rota.
                    FuncionesComunes.WriteLog(ex, "Rollback fallo por conexion rota (transaccion anulada)");
                    DescartarConexionRota();
                    transaccionPerdidaEn = null;
                }
            }
            cmd.Transaction = null;
            // Modo efimera (agente): al terminar la transaccion se cierra la conexion (abre/cierra
            // por operacion). Sin efecto en modo normal o si aun hay una transaccion activa.
            LiberarCnSiEfimera();
        }

        /// <summary>
        /// Informa si hay una transacción activa
        /// </summary>
        /// <returns></returns>
        public bool HayTransaccionActiva()
        {
            return cmd.Transaction != null;
        }
        /// <summary>
        /// Ejecuta un query que no devuelve nada vacía y no mapea nada de C# a la base
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="NoParar">Indica si en caso de error se sigue ejecutando(CONEXION TIRA EXCEPTION PASE LO QUE PASE)</param>
        /// <returns>True se ejecutó Ok False dio error</returns>
        /// <exception cref="Exception">Sin Conexión,Source=CONEXION</exception>
        public bool Execute(string str, bool NoParar)
        {
            string strErr = "";
            return Execute(str, NoParar, ref strErr);
        }

        public bool Execute(string str)
        {
            string strErr = "";
            return Execute(str, false, ref strErr);
        }

        /// <summary>
        /// Ejecuta un query que no devuelve nada vacía y no mapea nada de C# a la base
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="NoParar">Indica si en caso de error se sigue ejecutando(CONEXION TIRA EXCEPTION PASE LO QUE PASE)</param>
        /// <param name="strErr">Obtiene el error que se produjo pero error en mapeo tira EXCEPTION</param>
        /// <returns>True se ejecutó Ok False dio error(solo llega aca con NoParar en TRUE)</returns>
        /// <exception cref="Exception">Sin Conexión,Source=CONEXION o Source=CONEXIONpor falla en mapeo o sin conexion</exception>
        public bool Execute(string str, bool NoParar, ref string strErr)
        {
            try
            {
                RecuperarSiPerdida();
                // The lock-out check runs after recovery, so DML is refused during the window even
                // though the connection is usable again.
                VerificarTransaccionPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                using (Vigilar(str))
                {
                    cmd.ExecuteNonQuery();
                }
                // Success clears the lost flag, which an observer notification may have set
                // meanwhile.
                CnPerdida = false;
                return true;
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                strErr = ex.Message;
                if (EsErrorDeConexion(ex))
                {
                    // La transaccion colgada murio con la conexion (FB dio por
                    // abortado el trabajo): se descarta la conexion y se avisa.
                    DescartarConexionRota();
                    // A connection error throws even when NoParar is true. A logical Firebird
                    // error throws only without NoParar; with it, false comes back and strErr
                    // holds the message.
                    RaiseConexionException(ref strErr);
                }
                else
                {
                    ProcesarExcepcionesFirebird(ex, ref strErr, NoParar);
                }
                return false;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                if (EsErrorDeConexion(ex))
                {
                    // Solo se descarta la conexion compartida cuando se rompio.
                    DescartarConexionRota();
                    RaiseConexionException();
                }
                return false;
            }
            finally
            {
                // Modo efimera (agente): al terminar la operacion se cierra la conexion (abre/cierra
                // por operacion), salvo que haya una transaccion activa. Sin efecto en modo normal.
                LiberarCnSiEfimera();
            }
        }

        /// <summary>
        /// Tipo: DML
        /// Ejecuta el comando INSERT, UPDATE o DELETE y DEVUELVE la cantidad de filas afectadas.
        /// No usa transaccion propia: ejecuta dentro de la transaccion activa o en autocommit, igual que Execute.
        /// Devuelve 0 si el comando no afecto filas o si hubo un problema; en ese caso strErr trae el
        /// mensaje del error (este metodo no relanza excepciones).
        /// </summary>
        public int ExecuteWithRowsAffected(string str, ref string strErr)
        {
            try
            {
                RecuperarSiPerdida();
                VerificarTransaccionPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                int filas;
                using (Vigilar(str))
                {
                    filas = cmd.ExecuteNonQuery();
                }
                CnPerdida = false;
                return filas;
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                // Unlike Execute, this does not throw or notify observers. The caller only sees 0
                // and strErr, which is the same as "no rows matched" unless strErr is checked.
                if (EsErrorDeConexion(ex))
                    DescartarConexionRota();
                return 0;
            }
            finally { LiberarCnSiEfimera(); }
        }

        /// <summary>
        /// Ejecución asíncrona del comando SQL usando ExecuteNonQueryAsync de ADO.NET
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <returns>Mensaje de error o string vacío si se ejecutó correctamente</returns>
        public async Task<string> ExecuteAsync(string str)
        {
            try
            {
                RecuperarSiPerdida();
                VerificarTransaccionPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                using (Vigilar(str))
                {
                    // ExecuteNonQueryAsync hace await del I/O real sin mantener el thread ocupado.
                    await cmd.ExecuteNonQueryAsync();
                }
                return Sql.StrVacio;
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                if (EsErrorDeConexion(ex))
                {
                    DescartarConexionRota();
                }
                // An empty Sql.StrVacio means success, and any other text is the error. Callers
                // compare the result instead of catching.
                return ex.Message;
            }
            finally
            {
                LiberarCnSiEfimera();
            }
        }

        /// <summary>
        /// Traduce la excepción de Firebird a un mensaje para el usuario y la relanza (salvo con NoParar)
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="strErr"></param>
        private void ProcesarExcepcionesFirebird(FbException ex, ref string strErr, bool NoParar)
        {
            strErr = "Ingreso de datos incompletos o incorrectos. " + ex.Message;
            if (ex.Message.Contains("NOT NULL constraint"))
            {
                strErr = Sql.ErrNull;
            }
            if (ex.Message.Contains("unsuccessful metadata update"))
            {
                strErr = "Falla en la conexión con la base:  " + ex.Message + Sql.VerifConexion;
            }
            if (ex.Message.Contains("PRIMARY") && ex.Message.Contains("duplicate"))
            {
                // The key name is taken from the text between the first '.' and the following ','.
                // A message shaped differently can throw IndexOutOfRange instead of giving this
                // text.
                strErr = "La clave " + ex.Message.Split('.')[1].Split(',')[0] + " ya se encuentra en la base, por favor ingrese otra";
            }
            if (!NoParar) throw new Exception(strErr, ex);
        }

        #region Queries que devuelven objecto

        //Este query devuelve un objeto.
        public object ExecuteScalar(string str, bool NoParar)
        {
            string strErr = "";
            return ExecuteScalar(str, NoParar, ref strErr);
        }

        public object ExecuteScalar(string str)
        {
            string strErr = "";
            return ExecuteScalar(str, false, ref strErr);
        }

        //Este query devuelve un objeto y ademas el cartel del error que se produjo
        public object ExecuteScalar(string str, bool NoParar, ref string strErr)
        {
            try
            {
                // Scalar reads skip VerificarTransaccionPerdida, so they still run during the
                // lost-transaction window.
                RecuperarSiPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                object objRet;
                using (Vigilar(str))
                {
                    objRet = cmd.ExecuteScalar();
                }
                CnPerdida = false;
                return objRet;
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                strErr = ex.Message;
                // La conexion rota se descarta aunque NoParar sea true.
                bool destruida = EsErrorDeConexion(ex) && DescartarConexionRota();
                // With NoParar, logical errors and connection losses without a transaction return
                // null. Losing an open transaction always throws.
                if (!NoParar || destruida)
                {
                    if (EsErrorDeConexion(ex))
                    {
                        RaiseConexionException(ref strErr);
                    }
                    else
                    {
                        // `throw ex` resets the stack trace to this point.
                        throw ex;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                strErr = ex.Message;
                // Descartar la conexion COMPARTIDA solo cuando se rompio.
                if (EsErrorDeConexion(ex))
                {
                    DescartarConexionRota();
                    RaiseConexionException();
                }
                if (!NoParar) throw;
                return null;
            }
            finally { LiberarCnSiEfimera(); }
        }

        /// <summary>
        /// Ejecución asíncrona del comando SELECT con retorno de valor escalar usando ExecuteScalarAsync de ADO.NET
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <returns>Resultado o null si hubo error</returns>
        public async Task<object> ExecuteScalarAsync(string str)
        {
            try
            {
                RecuperarSiPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                object objRet;
                using (Vigilar(str))
                {
                    objRet = await cmd.ExecuteScalarAsync();
                }
                CnPerdida = false;
                return objRet;
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                // A broken connection without a transaction is discarded silently and returns
                // null, the same result as an empty scalar.
                if (EsErrorDeConexion(ex) && DescartarConexionRota())
                {
                    RaiseConexionException();
                }
                return null;
            }
            catch (Exception ex)
            {
                if (EsErrorDeConexion(ex))
                {
                    DescartarConexionRota();
                    RaiseConexionException();
                }
                return null;
            }
            finally { LiberarCnSiEfimera(); }
        }
        #endregion

        #region Queries con resuldatset

        /// <summary>
        /// Ejecuta el select que se le pasa por parámetro (llena el datatable pasado por parámetro)
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="dt">Datatable que queda lleno con el resultado del select en caso de error lo deja vacío</param>
        /// <param name="NoParar">Indica si en caso de error se sigue ejecutando(CONEXION TIRA EXCEPTION PASE LO QUE PASE)</param>
        /// <exception cref="Exception">Sin Conexión,Source=CONEXION o Source=CONEXIONpor falla en mapeo o sin conexion</exception>
        public void Query(string str, DataTable dt, bool NoParar)
        {
            string strErr = "";
            Query(str, dt, NoParar, ref strErr);
        }

        /// <summary>
        /// Ejecuta el select que se le pasa por parámetro (llena el datatable pasado por parámetro)
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="dt">Datatable que queda lleno con el resultado del select en caso de error lo deja vacío</param>
        /// <exception cref="Exception">Sin Conexión,Source=CONEXION=CONEXION</exception>
        public void Query(string str, DataTable dt)
        {
            string strErr = "";
            Query(str, dt, false, ref strErr);
        }

        /// <summary>
        /// Ejecuta el select que se le pasa por parámetro (llena el datatable pasado por parámetro)
        /// </summary>
        /// <param name="str">Query que se ejecuta</param>
        /// <param name="dt">Datatable que queda lleno con el resultado del select en caso de error lo deja vacío</param>
        /// <param name="NoParar">Indica si en caso de error se sigue ejecutando(CONEXION TIRA EXCEPTION PASE LO QUE PASE)</param>
        /// <param name="strErr">Lee el mensaje de error que se produjo</param>
        /// <exception cref="Exception">Sin Conexión,Source=MAPEO o Source=CONEXION por falla en mapeo</exception>
        public void Query(string str, DataTable dt, bool NoParar, ref string strErr)
        {
            try
            {
                // Replacing dt here only changes the local copy. A null passed by the caller stays
                // null for the caller and receives no rows.
                if (dt == null) { dt = new DataTable(); }
                else { dt.Clear(); }
                RecuperarSiPerdida();
                AsegurarConexionAbierta();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                da.SelectCommand = cmd;
                // Vigilante con conteo de filas en vivo: una lectura que avanza cuenta como actividad.
                DataTable dtVivo = dt;
                // dtVivo is captured so the watcher reads the row count live while Fill is
                // running.
                using (Vigilar(str, () => dtVivo.Rows.Count))
                {
                    da.Fill(dt);
                }
                CnPerdida = false;
                return;
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                // Only the local reference is cleared. The caller's table keeps whatever rows Fill
                // added before the error.
                dt = null;
                strErr = ex.Message;
                // Idem ExecuteScalar bajo NoParar.
                bool destruida = EsErrorDeConexion(ex) && DescartarConexionRota();
                if (!NoParar || destruida)
                {
                    if (EsErrorDeConexion(ex))
                    {
                        RaiseConexionException(ref strErr);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteLog(ex, "Error al ejecutar el siguiente SQL: " + str);
                strErr = ex.Message;
                // Descartar la conexion COMPARTIDA solo cuando se rompio.
                if (EsErrorDeConexion(ex))
                {
                    DescartarConexionRota();
                    RaiseConexionException();
                }
                if (!NoParar) throw;
                return;
            }
            finally { LiberarCnSiEfimera(); }
        }
        #endregion

        public void QueryFillSchema(string str, DataTable dt)
        {
            try
            {
                AsegurarConexionAbierta();
                // The command is rebound here because, unlike the other operations, this method
                // can run on a command whose connection was replaced elsewhere.
                cmd.Connection = cn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = str;
                da.SelectCommand = cmd;
                if (dt == null)
                { dt = new DataTable(); }
                else
                { dt.Clear(); }
                using (Vigilar(str))
                {
                    da.FillSchema(dt, SchemaType.Source);
                }
            }
            finally { LiberarCnSiEfimera(); }
        }

        public int Gen_ID(string Gen, int i = 1)
        {
            // Gen is concatenated into the SQL text, so it must be a valid generator identifier.
            return GetNumber(Sql.QryGenId + Gen + "," + i.ToString() + ") FROM RDB$DATABASE");
        }

        /// <summary>
        /// Obtiene un CÓDIGO PROPUESTO para poner como default de nuevos registros. ADVERTENCIA: es SOLO una propuesta y no multiusuario (se pisa si dos PCs tienen la misma referencia abierta).
        /// </summary>
        /// <param name="sTabla">Tabla de la que se quiere obtener el código PROPUESTO</param>
        /// <param name="sCampo">Campo de la que se quiere obtener el código PROPUESTO</param>
        /// <returns>Entero con el máximo de la propuesta+1</returns>
        public int Proximo(string sTabla, string sCampo)
        {
            string strSQL = Sql.QrySelectCampoDeTabla + sCampo + "), 0)" + Sql.QryFromTableWhere + sTabla;
            // checked makes a maximum of int.MaxValue throw OverflowException instead of wrapping
            // to a negative number.
            return checked(GetNumber(strSQL) + 1);
        }

        public bool SetGenerator(string gen, int i)
        {
            string strSQL = Sql.QryGenSet + gen + " TO " + i.ToString();
            return Execute(strSQL);
        }

        public bool CrearGenerador(string Gen)
        {
            return Execute(Sql.QryGenCreate + Gen);
        }

        public bool ExisteGenerador(string g)
        {
            string strSQL = Sql.QryGenExist;
            // This leaves the generator-name parameter set on the shared command for later
            // statements.
            AddParameter(Sql.ParamGenName, g);
            return GetNumber(strSQL) > 0 ? true : false;
        }

        public bool ProbarConexion(string strConn = "")
        {
            if (string.IsNullOrEmpty(strConn))
            {
                strConn = DefaultConnectionString;
            }
            FbConnection c = new FbConnection(strConn);
            bool retorno;
            try
            {
                using (VigilanteConexion.Inicio("Open conexion de prueba", strConn, null))
                {
                    c.Open();
                }
                // A test connection that is opened and then fails to close still counts as
                // success, because only FbException and Exception from the whole block are caught.
                retorno = c.State == ConnectionState.Open;
                c.Close();
            }
            catch (FbException)
            {
                retorno = false;
            }
            catch (Exception)
            {
                retorno = false;
            }
            return retorno;
        }
    }
}
