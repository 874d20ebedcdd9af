/*
 * Deletes or voids an accounting voucher (asiento) together with everything hanging off it: stock
 * and serial links, cheque and cassette movements, linked payment rows, ledger detail and
 * documents, then writes an audit trail. Eliminar and Anular each load the target voucher into a
 * separate BEComproCon and run every step inside one EN.DB transaction, rolling back and
 * rethrowing on the first failure. Eliminar removes the header itself, while Anular keeps the
 * header and stores the void date on it. Both recurse into the linked imported voucher when the
 * IMPORT_ASI parameter exists. Smaller helpers check the account credit limit, build the allowed
 * payment forms, and look up codes and voucher numbers.
 */
using System;
using System.Data;
using System.Text;
using SqlKata;
using Comunes;
using SylaVel;
using static Comunes.FuncionesComunes;
using UtilData;
using MySql.Data.MySqlClient;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SqlServer.Server;
using System.Transactions;
using BE_Tesoreria;
using Dapper;
using BE_Queries;
using Newtonsoft.Json.Linq;
using CsvHelper;
using BE_Ws_Afip;
using static BE_Ws_Afip.AFIPDefs;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {
        /// <summary>
        /// Returns true only when every credit condition holds and the voucher type is INICIAL or
        /// FINAL. For example, a balance of 800 plus 100 in pending cheques plus a 200 total gives
        /// 1100; against a limit of 1000 that exceeds it. A limit of zero never counts as exceeded.
        /// </summary>
        public bool LimiteCuentaSuperado()
        {
            bool bRetVal = false;
            try
            {
                // Uses this instance's Cab, Cta and Com, so the header total and the account must
                // already be loaded. The voucher must affect the balance (AFESAL_) with a positive
                // sign; a zero LIMCTA_ short-circuits to false.
                if (Saldo(System.DateTime.Now, -2) + ChequesPendientes(2, 0, -2, -2) + Cab.TOTAL_ > Cta.LIMCTA_ && Cta.LIMCTA_ != decimal.Zero && Com.AFESAL_ && (Com.SIGNO_ == EN.dl.CSIGNOPOSITIVO()))
                {
                    // Even when the limit is exceeded, other voucher types leave the result false.
                    if ((Com.TIPO_ == (int)EIniFiMov.INICIAL) || (Com.TIPO_ == (int)EIniFiMov.FINAL))
                    {
                        bRetVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while computing the balance or pending cheques is wrapped with a
                // readable message, and the original exception is kept as the inner exception.
                throw new Exception("Error al Intentar Verificar Limite de Cuenta Superado", ex);
            }
            return bRetVal;
        }

        /// <summary>
        /// Builds the list of payment forms the current voucher type (Com.FORPAG_) allows, in the
        /// FORPAGOS table's own column layout. Cash appears only while a cash register shift is
        /// open.
        /// </summary>
        public DataTable ObtenerFormasPago()
        {
            // Consultar is run only to get a DataTable with the right CODIGO and NOMBRE columns;
            // its rows are discarded right after.
            FORPAGOS Forpagos = new FORPAGOS(this.EN);
            Forpagos.Consultar();
            // Rows are cleared so that the result holds only the entries added below, never the
            // catalogue read from the database.
            Forpagos.dt.Rows.Clear();
            // A non-zero return from ObtenerTurnoCajaAbierta is taken to mean an open cash shift,
            // which is what allows a cash (contado) option.
            bool CajaHabilitada = TesoreriaHelper.ObtenerTurnoCajaAbierta(0) != 0;

            // Each option's NOMBRE is the enum member name and its CODIGO is the enum's integer
            // value.
            switch ((FuncionesComunes.EForPagos)Com.FORPAG_)
            {
                // A cash-only voucher yields an empty table when no shift is open, so callers must
                // handle zero rows.
                case FuncionesComunes.EForPagos.fpContado:
                    if (CajaHabilitada)
                    {
                        DataRow dr1 = Forpagos.dt.NewRow();
                        dr1["CODIGO"] = (int)FuncionesComunes.EForPagos.fpContado;
                        dr1["NOMBRE"] = FuncionesComunes.EForPagos.fpContado.ToString();
                        Forpagos.dt.Rows.Add(dr1);
                    }
                    break;
                // Current account (cuenta corriente) needs no open cash shift, so this case always
                // yields exactly one row.
                case FuncionesComunes.EForPagos.fpCtaCte:
                    DataRow dr2 = Forpagos.dt.NewRow();
                    dr2["CODIGO"] = (int)FuncionesComunes.EForPagos.fpCtaCte;
                    dr2["NOMBRE"] = FuncionesComunes.EForPagos.fpCtaCte.ToString();
                    Forpagos.dt.Rows.Add(dr2);
                    break;
                // Any other FORPAG_ value offers both forms: cash first when a shift is open, then
                // current account, giving one or two rows.
                default:
                    if (CajaHabilitada)
                    {
                        DataRow dr1 = Forpagos.dt.NewRow();
                        dr1["CODIGO"] = (int)FuncionesComunes.EForPagos.fpContado;
                        dr1["NOMBRE"] = FuncionesComunes.EForPagos.fpContado.ToString();
                        Forpagos.dt.Rows.Add(dr1);
                    }
                    DataRow dr2_ = Forpagos.dt.NewRow();
                    dr2_["CODIGO"] = (int)FuncionesComunes.EForPagos.fpCtaCte;
                    dr2_["NOMBRE"] = FuncionesComunes.EForPagos.fpCtaCte.ToString();
                    Forpagos.dt.Rows.Add(dr2_);
                    break;
            }

            return Forpagos.dt;
        }

        /// <summary>
        /// Looks up a code in ARTICULOS for purchase vouchers or in CUENTAS otherwise. It matches
        /// with LIKE, so any wildcard characters in sCod act as a pattern rather than an exact
        /// code.
        /// </summary>
        public string GetArtCta(string sCod)
        {
            string sSQL;

            // EsCompras alone decides which master table is searched.
            if (EsCompras)
            {
                sSQL = "SELECT CODIGO FROM ARTICULOS";
            }
            else
            {
                sSQL = "SELECT CODIGO FROM CUENTAS";
            }
            // The value is passed as a parameter rather than concatenated, so quotes in sCod
            // cannot change the statement.
            sSQL += " WHERE CODIGO LIKE @CODIGO";
            EN.DB.AddParameter("@CODIGO", sCod);
            return EN.DB.GetString(sSQL);
        }

        /// <summary>
        /// Reads ASIENT_ from MOVCONTABLES and returns it as a number via GetNumber.
        /// </summary>
        public int GetAsiFromNroGrabar(string nroGrab, string compro = "")
        {
            string sSQL;
            sSQL = "SELECT ASIENT_";
            sSQL += " FROM MOVCONTABLES";
            // With an empty or null compro no WHERE clause is added, so the query runs over the
            // whole table.
            if (!string.IsNullOrEmpty(compro))
            {
                sSQL += " WHERE COMPRO_ = @COMPRO";
                EN.DB.AddParameter("@COMPRO", compro);
            }
            EN.DB.AddParameter("@NROGRAB", nroGrab);
            // The number comes from whatever row the helper reads for this statement; with no
            // filter the row is not pinned to any particular voucher.
            return EN.DB.GetNumber(sSQL);
        }

        /// <summary>
        /// Hard-deletes voucher nAsi and every dependent row in a fixed order inside one
        /// transaction. It returns true on success; otherwise it rolls back and rethrows. The
        /// checks on voucher type read this instance's Com, not the loaded voucher's.
        /// </summary>
        public bool Eliminar(int nAsi)
        {
            // A fresh helper is loaded so the caller's own header, account and voucher state are
            // not overwritten. SetearDatos runs before the transaction starts.
            BEComproCon CompHepLocal = new BEComproCon(EN);
            CompHepLocal.SetearDatos(nAsi, "");
            try
            {
                // Everything from here to FinTransaccion is one unit; each throw below reaches the
                // catch, which rolls it all back.
                EN.DB.InicioTransaccion();
                // An empty Codigo after loading means the voucher could not be resolved, so
                // nothing is deleted.
                if (string.IsNullOrEmpty(CompHepLocal.Codigo))
                {
                    throw new Exception("No se Puede Eliminar el Asiento N° " + nAsi.ToString());
                }
                else
                {
                    DataTable dtMovStocks = new DataTable();
                    DataTable dtDatStocks = new DataTable();
                    string sSQL = null;
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // The stock lines of this voucher are read through an inner join with CUENTAS,
                    // so lines whose account has no CUENTAS row are not visited by the loop below.
                    sSQL = "SELECT MOVSTOCKS.*,CUENTAS.TASA_ AS ALICUOTA"
                    + " FROM MOVSTOCKS INNER JOIN CUENTAS ON MOVSTOCKS.CUENTA_ = CUENTAS.CODIGO"
                    + " WHERE MOVSTOCKS.ASIENT_= @ASIENT_";
                    EN.DB.Query(sSQL, dtMovStocks);
                    if (dtMovStocks.Rows.Count > 0)
                    {
                        foreach (DataRow drMovStocks in dtMovStocks.Rows)
                        {
                            EN.DB.ClearAllParameters();

                            EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                            EN.DB.AddParameter("@ARTICU_", drMovStocks["ARTICU_"]);
                            EN.DB.AddParameter("@LISTA_", drMovStocks["LISTA_"]);
                            // Deletion is refused if any other voucher has a stock movement for
                            // the same article and list. The check is per line, so one later
                            // movement anywhere aborts the whole delete.
                            sSQL = "SELECT TOP 1 SERIE_ FROM MOVSTOCKS"
                            + " WHERE ((ASIENT_ <> @ASIENT_))"
                            + " AND MOVSTOCKS.ARTICU_ = @ARTICU_"
                            + " AND LISTA_ = @LISTA_";
                            EN.DB.Query(sSQL, dtDatStocks);
                            if (dtDatStocks.Rows.Count > 0)
                            {
                                throw new Exception("El Artículo " + drMovStocks["ARTICU_"].ToString().Trim(' ') + " Fue Movido en una Operación Posterior. No se Puede Eliminar la Operación.");
                            }
                            else
                            {
                                EN.DB.ClearAllParameters();
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);

                                // The serial link for this voucher is removed first, so the count
                                // below sees only references from other vouchers.
                                sSQL = "DELETE FROM MOVSERIES WHERE ASIENT_ = @ASIENT_ AND SERIE_ = @SERIE_";
                                if (!EN.DB.Execute(sSQL))
                                {
                                    throw new Exception("Error al Eliminar las Series del Artículo " + drMovStocks["ARTICU_"].ToString());
                                }
                                else
                                {
                                    //Si no hay mas movimientos con la misma serie directamiento eliminarla
                                    EN.DB.ClearAllParameters();
                                    EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                    sSQL = "SELECT COUNT(*) FROM MOVSERIES WHERE SERIE_ = @SERIE_";
                                    // A count of zero after the delete means no voucher still uses
                                    // this serial, so the SERIES master row can go too. For
                                    // example, a serial shared with one other voucher leaves a
                                    // count of 1 and is kept.
                                    if (EN.DB.GetNumber(sSQL) == 0)
                                    {
                                        EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                        sSQL = "DELETE FROM SERIES WHERE SERIE_ = @SERIE_";
                                        if (!EN.DB.Execute(sSQL))
                                        {
                                            throw new Exception("Error al Eliminar las Series del Artículo " + drMovStocks["ARTICU_"].ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Cheque movements of this voucher are read into the same table used for the
                    // stock lines above.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "SELECT * FROM MOVCHEQUES WHERE ASIENT_= @ASIENT_";
                    EN.DB.Query(sSQL, dtMovStocks);
                    if (dtMovStocks.Rows.Count > 0)
                    {
                        foreach (DataRow drMovStocks in dtMovStocks.Rows)
                        {
                            EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                            EN.DB.AddParameter("@CHEQUE_", drMovStocks["CHEQUE_"]);
                            EN.DB.AddParameter("@NUMERO_", drMovStocks["NUMERO_"]);
                            // Each cheque movement must have a matching MOVCHEQUESPRO row under
                            // another voucher, or the delete is aborted.
                            sSQL = "SELECT * FROM MOVCHEQUESPRO"
                            + " WHERE CHEQUE_ = @CHEQUE_"
                            + " AND NUMERO_ = @NUMERO_"
                            + " AND ASIENT_ <> @ASIENT_";
                            dtDatStocks = EN.Query(sSQL);
                            if (dtDatStocks.Rows.Count == 0)
                            {
                                throw new Exception("No Se Encontró el Movimiento Asoaciado al Cheque " + drMovStocks["ARTICU_"].ToString());
                            }
                            else
                            {
                                EN.DB.AddParameter("@CHEQUE_", drMovStocks["CHEQUE_"]);
                                EN.DB.AddParameter("@NUMERO_", drMovStocks["NUMERO_"]);
                                // References are counted before this voucher's row is deleted, so
                                // the count includes it.
                                sSQL = "SELECT COUNT(*) FROM MOVCHEQUES WHERE CHEQUE_ = @CHEQUE_ AND NUMERO_ = @NUMERO_";
                                int nRefeChq = EN.DB.GetNumber(sSQL);
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                EN.DB.AddParameter("@CHEQUE_", drMovStocks["CHEQUE_"]);
                                EN.DB.AddParameter("@NUMERO_", drMovStocks["NUMERO_"]);
                                sSQL = "DELETE FROM MOVCHEQUES WHERE ASIENT_ = @ASIENT_ AND CHEQUE_ = @CHEQUE_ AND NUMERO_ = @NUMERO_";
                                if (!EN.DB.Execute(sSQL))
                                {
                                    throw new Exception("Error al Eliminar el Movimiento de Cheque " + drMovStocks["ARTICU_"].ToString());
                                }
                                else
                                {
                                    // Because the count was taken before the delete, a value of 1
                                    // (or 0) means this voucher was the cheque's only user, and
                                    // the CHEQUES master row is removed. With 2 the cheque stays
                                    // for the other voucher.
                                    if (nRefeChq <= 1)
                                    {
                                        EN.DB.AddParameter("@CHEQUE_", drMovStocks["CHEQUE_"]);
                                        EN.DB.AddParameter("@NUMERO_", drMovStocks["NUMERO_"]);
                                        sSQL = "DELETE FROM CHEQUES WHERE CHEQUE_ = @CHEQUE_ AND NUMERO_ = @NUMERO_";
                                        if (!EN.DB.Execute(sSQL))
                                        {
                                            throw new Exception("Error al Eliminar el Cheque " + drMovStocks["ARTICU_"].ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Cassette movements follow the same rule as cheques: remove this voucher's
                    // link, and drop the CASETTES master only when no other voucher referenced it.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "SELECT * FROM MOVCASETT WHERE ASIENT_ = @ASIENT_";
                    EN.DB.Query(sSQL, dtMovStocks);
                    if (dtMovStocks.Rows.Count > 0)
                    {
                        foreach (DataRow drMovCasett in dtMovStocks.Rows)
                        {
                            EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                            EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                            // This re-query confirms that the serial really belongs to this
                            // voucher before anything is counted or deleted.
                            sSQL = "SELECT * FROM MOVCASETT WHERE SERIE_ = @SERIE_ AND ASIENT_ = @ASIENT_";
                            EN.DB.Query(sSQL, dtDatStocks);
                            if (dtDatStocks.Rows.Count == 0)
                            {
                                throw new Exception("No Se Encontró el Movimiento de Casette " + drMovCasett["SERIE_"].ToString() + " del Comprobante");
                            }
                            EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                            sSQL = "SELECT COUNT(*) FROM MOVCASETT WHERE SERIE_ = @SERIE_";
                            // Counted before the delete, so a value of 1 means only this voucher
                            // used the cassette.
                            int nRefeCas = EN.DB.GetNumber(sSQL);
                            EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                            EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                            sSQL = "DELETE FROM MOVCASETT WHERE SERIE_ = @SERIE_ AND ASIENT_ = @ASIENT_";
                            if (!EN.DB.Execute(sSQL))
                            {
                                throw new Exception("Error al Eliminar el Movimiento de Casette " + drMovCasett["SERIE_"].ToString());
                            }
                            if (nRefeCas <= 1)
                            {
                                EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                                sSQL = "DELETE FROM CASETTES WHERE SERIE_ = @SERIE_";
                                if (!EN.DB.Execute(sSQL))
                                {
                                    throw new Exception("Error al Eliminar el Casette " + drMovCasett["SERIE_"].ToString());
                                }
                            }
                        }
                    }
                    // Bulk deletes catch any cheque or stock rows of this voucher that the per-row
                    // loops did not remove, such as stock lines skipped by the inner join.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCHEQUES WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Eliminar los Movimientos de Cheques");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVSTOCKS WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Eliminar los Movimientos de Stocks");
                    }
                    // This single @ASIENT_ binding serves the optional query below and also the
                    // PAGOCONT_ delete after it; the delete has no binding of its own, so keep
                    // this line ahead of both.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // For vouchers whose detail type is FORMACION_DE_ASIENTOS, the vouchers paid
                    // by this one are switched back from cash to current account before their
                    // payment rows are deleted.
                    if ((Com.DETALL_ == (int)EDetalles.FORMACION_DE_ASIENTOS))
                    {
                        MOVCONTABLES mcAnterior = new MOVCONTABLES(EN);
                        // GROUP BY returns each paying voucher once, even when it has several rows
                        // pointing at this voucher.
                        EN.DB.Query("SELECT MOVR.ASIENT_ FROM MOVCONTABLES MOVR WHERE MOVR.PAGOCONT_ = @ASIENT_ GROUP BY ASIENT_", dtMovStocks);
                        if (dtMovStocks.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dtMovStocks.Rows)
                            {
                                mcAnterior.ASIENT_ = FuncionesComunes.NNInt32(dr["ASIENT_"]);
                                if (mcAnterior.Validar())
                                {
                                    // Only vouchers currently marked as cash are changed; a failed
                                    // Modificar aborts the whole delete.
                                    if(mcAnterior.FORPAG_ == (int)FuncionesComunes.EForPagos.fpContado)
                                    {
                                        mcAnterior.FORPAG_ = FuncionesComunes.NNInt16(FuncionesComunes.EForPagos.fpCtaCte);
                                        if (!mcAnterior.Modificar())
                                        {
                                            throw new Exception("Error al Intentar Volver a la Forma de Pago " + FuncionesComunes.EForPagos.fpCtaCte.ToString());
                                        }
                                    }
                                }
                            }
                        }
                        mcAnterior = null;
                    }

                    // Removes the rows that record payments made by this voucher, both in the
                    // PAGOCONT_ and in the LINKCONT_ relationship.
                    sSQL = "DELETE FROM MOVCONTABLES WHERE PAGOCONT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Eliminar los Pagos Asociados");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCONTABLES WHERE LINKCONT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Eliminar los Pagos Asociados");
                    }

                    //INICIO CONSULTAS ADICIONALES EN GRUPO
                    if ((Com.TIPO_ == (int)EIniFiMov.INICIAL) || ((Com.TIPO_ == (int)EIniFiMov.FINAL) && (Com.SIGSTK_ == EN.dl.CSIGNOPOSITIVO())))
                    {
                        DataTable dtTMP = new DataTable();
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        // The detail rows are read before they are deleted, because the article
                        // list and the SUMSTK_ flag are needed afterwards.
                        EN.DB.Query("SELECT * FROM MOVSTOCKS_DET WHERE ASIENT_ = @ASIENT_", dtTMP);
                        if (!EN.DB.Execute("DELETE FROM MOVSTOCKS_DET WHERE ASIENT_ = @ASIENT_"))
                        {
                            throw new Exception("Error Al Eliminar datos en la tabla MOVSTOCKS_DET");
                        }
                        decimal nSTK = decimal.Zero;
                        if (dtTMP.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dtTMP.Rows)
                            {
                                if (FuncionesComunes.NNBoolean(dr["SUMSTK_"]))
                                {
                                    EN.DB.AddParameter("@ARTICU_", dr["ARTICU_"]);
                                    // This voucher's MOVSTOCKS rows are already gone, so the sum
                                    // reflects stock without it.
                                    nSTK = EN.DB.GetNumber("SELECT COALESCE(SUM(CANTIDA_ * SIGNO_STK),0) FROM MOVSTOCKS WHERE ARTICU_ = @ARTICU_");
                                    // Stock must stay within 0 to 1, as for a unit item. A result
                                    // of 2 or of -1 aborts, and the message shows the computed
                                    // quantity.
                                    if (nSTK < decimal.Zero || nSTK > decimal.One)
                                    {
                                        throw new Exception("Stock Inválido para el Artículo " + FuncionesComunes.NNString(nSTK));
                                    }
                                }
                            }
                        }
                        dtTMP = null;
                    }
                    //FIN CONSULTAS ADICIONALES EN GRUPO
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCOMPUESTO WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error Al Intentar Eliminar datos en la tabla MOVCOMPUESTO");
                    }
                    // The header is deleted only after its stock, cheque and payment dependents
                    // are gone.
                    if (!CompHepLocal.Cab.Eliminar())
                    {
                        throw new Exception("Error al Intentar Eliminar el Comprobante");
                    }

                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // Receipt rows and any remaining cassette movements are cleared after the
                    // header is deleted.
                    sSQL = "DELETE FROM MOVRECIBOS WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Intentar Eliminar los datos del los Recibos");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCASETT WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Intentar Eliminar los datos del Movimiento de Casette");
                    }

                    // When the IMPORT_ASI parameter exists, its MEMO1_ value names the voucher
                    // type of an imported copy. That copy's CODCLI_ holds this voucher's number.
                    if (EN.SetearParametro("IMPORT_ASI"))
                    {
                        EN.DB.AddParameter("@MEMO1_", EN.Parametro.MEMO1_);
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        // A result of 0 means no imported copy exists, and no further work is done
                        // here.
                        int hasiento = EN.DB.GetNumber("SELECT ASIENT_ FROM MOVCONTABLES WHERE (COMPRO_ = @MEMO1_) AND (CODCLI_ = @ASIENT_)");
                        if ((hasiento != 0))
                        {
                            // The recursive call runs the entire deletion for the copy, including
                            // its own InicioTransaccion and FinTransaccion calls.
                            if (!this.Eliminar(hasiento))
                            {
                                throw new Exception("Error al Intentar Eliminar el Asiento Original del Comprobante");
                            }
                        }
                    }

                    // Runs the statement built by GetFuncionCompras with @ASIENT_ bound. Any
                    // non-empty string it returns is treated as an error text and aborts the
                    // delete.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = EN.GetFuncionCompras() + " AS i";
                    string sRetVal = EN.DB.GetString(sSQL);
                    if (!string.IsNullOrEmpty(sRetVal))
                    {
                        throw new Exception("Error al Eliminar el Asiento Contable " + sRetVal + ". Póngase en contacto con el Soporte");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // Ledger lines and compound-entry lines of the voucher are deleted between two
                    // runs of the same GetFuncionCompras check.
                    if (!EN.DB.Execute("DELETE FROM ASIENTOS WHERE ASIENT_ = @ASIENT_"))
                    {
                        throw new Exception("Error al Intentar Eliminar el Detalle del Asiento");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    if (!EN.DB.Execute("DELETE FROM ASICOMPU WHERE ASIENT_ = @ASIENT_"))
                    {
                        throw new Exception("Error al Intentar Eliminar el Detalle del Asiento de Partidas Compuestas");
                    }

                    // The same check runs again after the ledger detail is gone; a non-empty
                    // result still aborts and rolls everything back.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = EN.GetFuncionCompras() + " AS i";
                    sRetVal = EN.DB.GetString(sSQL);
                    if (!string.IsNullOrEmpty(sRetVal))
                    {
                        throw new Exception("Error al Eliminar el Asiento Contable " + sRetVal + ". Póngase en contacto con el Soporte");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // Attached documents of the voucher are removed last among the voucher's own
                    // rows.
                    sSQL = "DELETE FROM MOVCONTABLES_DOC WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Intentar Eliminar los Documentos del Asiento");
                    }
                    // When the CFECHA setting is present, the whole ASIFECHA table is emptied. The
                    // statement has no WHERE clause, so it is not limited to this voucher.
                    if (EN.PH.Setear("CFECHA"))
                    {
                        sSQL = "DELETE FROM ASIFECHA";
                        if (!EN.DB.Execute(sSQL))
                        {
                            throw new Exception("Error al Intentar Eliminar datos en la tabla ASIFECHA");
                        }
                    }
                    // The transaction record takes all of its data from the loaded voucher. The
                    // flag passed is 1 for a presupuesto and 2 otherwise.
                    EN.GraboTran(CompHepLocal.Com.TABLA_, "ELIMINACION", CompHepLocal.Asi.ASIDEP_, CompHepLocal.Asi.NUMERO_, CompHepLocal.Com.CODIGO_,
                        FuncionesComunes.NNInt16(CompHepLocal.EsPresupuesto ? 1 : 2), CompHepLocal.Asi.CONCEP_.Trim(), CompHepLocal.PtoVta, CompHepLocal.Cta.ZONA_);
                    // The log text is built before commit from the loaded header's values, because
                    // the header row no longer exists in the database.
                    sRetVal = CompHepLocal.Cab.COMPRO_ + " " + CompHepLocal.Com.LABEL_ + " " + CompHepLocal.NroComMostrar + " " + CompHepLocal.Cab.TITULA_ + " " + CompHepLocal.Cab.OBSERV_
                        + " Turno Caja N° " + CompHepLocal.TurnoCaja.ToString() + " Caja " + CompHepLocal.Caja.NOMBRE_ + " Total " + CompHepLocal.Cab.TOTAL_.ToString();
                    EN.GrabarLog("ELIMINAR", sRetVal, CompHepLocal.Cab.ASIENT_, "Eliminar");

                    // Commit happens only after every step and both log writes have succeeded.
                    EN.DB.FinTransaccion();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The rollback undoes every delete made in this call before the exception
                // propagates.
                EN.DB.RollbackTransaccion();
                throw ex;
            }
        }

        /// <summary>
        /// Voids voucher nAsi instead of deleting it. The header is kept and saved with FecAnu as
        /// its void date, while links and ledger detail are removed in one transaction. For
        /// collections, payments and card-paid cash vouchers it also unwinds serials, cheques,
        /// cassettes, stock and payment links.
        /// </summary>
        public bool Anular(int nAsi, DateTime FecAnu)
        {
            DataTable dtMovStocks = new DataTable();
            DataTable dtDatStocks = new DataTable();
            BEComproCon CompHepLocal = new BEComproCon(EN);

            try
            {
                // Unlike Eliminar, the voucher is loaded after the transaction has started.
                EN.DB.InicioTransaccion();
                CompHepLocal.SetearDatos(nAsi, "");
                if (string.IsNullOrEmpty(CompHepLocal.Codigo))
                {
                    throw new Exception("No se Puede Eliminar el Asiento N° " + nAsi.ToString());
                }
                else
                {
                    // The void date is set on the loaded header here and saved by Cab.Modificar
                    // near the end.
                    CompHepLocal.Cab.FECANU_ = FecAnu;

                    string sSQL;
                    string sRetVal;
                    // Only collections, payments, or cash vouchers with a card amount (TARCRE_ >
                    // 0) go through the detailed unwinding below; other vouchers skip straight to
                    // the ledger cleanup.
                    if (CompHepLocal.EsCobros || CompHepLocal.EsPagos || (CompHepLocal.Cab.FORPAG_ == (int)EForPagos.fpContado && CompHepLocal.Cab.TARCRE_ > 0))
                    {
                        // These vouchers require a real void date; a default DateTime aborts the
                        // operation.
                        if (CompHepLocal.Cab.FECANU_ == default)
                        {
                            throw new Exception("No se Ha Indicado la Fecha de Anulación");
                        }
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        // As in Eliminar, only stock lines with a matching CUENTAS row are
                        // visited.
                        sSQL = "SELECT MOVSTOCKS.*,CUENTAS.TASA_ AS ALICUOTA"
                        + " FROM MOVSTOCKS INNER JOIN CUENTAS ON MOVSTOCKS.CUENTA_ = CUENTAS.CODIGO"
                        + " WHERE MOVSTOCKS.ASIENT_= @ASIENT_";
                        EN.DB.Query(sSQL, dtMovStocks);
                        if (dtMovStocks.Rows.Count > 0)
                        {
                            foreach (DataRow drMovStocks in dtMovStocks.Rows)
                            {
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                // Every visited stock line must have a serial linked to this
                                // voucher; a line without one aborts the void.
                                sSQL = "SELECT * FROM MOVSERIES WHERE (ASIENT_ = @ASIENT_) AND (SERIE_ = @SERIE_)";
                                EN.DB.Query(sSQL, dtDatStocks);
                                if (dtDatStocks.Rows.Count == 0)
                                {
                                    throw new Exception("El Artículo " + drMovStocks["ARTICU_"].ToString() + " No Tiene Series Asociadas al Comprobante");
                                }
                                EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                sSQL = "SELECT COUNT(*) FROM MOVSERIES WHERE (SERIE_ = @SERIE_)";
                                // Counted before the delete, so 1 means this voucher was the
                                // serial's only user and the SERIES master row is removed as well.
                                int nRefeSer = EN.DB.GetNumber(sSQL);
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                sSQL = "DELETE FROM MOVSERIES WHERE (ASIENT_ = @ASIENT_) AND (SERIE_ = @SERIE_)";
                                if (!EN.DB.Execute(sSQL))
                                {
                                    throw new Exception("Error al Eliminar las Series del Artículo " + drMovStocks["ARTICU_"].ToString());
                                }
                                if (nRefeSer <= 1)
                                {
                                    EN.DB.AddParameter("@SERIE_", drMovStocks["SERIE_"]);
                                    sSQL = "DELETE FROM SERIES WHERE SERIE_ = @SERIE_";
                                    if (!EN.DB.Execute(sSQL))
                                    {
                                        throw new Exception("Error al Eliminar las Series del Artículo " + drMovStocks["ARTICU_"].ToString());
                                    }
                                }
                            }
                        }
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        // For cheques, the void keeps the cheque and marks its movement as voided
                        // rather than deleting it.
                        sSQL = "SELECT * FROM MOVCHEQUES WHERE ASIENT_= @ASIENT_";
                        EN.DB.Query(sSQL, dtMovStocks);
                        if (dtMovStocks.Rows.Count > 0)
                        {
                            foreach (DataRow drMovStocks in dtMovStocks.Rows)
                            {
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                EN.DB.AddParameter("@CHEQUE_", drMovStocks["CHEQUE_"]);
                                EN.DB.AddParameter("@NUMERO_", drMovStocks["NUMERO_"]);
                                // A cheque movement under another voucher must exist, or the void
                                // is aborted.
                                sSQL = "SELECT * FROM MOVCHEQUESPRO"
                                + " WHERE CHEQUE_ = @CHEQUE_"
                                + " AND NUMERO_ = @NUMERO_"
                                + " AND ASIENT_ <> @ASIENT_";
                                EN.DB.Query(sSQL, dtDatStocks);
                                if (dtDatStocks.Rows.Count == 0)
                                {
                                    throw new Exception("No Se Encontró el Movimiento Asoaciado al Cheque " + drMovStocks["CHEQUE_"].ToString());
                                }
                                else
                                {
                                    // The record is keyed by cheque, number, this voucher and
                                    // line, and is stamped with the current time as its date.
                                    MOVCHEQUESPRO mcpAux = new MOVCHEQUESPRO(EN)
                                    {
                                        CHEQUE_ = FuncionesComunes.NNInt16(drMovStocks["CHEQUE_"]),
                                        NUMERO_ = FuncionesComunes.NNInt32(drMovStocks["NUMERO_"]),
                                        ASIENT_ = FuncionesComunes.NNInt32(CompHepLocal.Cab.ASIENT_),
                                        REGLON_ = FuncionesComunes.NNInt16(drMovStocks["REGLON_"]),
                                        ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.ANULADOECHEQ),
                                        FECHA_ = DateTime.Now
                                    };

                                    // A failed Modificar aborts the void and rolls back.
                                    if (!mcpAux.Modificar())
                                    {
                                        throw new Exception("Error al Intentar ANULAR el Movimiento de Cheque");
                                    }
                                }
                            }
                        }
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        sSQL = "SELECT * FROM MOVCASETT WHERE ASIENT_ = @ASIENT_";
                        EN.DB.Query(sSQL, dtMovStocks);
                        if (dtMovStocks.Rows.Count > 0)
                        {
                            foreach (DataRow drMovCasett in dtMovStocks.Rows)
                            {
                                EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                sSQL = "SELECT * FROM MOVCASETT WHERE SERIE_ = @SERIE_ AND ASIENT_ = @ASIENT_";
                                EN.DB.Query(sSQL, dtDatStocks);
                                if (dtDatStocks.Rows.Count == 0)
                                {
                                    throw new Exception("No Se Encontró el Movimiento de Casette " + drMovCasett["SERIE_"].ToString() + " del Comprobante");
                                }
                                EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                                sSQL = "SELECT COUNT(*) FROM MOVCASETT WHERE SERIE_ = @SERIE_";
                                int nRefeCas = EN.DB.GetNumber(sSQL);
                                EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                                EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                                sSQL = "DELETE FROM MOVCASETT WHERE SERIE_ = @SERIE_ AND ASIENT_ = @ASIENT_";
                                if (!EN.DB.Execute(sSQL))
                                {
                                    throw new Exception("Error al Eliminar el Movimiento de Casette " + drMovCasett["SERIE_"].ToString());
                                }
                                if (nRefeCas <= 1)
                                {
                                    EN.DB.AddParameter("@SERIE_", drMovCasett["SERIE_"]);
                                    sSQL = "DELETE FROM CASETTES WHERE SERIE_ = @SERIE_";
                                    if (!EN.DB.Execute(sSQL))
                                    {
                                        throw new Exception("Error al Eliminar el Casette " + drMovCasett["SERIE_"].ToString());
                                    }
                                }
                            }
                        }

                        // After the cheque state is changed, this voucher's own cheque and stock
                        // movement rows are removed outright.
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        sSQL = "DELETE FROM MOVCHEQUES WHERE ASIENT_ = @ASIENT_";
                        if (!EN.DB.Execute(sSQL))
                        {
                            throw new Exception("Error al Eliminar los Movimientos de Cheques");
                        }
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        sSQL = "DELETE FROM MOVSTOCKS WHERE ASIENT_ = @ASIENT_";
                        if (!EN.DB.Execute(sSQL))
                        {
                            throw new Exception("Error al Eliminar los Movimientos de Stocks");
                        }
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        // The same rule as Eliminar applies: vouchers paid by this one go back
                        // from cash to current account before their PAGOCONT_ rows are deleted.
                        // This binding also serves that delete.
                        if ((Com.DETALL_ == (int)EDetalles.FORMACION_DE_ASIENTOS))
                        {
                            MOVCONTABLES mcAnterior = new MOVCONTABLES(EN);
                            EN.DB.Query("SELECT MOVR.ASIENT_ FROM MOVCONTABLES MOVR WHERE MOVR.PAGOCONT_ = @ASIENT_ GROUP BY ASIENT_", dtMovStocks);
                            if (dtMovStocks.Rows.Count > 0)
                            {
                                foreach (DataRow dr in dtMovStocks.Rows)
                                {
                                    mcAnterior.ASIENT_ = FuncionesComunes.NNInt32(dr["ASIENT_"]);
                                    if (mcAnterior.Validar())
                                    {
                                        if(mcAnterior.FORPAG_ == (int)FuncionesComunes.EForPagos.fpContado)
                                        {
                                            mcAnterior.FORPAG_ = FuncionesComunes.NNInt16(FuncionesComunes.EForPagos.fpCtaCte);
                                            if (!mcAnterior.Modificar())
                                            {
                                                throw new Exception("Error al Intentar Volver a la Forma de Pago " + FuncionesComunes.EForPagos.fpCtaCte.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                            mcAnterior = null;
                        }
                        sSQL = "DELETE FROM MOVCONTABLES  WHERE PAGOCONT_ = @ASIENT_";
                        if (!EN.DB.Execute(sSQL))
                        {
                            throw new Exception("Error al Eliminar los Pagos Asociados");
                        }
                    }

                    // This step and those after it run for every voided voucher, whichever branch
                    // was taken above.
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCONTABLES  WHERE LINKCONT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Eliminar los Pagos Asociados");
                    }

                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    // The GetFuncionCompras check brackets the deletion of ledger and
                    // compound-entry lines, exactly as in Eliminar.
                    sSQL = EN.GetFuncionCompras() + " AS i";
                    sRetVal = EN.DB.GetString(sSQL);
                    if (!string.IsNullOrEmpty(sRetVal))
                    {
                        throw new Exception("Error al Eliminar el Asiento Contable " + sRetVal + ". Póngase en contacto con el Soporte");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    if (!EN.DB.Execute("DELETE FROM ASIENTOS WHERE ASIENT_ = @ASIENT_"))
                    {
                        throw new Exception("Error al Intentar Eliminar el Detalle del Asiento");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    if (!EN.DB.Execute("DELETE FROM ASICOMPU WHERE ASIENT_ = @ASIENT_"))
                    {
                        throw new Exception("Error al Intentar Eliminar el Detalle del Asiento de Partidas Compuestas");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = EN.GetFuncionCompras() + " AS i";
                    sRetVal = EN.DB.GetString(sSQL);
                    if (!string.IsNullOrEmpty(sRetVal))
                    {
                        throw new Exception("Error al Eliminar el Asiento Contable " + sRetVal + ". Póngase en contacto con el Soporte");
                    }
                    EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                    sSQL = "DELETE FROM MOVCONTABLES_DOC WHERE ASIENT_ = @ASIENT_";
                    if (!EN.DB.Execute(sSQL))
                    {
                        throw new Exception("Error al Intentar Eliminar los Documentos del Asiento");
                    }

                    // For opening vouchers that do not affect stock (AFESTK_ false), the stock
                    // detail is dropped and the remaining stock of each article is re-checked.
                    if (Com.TIPO_ == (int)EIniFiMov.INICIAL && !Com.AFESTK_)
                    {
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        DataTable dtMovStk = new DataTable();
                        // The articles come from this voucher's MOVSTOCKS rows. When the first
                        // branch has already deleted those rows, the list is empty and the check
                        // loop does nothing.
                        EN.DB.Query("SELECT MOVSTOCK.ARTICU_ FROM MOVSTOCKS AS MOVSTOCK WHERE(MOVSTOCK.ASIENT_ = @ASIENT_) GROUP BY MOVSTOCK.ARTICU_",dtMovStk);
                        sSQL = "DELETE FROM MOVSTOCKS_DET WHERE ASIENT_ = @ASIENT_";
                        if (!EN.DB.Execute(sSQL))
                        {
                            throw new Exception("Error Al Eliminar datos en la tabla MOVSTOCKS_DET");
                        }
                        decimal nSTK = decimal.Zero;
                        if(dtMovStk.Rows.Count > 0)
                        {
                            foreach(DataRow dr in dtMovStk.Rows)
                            {
                                EN.DB.AddParameter("@ARTICU_", dr["ARTICU_"]);
                                // Stock outside 0 to 1 aborts; for example a summed quantity of 2
                                // throws, and the message shows the value.
                                nSTK = (decimal)EN.DB.GetNumber("SELECT COALESCE(SUM(CANTIDA_ * SIGNO_STK),0) FROM MOVSTOCKS WHERE ARTICU_ = @ARTICU_");
                                if (nSTK < 0 || nSTK > 1)
                                {
                                    throw new Exception("Stock Inválido para el Artículo " + nSTK.ToString());
                                }
                            }
                        }
                        dtMovStk = null;
                    }

                    // Saves the header with its void date instead of deleting it, which is the
                    // main difference from Eliminar.
                    if (!CompHepLocal.Cab.Modificar())
                    {
                        throw new Exception("Error al Intentar Anular el Comprobante");
                    }
                    // An imported copy, found through IMPORT_ASI and MEMO1_, is voided recursively
                    // with the same void date.
                    if (EN.SetearParametro("IMPORT_ASI"))
                    {
                        EN.DB.AddParameter("@MEMO1_", EN.Parametro.MEMO1_);
                        EN.DB.AddParameter("@ASIENT_", CompHepLocal.Cab.ASIENT_);
                        int hasiento = EN.DB.GetNumber("SELECT ASIENT_ FROM MOVCONTABLES WHERE (COMPRO_ = @MEMO1_) AND (CODCLI_ = @ASIENT_)");
                        if ((hasiento != 0))
                        {
                            if (!this.Anular(hasiento, CompHepLocal.Cab.FECANU_))
                            {
                                throw new Exception("Error al Intentar Anular el Asiento Original del Comprobante");
                            }
                        }
                    }

                    EN.GraboTran(CompHepLocal.Com.TABLA_, "ANULACION", CompHepLocal.Asi.ASIDEP_, CompHepLocal.Asi.NUMERO_, CompHepLocal.Com.CODIGO_,
                        FuncionesComunes.NNInt16(CompHepLocal.EsPresupuesto ? 1 : 2), CompHepLocal.Asi.CONCEP_.Trim(), CompHepLocal.PtoVta, CompHepLocal.Cta.ZONA_);
                    // DateTime.FromBinary(0) equals the default DateTime, so a void with no date
                    // is logged as ANULAR and a dated void as ELIMINACION.
                    if (CompHepLocal.Cab.FECANU_ == DateTime.FromBinary(0))
                    {
                        CompHepLocal.UseCase = "ANULAR";
                    }
                    else
                    {
                        CompHepLocal.UseCase = "ELIMINACION";
                    }
                    sRetVal = CompHepLocal.Cab.COMPRO_ + " " + CompHepLocal.Com.LABEL_ + " " + CompHepLocal.NroComMostrar + " " + CompHepLocal.Cab.TITULA_ + " " + CompHepLocal.Cab.OBSERV_
                        + " Turno Caja N° " + CompHepLocal.TurnoCaja.ToString() + " Caja " + CompHepLocal.Caja.NOMBRE_ + " Total " + CompHepLocal.Cab.TOTAL_.ToString();
                    // The log is written under the use case chosen above, still inside the
                    // transaction that commits next.
                    EN.GrabarLog(CompHepLocal.UseCase, sRetVal, CompHepLocal.Cab.ASIENT_, "Eliminar");
                    EN.DB.FinTransaccion();
                    return true;

                }
            }
            catch (Exception ex)
            {
                // Any failure undoes all deletes and updates made in this call, then rethrows.
                EN.DB.RollbackTransaccion();
                throw ex;
            }
        }

        /// <summary>
        /// Convenience overload that calls the ref overload and discards the returned message text.
        /// </summary>
        public bool GrabarRechazoCheque(BEComproCon ComproHelperCom)
        {
            string rto = "";
            return GrabarRechazoCheque(ComproHelperCom, ref rto);
        }

        /// <summary>
        /// Parameterless form that passes null for the helper and discards the message text.
        /// </summary>
        public bool GrabarRechazoCheque()
        {
            string rto = "";
            return GrabarRechazoCheque(null, ref rto);
        }
    }
}
