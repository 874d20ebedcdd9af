/*
 * Treasury operations on own cheques and bank movements. They remove a posted movement; read,
 * change, cancel and restore own cheques; build report data; record bank reconciliation; and post
 * a bank movement together with its accounting entry. Each writing method opens a transaction on
 * Environment.DB and drives entity objects built with the same Environment through Validar,
 * Agregar, Modificar or Eliminar, each of which returns false and fills an error text on failure.
 * The method then commits with FinTransaccion or rolls back. SQL is built by joining values into
 * text, except where CUSTOMSQL texts run with parameters loaded onto Environment.DB just before;
 * failures come back as false, null or a thrown exception, depending on the method.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using SylaVel;
using BE_Contabilidad;
using Comunes;
using static Comunes.FuncionesComunes;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        //ELIMINA UN MOVIMEINTO BAJO TRANSACCION
        public bool EliminarMovimiento(System.Data.DataRow drMovSel, ref string strErr)
        {

            // Every step either succeeds or throws. The catch below turns any throw into a
            // rollback and a false result, so true means the whole removal was committed.
            try
            {
                MOVBANCOS movb = new MOVBANCOS(Environment);
                CHEQUES3 ch = new CHEQUES3(Environment);
                DETASIENTOS det = new DETASIENTOS(Environment);
                ASIENTOS mov = new ASIENTOS(Environment);
                MOVCHEQUES3 movch = new MOVCHEQUES3(Environment);

                // All deletions share one transaction, so a failure partway through undoes the
                // records already removed.
                Environment.DB.InicioTransaccion();

                // These parameters are loaded once, before either branch, and nothing later in
                // this method clears or changes them. @NUMERO_N is the next entry number: an
                // ASIENT_ of 120 gives 121.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@NUMERO_", drMovSel["ASIENT_"]);
                Environment.DB.AddParameter("@TIPOMOV", drMovSel["MOVIMI_"]);
                Environment.DB.AddParameter("@REGLON_", drMovSel["REGLON_"]);
                Environment.DB.AddParameter("@NUMERO_N", NNInt32(drMovSel["ASIENT_"]) + 1);

                // Any distype other than 4 takes the short path, which runs two deletions by
                // CUSTOMSQL condition. Type 4 walks the extract rows first, then deletes cheque
                // movements, entry details and entries.
                if (NNInt32(drMovSel["distype"]) != 4)
                {
                    if (!movch.Eliminar(CUSTOMSQL.class_eliminar_motivos(), false, ref strErr))
                    {
                        throw new Exception("BETesoreria Eliminar Motivos: " + strErr);
                    }

                    if (!det.Eliminar(CUSTOMSQL.class_eliminar_motivos1(), false, ref strErr))
                    {
                        throw new Exception("BETesoreria Eliminar Mov2: " + strErr);
                    }
                }
                else
                {
                    //INFO EXTRACTO PARA ELIMINAR                    
                    string DSql = CUSTOMSQL.eliminarMov();
                    // Each returned row drives its own deletions. An empty result skips straight
                    // to the three final deletions.
                    DataTable dt = Environment.Query(DSql);
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (NNInt32(dr["NROASN"]) != 0)
                            {
                                // The bank movement is matched on three row values: REFEREN equal
                                // to BANCTA, its ASIENT_ equal to the row's REGLON_, and its
                                // REGLON_ equal to NROASN. The cheque record keyed by NROMOVDP is
                                // removed with it, and only when NROASN is non-zero.
                                if (!movb.Eliminar("REFEREN='" + NNString(dr["BANCTA"]) + "' AND ASIENT_=" +
                                                   NNString(dr["REGLON_"]) + " AND REGLON_=" + NNString(dr["NROASN"]), false,
                                                   ref strErr))
                                {
                                    throw new Exception("BETesoreria Eliminar Movimiento/Banco: " + strErr);
                                }

                                if (!ch.Eliminar("ASIENT_=" + NNString(dr["NROMOVDP"]), false, ref strErr))
                                {
                                    throw new Exception("BETesoreria Eliminar Cheque/Emisión: " + strErr);
                                }
                            }

                            // This check is independent of the NROASN one. A row with NROMOVDP set
                            // always removes the cheque movement matched on CTASMV = NROCHQ and
                            // MOVCHQ = NROMOVDP.
                            if (NNInt32(dr["NROMOVDP"]) != 0)
                            {
                                if (
                                    !movch.Eliminar(
                                        "CTASMV=" + NNString(dr["NROCHQ"]) + " AND MOVCHQ=" + NNString(dr["NROMOVDP"]),
                                        false, ref strErr))
                                {
                                    throw new Exception("BETesoreria Eliminar Cheque/Emisión: " + strErr);
                                }
                            }
                        }
                    }

                    if (!movch.Eliminar(CUSTOMSQL.class_eliminar_movcho(), false, ref strErr))
                    {
                        throw new Exception("BETesoreria Eliminar tecos/Chquera: " + strErr);
                    }

                    // The same condition text is used first for the detail lines and then for the
                    // entries, so details are removed before their entries.
                    if (!det.Eliminar(CUSTOMSQL.class_eliminar_movcho_detasientos(), false, ref strErr))
                    {
                        throw new Exception("BETesoreria Eliminar Mov.: " + strErr);
                    }

                    if (!mov.Eliminar(CUSTOMSQL.class_eliminar_movcho_detasientos(), false, ref strErr))
                    {
                        throw new Exception("BETesoreria Eliminar Mov. Det.: " + strErr);
                    }
                }

                // The log is written inside the try and before the commit, so a failure while
                // logging also rolls back the deletion.
                Environment.GrabarLog("ELIM", "Eliminación de " + Comunes.FuncionesComunes.NNString(drMovSel["MOVIMI_"]) + " Nº:" + Comunes.FuncionesComunes.NNString(drMovSel["REGLON_"]), 0, "");

                Environment.DB.FinTransaccion();

                return true;
            }
            catch (Exception eX)
            {
                // All failures end here: changes are undone and false is returned. The exception
                // text is dropped; strErr holds a reason only when an entity call failed.
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }

        //DEVUELVE EL CODIGO CONTABLE DE UN CHEQUE PROPIO .
        public int ConsultarCtaCteChequesPropios(int nroChequera, int nroCheque)
        {
            try
            {
                string strSql = "";

                // Reads NROBANCO from the CHEQUES1 row with NUMERO_ equal to the cheque and
                // CHEQUE_ equal to the chequera. Any error is rethrown with a prefix added to its
                // message.
                strSql = "SELECT [NROBANCO] FROM CHEQUES1 WHERE NUMERO_=" + nroCheque + " and CHEQUE_=" + nroChequera + "";
                return Environment.DB.GetNumber(strSql);
            }
            catch (Exception eX)
            {
                throw new Exception("TransAsiento-ConsultarCtaCteChequesPropios: " + eX.Message);
            }
        }

        //DEVUELVE LA CUENTA DE BANCO QUE FIGURA EN EL MOVIAS
        public string ConsultarCtaBancoChequesPropios(int nroAsiento, Int16 nroReglon)
        {
            try
            {
                string strSql = "";
                // Returns the CUENTA_ text of the MOVIAS line given by entry and line number.
                strSql = "SELECT CUENTA_ FROM MOVIAS WHERE ASIENT_=" + nroAsiento + " and [REGLON_]=" + nroReglon + "";
                return Environment.DB.GetString(strSql);
            }
            catch (Exception eX)
            {
                throw new Exception("TransAsiento-ConsultarCtaCteChequesPropios: " + eX.Message);
            }
        }

        public bool ValidarUltimoEstadoChequePropio(ref MOVCHEQUESPRO movCheqP)
        {
            try
            {
                // A null argument or a cheque number of 0 returns false without querying.
                if (movCheqP == null) return false;
                if (movCheqP.NUMERO_ == 0) return false;
                // ASIENT_ is set to the entry of the movement with the latest FECHA_ for this
                // chequera and cheque, so the following Validar checks the newest state rather
                // than the one the caller passed in. The caller's object keeps this ASIENT_.
                movCheqP.ASIENT_ = Environment.DB.GetNumber("SELECT ASIENT_ FROM MOVCHEQUESPRO WHERE CHEQUE_=" + movCheqP.CHEQUE_.ToString() + " AND NUMERO_=" + movCheqP.NUMERO_.ToString() + " AND FECHA_ = (SELECT MAX(M2.FECHA_) FROM MOVCHEQUESPRO M2 WHERE M2.CHEQUE_=MOVCHEQUESPRO.CHEQUE_ AND M2.NUMERO_=MOVCHEQUESPRO.NUMERO_)");
                return movCheqP.Validar();
            }
            catch (Exception eX)
            {
                throw new Exception("BETesoreria:VerificarEstadoConciliado " + eX.Message);
            }
        }

        public bool ModificarChequePropio(System.Data.DataRow dr)
        {
            // Convenience overload that drops the failure reason.
            string motivo = "";
            return ModificarChequePropio(dr, ref motivo);
        }

        //MODIFICA UN CHEQUE PROPIO
        public bool ModificarChequePropio(System.Data.DataRow dr, ref string motivo)
        {
            string strErr = "";
            CHEQUESPRO cheqP = new CHEQUESPRO(Environment);
            CHEQUERAS chequera = new CHEQUERAS(Environment);
            try
            {
                // The chequera number comes from the row's CHEQUESPRO column. It is checked before
                // any transaction opens, so a missing chequera returns false with no rollback
                // needed.
                chequera.NUMERO_ = NNInt16(dr["CHEQUESPRO"]);
                // The cheque's fields are loaded from the same row that Modificar then writes.
                cheqP.SetProperty(dr);

                if (!chequera.Validar())
                {
                    motivo = "BETesoreria.ModificarChequePropio: Chequera No Encontrada.";
                    return false;
                }

                Environment.DB.InicioTransaccion();

                if (!cheqP.Modificar("", ref strErr))
                {
                    motivo = strErr;
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception eX)
            {
                // The rollback runs only when a transaction is still open, because a failure may
                // come before InicioTransaccion.
                if (Environment.DB.HayTransaccionActiva())
                {
                    Environment.DB.RollbackTransaccion();
                }
                throw eX;
            }
        }

        //CONSULTAR CHEQUES PROPIOS //db2
        public DataTable ConsultarChequesPropios(Dictionary<string, object> Filtros, bool TConta = false, bool ContaPresu = false)
        {
            // Filter keys not in the switch are ignored. Cheque is the chequera number matched on
            // CHEQUE_, and it is 0 when not given. Text values have quotes doubled and dates are
            // written as 'yyyy-MM-dd'. Any error returns null.
            try
            {
                int Cheque = 0;
                string Beneficiario = "";
                string FechaDesde = "";
                string Estado = "";
                string Situacion = "";
                string FechaHasta = "";
                bool SinAsiento = false;
                bool SoloAnulados = false;
                bool PorVencimiento = false;
                bool PorLiberacion = false;
                string SqlFinal = "";

                foreach (string Key in Filtros.Keys)
                {
                    switch (Key)
                    {
                        case "Cheque":
                            Cheque = NNInt32(Filtros[Key]);
                            break;
                        case "Beneficiario":
                            // The value is upper-cased but not trimmed, while the column side is
                            // trimmed and upper-cased. So " ANA" never matches, but a stored " ana
                            // " does match "ana".
                            Beneficiario = "'" + NNString(Filtros[Key]).ToUpper().Replace("'", "''") + "'";
                            break;
                        case "FechaDesde":
                            FechaDesde = "'" + NNDateTime(Filtros[Key]).Date.ToString("yyyy-MM-dd") + "'";
                            break;
                        case "FiltroEstado":
                            // No quotes are added here; they are added where Estado is placed into
                            // the query below.
                            Estado = NNString(Filtros[Key]).Replace("'", "''");
                            break;
                        case "FiltroSituacion":
                            Situacion = "'" + NNString(Filtros[Key]).Replace("'", "''") + "'";
                            break;
                        case "FechaHasta":
                            FechaHasta = "'" + NNDateTime(Filtros[Key]).Date.ToString("yyyy-MM-dd") + "'";
                            break;
                        case "SinAsiento":
                            SinAsiento = NNBoolean(Filtros[Key]);
                            break;
                        case "SoloAnulados":
                            SoloAnulados = NNBoolean(Filtros[Key]);
                            break;
                        case "PorVencimiento":
                            PorVencimiento = NNBoolean(Filtros[Key]);
                            break;
                        case "PorLiberacion":
                            PorLiberacion = NNBoolean(Filtros[Key]);
                            break;
                    }
                }

                // PorVencimiento wins over PorLiberacion: both true filter on VENCIM, and neither
                // filters on EMISION.
                string ColumnaFecha = PorVencimiento ? "VENCIM" : (PorLiberacion ? "FECLIB" : "EMISION");
                // Condiciones always ends with ORDER BY, so it must stay the last piece appended
                // to either query.
                string Condiciones = (!string.IsNullOrEmpty(FechaDesde) ? " AND " + ColumnaFecha + " >= " + FechaDesde : "") +
                                     (!string.IsNullOrEmpty(FechaHasta) ? " AND " + ColumnaFecha + " <= " + FechaHasta : "") +
                                     (!string.IsNullOrEmpty(Situacion) ? " AND SituacionCheqP(Cheque_,Numero_) = " + Situacion : "") +
                                     (!string.IsNullOrEmpty(Beneficiario) ? " AND UPPER(LTRIM(RTRIM(TITULA_))) = " + Beneficiario : "") +
                                     (ContaPresu && TConta ? "" : " AND DETALLE <> 'COMPROBANTE CONTABLE PRESUPUESTARIO'") +
                                     " ORDER BY NUMERO_";

                // The two branches return different column sets. SinAsiento rows are those with
                // NUMERO_ = -1 and carry extra constant columns (empty FECLIB, USUARID and MOTIVO,
                // plus ASINUM '-1'), so callers must not assume one layout.
                if (SinAsiento)
                {
                    SqlFinal = "SELECT Cheque_,Numero_,cbn, EMISION, VENCIM, BENEFICIARIO,Estado, Situacion, Monto, Detalle, '' FECLIB, ''USUARID, '' MOTIVO, '-1' ASINUM FROM QL_CONSULTAR_CHEQUESPROPIOS WHERE CHEQUE_ = " + Cheque +
                               (!string.IsNullOrEmpty(Estado) ? " AND ESTADO_ = '" + Estado + "'" : "") + " AND NUMERO_=-1" +
                               (SoloAnulados ? " AND ESTADO_ = 7" : "") + Condiciones;
                }
                else
                {
                    SqlFinal = "SELECT Cheque_,Numero_,cbn, EMISION, VENCIM, BENEFICIARIO, Estado, SituacionCheqP(Cheque_,Numero_) Situacion, Monto, Detalle FROM QL_CONSULTAR_CHEQUESPROPIOS WHERE CHEQUE_ = " + Cheque +
                               " AND NUMERO_ <> -1" + (!string.IsNullOrEmpty(Estado) ? " AND ESTADO_ = '" + Estado + "'" : "") + Condiciones;
                }

                return Environment.Query(SqlFinal);
            }
            catch (Exception eX)
            {
                return null;

            }
        }

        //CONSULTAR MOVTIMIENTOS POR CHEQUE PROPIO
        public DataTable ConsultarMovChequesPropios(int nroChequera, long nroCheque)
        {
            // Lists the bank movements issued from the given chequera and cheque number, joined to
            // ESTADOS on NUMERO_. Any error returns null instead of throwing.
            try
            {
                string SqlMov = "";
                SqlMov = "SELECT B.NUMERO_,B.FECHABS,B.ASIENT_,CASE WHE0 ,B.FECHA_ FROM MOVBANCOS B INNER JOIN ESTADOS E ON B.NUMERO_ = E.NUMERO_ WHERE B.CHEQUE_ = "+nroChequera+" AND B.NUMCHEQ = "+nroCheque+"";
                return Environment.Query(SqlMov);
            }
            catch (System.Exception Ex)
            {
                return null;
            }
        }

        public bool AnularChequePropio(int nroChequera, long nroCheque)
        {
            // Convenience overload that drops the failure reason.
            string Motivo = "";
            return AnularChequePropio(nroChequera, nroCheque, ref Motivo);
        }

        //ANULA UN CHEQUE PROPIO
        public bool AnularChequePropio(int nroChequera, long nroCheque, ref string motivo)
        {
            string strErr = "";
            CHEQUESPRO cheqP = new CHEQUESPRO(Environment);
            MOVCHEQUESPRO movQ = new MOVCHEQUESPRO(Environment);
            ASIENTOS mov = new ASIENTOS(Environment);
            DETASIENTOS det = new DETASIENTOS(Environment);

            try
            {
                // Everything below shares one transaction. It covers the optional placeholder
                // cheque, the optional shared entry and the cancellation movement.
                Environment.DB.InicioTransaccion();

                string Sql = "SELECT * FROM QL_CONSULTAR_CHEQUESPROPIOS WHERE CHEQUE_ = " + nroChequera + " AND NUMERO_=" + nroCheque;
                // A cheque not yet in the view is first added as a placeholder: today's dates,
                // amount 0 and no holder. This gives the cancellation movement a cheque to point
                // to.
                if (Environment.Query(Sql).Rows.Count == 0)
                {
                    // Convert.ToInt16 throws for chequera numbers above 32767, and Convert.ToInt32
                    // throws for cheque numbers beyond the int range. Either ends in the catch and
                    // returns false.
                    cheqP.CHEQUE_ = Convert.ToInt16(nroChequera);
                    cheqP.NUMERO_ = Convert.ToInt32(nroCheque);
                    cheqP.FECHA_ = DateTime.Today;
                    cheqP.FECVEN_ = DateTime.Today;
                    cheqP.MONTO_ = 0;
                    cheqP.TITULA_ = "";

                    if (!cheqP.Agregar(false, ref strErr))
                    {
                        motivo = strErr;
                        Environment.DB.RollbackTransaccion();
                        return false;
                    }
                }

                // Entry -1 is shared by every cancellation. It is created only when Validar does
                // not find it, so only the first cancellation builds it.
                mov.NUMERO_ = -1;

                if (!mov.Validar())
                {
                    // The MERCADO parameter must load before Environment.Parametro.FECHA1_ is read
                    // for the entry date.
                    if (!Environment.SetearParametro("MERCADO"))
                    {
                        motivo = "Errores al obtener el mercado";
                        Environment.DB.RollbackTransaccion();
                        return false;
                    }

                    // The shared entry is hidden and dated at the start of the market period.
                    mov.FECHA_ = Environment.Parametro.FECHA1_;
                    mov.CONCEP_ = "CHEQP AUTOMATICO";
                    mov.TIPO_ = 1;
                    mov.OCULTA_ = true;
                    mov.DEPOSI_ = 1;
                    mov.ASIDEP_ = 1;
                    mov.ASINUM_ = -1;
                    mov.RESPON_ = Environment.Usuario.NUMERO_;
                    mov.UNINEG_ = 1;
                    mov.FECING_ = DateTime.Today;
                    mov.PRESUP_ = false;

                    if (!mov.Agregar(false, ref strErr))
                    {
                        motivo = strErr;
                        Environment.DB.RollbackTransaccion();
                        return false;
                    }

                    // When the defaults view has no row, the entry is kept with no detail line and
                    // the cancellation still goes ahead.
                    DataTable dtKK = Environment.Query("SELECT CTA FROM VISTA_DATOS_X_DEFECTO");

                    if (dtKK.Rows.Count > 0)
                    {
                        det.NUMERO_ = -1;
                        det.REGLON_ = 1;
                        det.CUENTA_ = NNString(dtKK.Rows[0]["CTA"]);
                        det.TIPO_ = "DB";
                        det.MONTO_ = 0;
                        det.OBSERV_ = "";
                        det.CENCOS_ = 1;
                        det.TASA_ = 1;

                        if (!det.Agregar(false, ref strErr))
                        {
                            motivo = strErr;
                            Environment.DB.RollbackTransaccion();
                            return false;
                        }
                    }
                }

                movQ.ASIENT_ = -1;
                movQ.REGLON_ = 1;
                movQ.CHEQUE_ = Convert.ToInt16(nroChequera);
                movQ.NUMERO_ = Convert.ToInt32(nroCheque);
                movQ.ESTADO_ = 7;
                movQ.FECHA_ = DateTime.Today;

                if (!movQ.Agregar(false, ref strErr))
                {
                    motivo = strErr;
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                Environment.GrabarLog("CHEQ", "Cheque Propio Nº " + NNString(nroChequera) + " / " + NNString(nroCheque) + " Anulación", 0, "");
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception eX)
            {
                // Exceptions give false but leave motivo unchanged, so a caller only learns a
                // reason from the explicit failure paths.
                if (Environment.DB.HayTransaccionActiva())
                {
                    Environment.DB.RollbackTransaccion();
                }
                return false;
            }
        }

        //RECUPERAR UN CHEQUE PROPIO ANULADO
        public bool RecuperarChequePropio(int nroChequera, long nroCheque)
        {
            // Convenience overload that drops the failure reason.
            string motivo = "";
            return RecuperarChequePropio(nroChequera, nroCheque, ref motivo);


        }

        public bool RecuperarChequePropio(int nroChequera, long nroCheque, ref string motivo)
        {
            string strErr = "";
            CHEQUESPRO cheqP = new CHEQUESPRO(Environment);
            MOVCHEQUESPRO movQ = new MOVCHEQUESPRO(Environment);
            try
            {

                // Undoes AnularChequePropio in one transaction: it finds and removes the state-7
                // movement on entry -1, then the cheque row for the same chequera and number.
                Environment.DB.InicioTransaccion();

                //ELIMINA MOVIMIENTO ANULACIÓN
                movQ.ASIENT_ = -1;
                movQ.CHEQUE_ = Convert.ToInt16(nroChequera);
                movQ.NUMERO_ = Convert.ToInt32(nroCheque);
                movQ.ESTADO_ = 7;

                // Validar is given the entry -1, the chequera, the number and state 7. If no
                // cancellation is found, nothing is removed.
                if (!movQ.Validar())
                {
                    motivo = "BETesoreria.RecuperarChequePropio: Movimiento No Encontrado.";
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                // The log is written before either deletion. A later failure rolls back through
                // the same transaction.
                Environment.GrabarLog("RESTAURA", "Cheque Propio Nº " + NNString(nroChequera) + " / " + NNString(nroCheque) + " Recuperación", 0, "");

                if (!movQ.Eliminar("", false, ref strErr))
                {
                    motivo = strErr;
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                //ELIMINA REGISTRO LIGADO AL CHEQUES
                cheqP.CHEQUE_ = Convert.ToInt16(nroChequera);
                cheqP.NUMERO_ = Convert.ToInt32(nroCheque);

                // The cheque row is removed only after the cancellation movement is gone, and only
                // if Validar finds it.
                if (!cheqP.Validar())
                {
                    motivo = "BETesoreria.RecuperarChequePropio: Cheque No Encontrado en Cheques Propios.";
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                if (!cheqP.Eliminar("", false, ref strErr))
                {
                    motivo = strErr;
                    Environment.DB.RollbackTransaccion();
                    return false;
                }

                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception eX)
            {
                if (Environment.DB.HayTransaccionActiva())
                {
                    Environment.DB.RollbackTransaccion();
                }
                return false;
            }
        }


        public System.Data.DataSet GetReportDataCheqProp(short tipoCheque, int cantidad = 1)
        {
            // Builds two tables. "Vistacheque" holds the VISTA_CHEQUES1 rows for the cheque type,
            // and "CHEQUESPRO" holds the next cheques in state 0.
            System.Data.DataSet DS = new System.Data.DataSet();
            try
            {
                DataTable Banco = Environment.Query("SELECT * FROM VISTA_CHEQUES1 WHERE TIPO = " + tipoCheque);
                Banco.TableName = "Vistacheque";
                DS.Tables.Add(Banco);

                // TOP limits the result to cantidad rows, one by default, and a cantidad of 0
                // returns none. The ORDER BY column is read from the first Vistacheque row's
                // CHQ1_VALORDENAR and falls back to FECHA_ when the view has no row for this type.
                string SqlChqP = "SELECT TOP " + cantidad + " CHEQUE_,NUMERO_,MONTO_,VENCIM_,BENEF_,FECHA_ FROM CHEQUESPRO WHERE ESTADO_ = 0";
                string orderBy = "";
                if (Banco.Rows.Count > 0)
                {
                    orderBy = " ORDER BY " + NNString(Banco.Rows[0]["CHQ1_VALORDENAR"]);
                }
                else
                {
                    orderBy = " ORDER BY FECHA_";
                }
                DataTable ChqProp = Environment.Query(SqlChqP + orderBy);
                ChqProp.TableName = "CHEQUESPRO";
                DS.Tables.Add(ChqProp);
            }
            catch (Exception e)
            {
                // The original error is kept as the inner exception.
                throw new Exception("Error al recuperar la información", e);
            }
            return DS;

        }

        //========================================================//
        //       FUNCION PARA GRABAR UN CONCILIACION BANCARIA     //
        //========================================================//
        public void GrabarConciliacionBancaria(System.Data.DataTable dtMovBancos, string NroCuenta = "", bool GraAsiCon = false)
        {
            BE_Contabilidad.BEContabilidad Beass = new BEContabilidad(Environment);
            string strErr = "";
            try
            {
                // One transaction covers every row. A failure on any row undoes the changes
                // already made to earlier rows, and the error is rethrown.
                Environment.DB.InicioTransaccion();
                foreach (DataRow dr in dtMovBancos.Rows)
                {
                    MOVBANCOS movBanco = new MOVBANCOS(Environment)
                    {
                        NUMERO_ = NNInt16(dr["NUMERO_"]),
                        ASIENT_ = NNInt32(dr["ASIENT_"]),
                        REGLON_ = NNInt16(dr["REGLON_"])
                    };

                    // Each row must match an existing bank movement by NUMERO_, ASIENT_ and
                    // REGLON_; otherwise the whole reconciliation stops.
                    if (!movBanco.Validar()) throw new Exception("No se encontró el movimiento de bancos.");

                    bool marcado = NNBoolean(dr["MARCA_"]);
                    if (marcado)
                    {
                        // A marked row takes its reconciliation date from FECHACON, and the month
                        // and year fields are derived from it. A date in March gives MESCON_ 3.
                        movBanco.FECCON_ = NNDate(dr["FECHACON"]);
                        movBanco.MESCON_ = NNInt16(movBanco.FECCON_.Month);
                        movBanco.ANICON_ = NNInt16(movBanco.FECCON_.Year);
                        movBanco.EXTCON_ = NNString(dr["ExtractoC"]);
                    }
                    else
                    {
                        // An unmarked row clears the reconciliation: the date becomes
                        // DateTime.MinValue, month and year become 0, and the extract becomes
                        // empty.
                        movBanco.FECCON_ = new DateTime();
                        movBanco.MESCON_ = 0;
                        movBanco.ANICON_ = 0;
                        movBanco.EXTCON_ = "";
                    }

                    if (!movBanco.Modificar("", ref strErr)) throw new Exception("Error al modificar el pago " + strErr);

                    // Entries are created or removed only when GraAsiCon is set, and only for
                    // movements with TIPMOV_ 10.
                    if (GraAsiCon)
                    {
                        int ContNroExten;
                        if (marcado && movBanco.TIPMOV_ == 10)
                        {
                            Environment.DB.ClearAllParameters();
                            Environment.DB.AddParameter("@MOVIMI_", movBanco.NUMERO_);
                            Environment.DB.AddParameter("@ASIENT_", movBanco.ASIENT_);
                            Environment.DB.AddParameter("@REGLON_", movBanco.REGLON_);
                            ContNroExten = Environment.DB.GetNumber(CUSTOMSQL.asientos_validar_fileLinkord());

                            // A count of 0 means no reconciliation entry exists yet, so marking
                            // the same movement twice creates only one.
                            if (ContNroExten == 0)
                            {
                                string SQlNroExten = CUSTOMSQL.asientos_toma_fileLinkord();
                                DataTable dtaux = Environment.Query(SQlNroExten);
                                if (dtaux.Rows.Count > 0)
                                {
                                    DataRow dr4 = dtaux.Rows[0];

                                    string conces = "COMBCO " + NNString(dr4["DETALPA"]);
                                    ASIENTOS mov1 = new ASIENTOS(Environment);
                                    mov1.FECHA_ = movBanco.FECCON_;
                                    mov1.CONCEP_ = conces.Length > 250 ? conces.Substring(0, 250) : conces;
                                    mov1.TIPO_ = NNInt16(dr4["Processtype"]);
                                    mov1.OCULTA_ = NNBoolean(dr["OCULTA_"]);
                                    mov1.UNINEG_ = NNInt16(dr["UNINEG_"]);
                                    mov1.PRESUP_ = NNBoolean(dr["PRESUP_"]);
                                    mov1.SUBTIP_ = NNInt16(dr["SUBTIP_"]);

                                    // GrabarAsientoConciliacion returns 0 on failure, which aborts
                                    // the whole batch.
                                    if (Beass.GrabarAsientoConciliacion(dr4, (int)movBanco.NUMERO_, NroCuenta) == 0) throw new Exception("Error al grabar el comprobante de conciliación.");
                                    Environment.GrabarLog("CON", "Asiento Conciliacion con movimientos en referencia. ", ContNroExten, "");
                                }
                            }
                        }
                        else if (movBanco.TIPMOV_ == 10)
                        {
                            Environment.DB.ClearAllParameters();
                            Environment.DB.AddParameter("@MOVIMI_", movBanco.NUMERO_);
                            Environment.DB.AddParameter("@ASIENT_", movBanco.ASIENT_);
                            Environment.DB.AddParameter("@REGLON_", movBanco.REGLON_);
                            // On unmarking, an existing reconciliation entry is removed; when the
                            // count is 0 there is nothing to undo.
                            ContNroExten = Environment.DB.GetNumber(CUSTOMSQL.asientos_validar_fileLinkord1());
                            if (ContNroExten != 0)
                            {
                                Beass.EliminarAsientoConciliacion((int)movBanco.NUMERO_, movBanco.ASIENT_, (int)movBanco.REGLON_, ContNroExten);
                            }
                        }
                    }

                }
                Environment.DB.FinTransaccion();
            }
            catch (Exception eX)
            {
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error al grabar la conciliacion.", eX);
            }
        }

        #region GRABAR MOV. BANCOS
        /// <summary>
        /// Grabar Mov Bancos con imputaciones
        /// </summary>
        /// <param name="dtLocal">Se recibe el data de asiento a grabar</param>
        /// <param name="MovBanco">MOVBANCOS Principal con la cuenta bancaria seteada (transient)</param>
        /// <param name="ContraMov">MOVBANCOS Contracuenta con la cuenta bancaria seteada (transient)</param>
        /// <param name="NroMovT">Tipo de Movimiento para generar en ASIXCAJA</param>
        /// <returns>Devuelve el número del asiento grabado, 0 si no grabó</returns>
        public long GrabarMovBancos(System.Data.DataTable dtLocal, ref MOVBANCOS MovBanco, ref MOVBANCOS ContraMov)
        {
            // NroMovT of 0 means no ASIXCAJA row is written.
            int NroMovT = 0;
            return GrabarMovBancos(dtLocal, ref MovBanco, ref ContraMov, ref NroMovT);

        }

        public long GrabarMovBancos(System.Data.DataTable dtLocal, ref MOVBANCOS MovBanco, ref MOVBANCOS ContraMov, ref int NroMovT)
        {
            try
            {
                long retorno;
                string strErr = "";
                int Asiento = 0;

                // Posts the accounting entry from dtLocal, an optional ASIXCAJA link, the main
                // bank movement and an optional counter-movement, all in one transaction. It
                // returns the entry number and rethrows after rollback on any failure.
                BE_Contabilidad.BEContabilidad Beass = new BEContabilidad(Environment);
                CODBANCOS CodBanco = new CODBANCOS(Environment);
                ASIXCAJA ASXC = new ASIXCAJA(Environment);
                ParametrosHelper helper = new ParametrosHelper(Environment);

                Asiento = 0;
                Environment.DB.InicioTransaccion();

                Beass.CurrentEntry.CONCEP_ = MovBanco.OBSERV_;
                Beass.CurrentEntry.FECHA_ = MovBanco.FECHA_;

                // The movement's TIPMOV_ must be a valid bank code; its AFEIVA_ and LIBIVA_ flags
                // decide whether the date is limited.
                CodBanco.NUMERO_ = MovBanco.TIPMOV_;
                if (!CodBanco.Validar()) throw new Exception("Error al validar el código bancario asociado.");
                if (CodBanco.AFEIVA_ || CodBanco.LIBIVA_)//Si el código bancario es para afectar iva se verifica si esta en la fecha de mercado
                {
                    if (!helper.Setear("MERCADO")) throw new Exception("Error el configurar el parámetro fecha de mercado.");
                    // Only the entry date is moved into the market period [FECHA1_, FECHA2_]. A
                    // movement dated before FECHA1_ is posted at FECHA1_, while MovBanco.FECHA_
                    // itself keeps its original date.
                    if (MovBanco.FECHA_ < helper.FECHA1_)
                        Beass.CurrentEntry.FECHA_ = helper.FECHA1_;
                    if (MovBanco.FECHA_ > helper.FECHA2_)
                        Beass.CurrentEntry.FECHA_ = helper.FECHA2_;
                }

                // GrabarAsiento returns 0 when it fails, and that aborts everything before any
                // bank movement is written.
                Asiento = NNInt32(Beass.GrabarAsiento(dtLocal, ref strErr));
                if (Asiento == 0) throw new Exception("Error al grabar el asiento. " + strErr);

                if (NroMovT > 0)
                {
                    ASXC.ASIENT_ = Asiento;
                    ASXC.NROMOV_ = NroMovT;
                    if (!ASXC.Agregar(false, ref strErr)) throw new Exception("Error al guardar la información en segmento CAJA " + strErr);
                }

                // Both movements are given the new entry number before they are added. The change
                // also shows on the caller's objects.
                MovBanco.ASIENT_ = Asiento;
                if (!MovBanco.Agregar(false, ref strErr)) throw new Exception("Error al gardar el pago " + strErr);
                // ContraMov must not be null even when unused, because its NUMERO_ is read here.
                // Only a positive number adds the counter-movement.
                if (ContraMov.NUMERO_ > 0)
                {
                    ContraMov.ASIENT_ = Asiento;
                    if (!ContraMov.Agregar(false, ref strErr)) throw new Exception("Error al guardar la contracuenta " + strErr);
                }

                retorno = Asiento;

                Environment.DB.FinTransaccion();
                return Asiento;

            }
            catch (Exception eX)
            {
                // The rollback covers the entry, the ASIXCAJA row and the movements already added.
                Environment.DB.RollbackTransaccion();
                throw eX;
            }
        }
        #endregion

        #region Eliminar movbanco
        /// <summary>
        /// Elimina un Movbancos principal y la contracuenta bajo transaccion
        /// </summary>
        /// <param name="MovBanco">Movbancos principal donde el asiento es el id del + 1 ya cargado</param>
        /// <param name="ContraMov">Movbancos principal donde el asiento es el id del + 1 ya cargado</param>
        /// <returns></returns>
        public bool EliminarMovBanco(ref MOVBANCOS MovBanco, ref MOVBANCOS ContraMov)
        {
            // Convenience overload that drops the failure reason.
            string motivo = "";
            return EliminarMovBanco(ref MovBanco, ref ContraMov, ref motivo);
        }
        #endregion
    }
}
