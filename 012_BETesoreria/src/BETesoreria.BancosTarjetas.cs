/*
 * Runs treasury operations against the shared Environment. It deletes a bank movement together
 * with its counter-movement and accounting entry, builds bank-ledger and reconciliation queries
 * from filter dictionaries, and totals reconciliation amounts. It also looks up exchange rates,
 * modifies and deletes card coupons and their movements, and calls a remote payment gateway. Most
 * methods use Environment.DB's shared parameter collection in the same order: clear it, add named
 * parameters, then run one query. Write operations open a transaction with InicioTransaccion,
 * commit with FinTransaccion only after every step has succeeded, and roll back before rethrowing
 * when any step throws. Filter-driven queries read known keys from a dictionary, ignore any other
 * key, and keep a default for each key that is absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SylaVel;
using Comunes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        #region Modulo Caja y Bancos
        /// <summary>
        /// Deletes in a fixed order inside one transaction: the bank movement, its counter-movement
        /// when there is one, the entry's detail lines, and finally the entry header whose number
        /// is taken from MovBanco.ASIENT_. The method either returns true or throws, because each
        /// failure becomes an exception that rolls back every deletion already done.
        /// </summary>
        public bool EliminarMovBanco(ref MOVBANCOS MovBanco, ref MOVBANCOS ContraMov, ref string strErr)
        {
            // The entry object is created before the transaction begins, but its NUMERO_ is set
            // only after both movement deletions have succeeded.
            ASIENTOS Asi = new ASIENTOS(Environment);
            try
            {
                Environment.DB.InicioTransaccion();
                if (!MovBanco.Eliminar("", false, ref strErr))
                {
                    throw new Exception("Error al eliminar el movimiento." + strErr);
                }
                // A counter-movement is deleted only when its NUMERO_ is positive, so a ContraMov
                // with NUMERO_ 0 is skipped.
                if (ContraMov.NUMERO_ > 0)
                {
                    if (!ContraMov.Eliminar("", false, ref strErr))
                    {
                        throw new Exception("Error al eliminar el movimiento." + strErr);
                    }
                }
                Asi.NUMERO_ = MovBanco.ASIENT_;
                DETASIENTOS D = new DETASIENTOS(Environment);
                D.dt = new DataTable();
                // The shared parameters are cleared, and @NUMERO_ is added with the entry number,
                // immediately before the detail lines are deleted.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@NUMERO_", Asi.NUMERO_);
                if (!D.Eliminar("", false, ref strErr))
                {
                    // An error text containing "NOT FOUND" is reported as a locked record instead
                    // of being passed through as a generic detail-deletion error.
                    if (strErr.Contains("NOT FOUND"))
                    {
                        throw new Exception("No se pudo eliminar el detalle de asiento. Registro bloqueado.");
                    }
                    else
                    {
                        throw new Exception("Error al eliminar el detalle del asiento." + strErr);
                    }
                }
                // The entry must pass Validar before its header is deleted; a failure here also
                // rolls back the movement and detail deletions made earlier.
                if (!Asi.Validar())
                {
                    throw new Exception("Error al validar el asiento.");
                }
                if (!Asi.Eliminar("", false, ref strErr))
                {
                    throw new Exception("Error al eliminar el asiento." + strErr);
                }
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception ex)
            {
                // strErr is overwritten with the final message so the caller can read it, the
                // transaction is rolled back, and the exception is rethrown to the caller.
                strErr = ex.Message;
                Environment.DB.RollbackTransaccion();
                throw ex;
            }

        }

        /// <summary>
        /// Builds one SQL text around the FGETCONVERSIONMONEDA function. It sums debit and credit
        /// per entry line, joins the conciliation numbers and a count of active counter-movements,
        /// and then filters by bank account, entry number, user mask, voucher type and annulled
        /// state.
        /// </summary>
        public DataTable ConsultarLibroBanco(Dictionary<string, object> dicFiltros, int tipFec, int nroAsi, bool contaPresu, bool tConta)
        {
            try
            {
                DataTable Dt;
                int nroCueBco = 0;
                string tipComp = "";
                int desAsi = 0;
                // -1 means no entry range was requested; the range arguments are added to the
                // function call only when HASASI supplies some other value.
                int hasAsi = -1;
                int ordRes = 0;
                bool incAnu = false;
                bool incSon = false;
                string fecDes = "";
                string fecHas = "";
                bool bIncSal = false;
                foreach (string strCampo in dicFiltros.Keys)
                {
                    switch (strCampo)
                    {
                        case "INCSAL":
                            bIncSal = Comunes.FuncionesComunes.NNBoolean(dicFiltros[strCampo]);
                            break;
                        case "NROCUE":
                            nroCueBco = Comunes.FuncionesComunes.NNInt16(dicFiltros[strCampo]);
                            break;
                        case "TIPCOM":
                            tipComp = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                            break;
                        case "DESASI":
                            desAsi = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "SALINI":
                            Comunes.FuncionesComunes.NNDecimal(dicFiltros[strCampo]);
                            break;
                        case "HASASI":
                            hasAsi = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "ORDRES":
                            ordRes = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "INCANU":
                            incAnu = Comunes.FuncionesComunes.NNBoolean(dicFiltros[strCampo]);
                            break;
                        case "INCSON":
                            incSon = Comunes.FuncionesComunes.NNBoolean(dicFiltros[strCampo]);
                            break;
                        case "FECDES":
                            // Each date is formatted as year, month and day in eight digits and
                            // wrapped in single quotes, so it can be spliced into the function
                            // call as a literal instead of being sent as a parameter.
                            fecDes = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                            break;
                        case "FECHAS":
                            fecHas = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                            break;
                    }
                }


                // When balances are requested and no account was given, the first NROCUE read from
                // BANCOS is used; if BANCOS returns no row the value stays 0, and the WHERE clause
                // then accepts every account through @NROCUEBCO = 0.
                if (bIncSal && nroCueBco == 0)
                {
                    DataTable dtBan = Environment.Query("SELECT TOP 1 NROCUE FROM BANCOS");
                    if (dtBan != null && dtBan.Rows.Count > 0)
                    {
                        nroCueBco = Comunes.FuncionesComunes.NNInt16(dtBan.Rows[0]["NROCUE"]);
                    }
                }
                string strSQL = "";
                string strSQLFA = "";
                // This tail closes the inner subquery, groups the converted amounts per entry
                // line, and joins CONTRA. CONTRA counts the MOVBANCOS rows that are neither
                // deleted nor annulled for each counter entry, which exposes how many
                // counter-movements point at an entry.
                strSQLFA = ") Balance " +
                        "GROUP BY ASIENT_, REGLON_, FECHA_, COMPRO_, CUENTAS, CUENTAS_ID, ANUAS_, NROCUE, INDCONFECHA_, INDCONASI_ ) Asiento LEFT OUTER JOIN (SELECT DISTINCT NUMINNCON_, NUMERO_ FROM CONCILIACION) CONCIL ON CONCIL.NUMINNCON_ = Asiento.ASIENT_ LEFT JOIN (SELECT DISTINCT ASIENTO_CONTRA_, COUNT(NUMERO_) AS NUMERO_ FROM MOVBANCOS WHERE MOVBANCOS.INDBORRADO_ = 0 AND MOVBANCOS.INDANULADO_ = 0  GROUP BY ASIENTO_CONTRA_) CONTRA ON Asiento.ASIENT_ = CONTRA.ASIENTO_CONTRA_ WHERE (Asiento.NROCUE2 = @NROCUEBCO OR @NROCUEBCO = 0)";
                // The date arguments are used only when tipFec is not -1 and the date was
                // supplied; otherwise NULL is passed. The third argument is 1 for INCANU,
                // otherwise -1 for INCSON, otherwise 0, so INCANU wins when both are set. Users
                // who are not root are limited by GetPositiveMask. Rows with ANUAS_ other than 0
                // appear only when contaPresu and tConta are both true.
                strSQL = "SELECT Asiento.*, CONTRA.NUMERO_ AS CONTRA FROM (SELECT ASIENT_, REGLON_, dbo.strfecha(FECHA_) AS FECHA_EN, FECHA_, COMPRO_, CUENTAS, CUENTAS_ID, SUM(DOLARESDEBE_) AS DOLARESDEBE_, SUM(DOLARESHABER_) AS DOLARESHABER_, " +
                         "SUM(PESOSDEBE_) AS PESOSDEBE_, SUM(PESOSHABER_) AS PESOSHABER_, ANUAS_, NROCUE AS NROCUE2, INDCONFECHA_, INDCONASI_ FROM (" +
                         "SELECT MC.ASIENT_, MC.REGLON_, ASIENTOS.FECHA_, ASIENTOS.COMPRO_, CUENTAS.CUENTAS, CUENTAS.CUENTAS_ID, MC.DOLARESDEBE_,MC.DOLARESHABER_, MC.PESOSDEBE_,MC.PESOSHABER_, " +
                         "ANUAS_, NROCUE, INDCONFECHA_, INDCONASI_ FROM [dbo].[FGETCONVERSIONMONEDA](" +
                         FuncionesComunes.NNString(FuncionesComunes.IIf((tipFec != -1 && !string.IsNullOrEmpty(fecDes)), fecDes, "NULL")) + ", " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf((tipFec != -1 && !string.IsNullOrEmpty(fecHas)), fecHas, "NULL")) + ", " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(incAnu, "1", FuncionesComunes.IIf(incSon, "-1", "0"))) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf((hasAsi != -1), ", @DESASI", "")) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf((hasAsi != -1), ", @HASASI", "")) +
                         ") MC INNER JOIN ASIENTOS ON MC.ASIENT_ = ASIENTOS.NUMERO_ LEFT OUTER JOIN CUENTAS ON MC.CUENTAS_ID=CUENTAS.C_ID " + strSQLFA +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(nroAsi != 0, " AND (Asiento.ASIENT_ = @ASIENTO OR CONCIL.NUMINNCON_ = @ASIENTO)", "")) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(Environment.Usuario.ESROOT_, "", " AND dbo.GetPositiveMask(Asiento.INDCONFECHA_ | Asiento.INDCONASI_, Asiento.CUENTAS_ID ) = 1")) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(tipComp), " AND Asiento.COMPRO_ = @TIPCOM", "")) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(contaPresu & tConta, "", " AND Asiento.ANUAS_ = 0"));

                // The parameters are added after the text has been built and just before the query
                // runs, so none of them can be cleared by an earlier step in this method.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@NROCUEBCO", nroCueBco);
                Environment.DB.AddParameter("@TIPFEC", tipFec);
                Environment.DB.AddParameter("@DESASI", desAsi);
                Environment.DB.AddParameter("@HASASI", hasAsi);
                Environment.DB.AddParameter("@ORDRES", ordRes);
                Environment.DB.AddParameter("@ASIENTO", nroAsi);
                Environment.DB.AddParameter("@TIPCOM", tipComp);
                Dt = Environment.Query(strSQL);
                return Dt;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception under a fixed message.
                throw new Exception("Error al consultar el libro de banco.", ex);
            }

        }

        /// <summary>
        /// Reads the dbo.ConsultarConciliacionBancaria function for the account given in LUGAR_,
        /// then narrows its rows with optional text, beneficiary and type conditions added after
        /// WHERE 1 = 1.
        /// </summary>
        public DataTable ConsultarConciliacionBancaria(Dictionary<string, object> dicFiltros)
        {
            DataTable Dt = new DataTable();
            string ctaCor = "";
            string fecDes = "";
            string fecHas = "";
            bool incConcil = false;
            string TipEstado_ = "";
            string fecDes2 = "";
            string fecHas2 = "";
            bool incAnul = false;
            string beneSearch = "";
            string strSearch = "";

            // INCCON sets this to 1 and INCANU sets it to 2; INCANU is checked second, so it wins
            // when both are true.
            int indConta = 0; // 0=Todos, 1=Conciliados, 2=Anulados
            foreach (string strCampo in dicFiltros.Keys)
            {
                switch (strCampo)
                {
                    case "LUGAR_":
                        ctaCor = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                        break;
                    case "INCANU":
                        incAnul = Comunes.FuncionesComunes.NNBoolean(dicFiltros[strCampo]);
                        break;
                    case "FECDES":
                        // The four date keys become quoted eight-digit literals of year, month and
                        // day; an absent key leaves an empty string, which is later replaced by
                        // NULL.
                        fecDes = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                        break;
                    case "FECHAS":
                        fecHas = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                        break;
                    case "INCCON":
                        incConcil = Comunes.FuncionesComunes.NNBoolean(dicFiltros[strCampo]);
                        break;
                    case "TIPEST":
                        TipEstado_ = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                        break;
                    case "FECDE2":
                        fecDes2 = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                        break;
                    case "FECHA2":
                        fecHas2 = "'" + Comunes.FuncionesComunes.NNDateTime(dicFiltros[strCampo]).Date.ToString("yyyyMMdd") + "'";
                        break;
                    case "BENESE":
                        beneSearch = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                        break;
                    case "STRSEA":
                        strSearch = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                        break;
                }
            }


            try
            {
                // Despite its name, this string holds only extra WHERE conditions, each starting
                // with AND. That is why the query ends with WHERE 1 = 1 followed by this string.
                string orderBy = "";
                Environment.DB.ClearAllParameters();
                // An absent LUGAR_ sends an empty string as the account.
                Environment.DB.AddParameter("@CUENTAS_ID", ctaCor);

                if (!string.IsNullOrEmpty(strSearch))
                {
                    // The search text is wrapped in % on both sides, so it matches the reason
                    // anywhere inside MOTIVO_; the text itself travels as a parameter.
                    orderBy += "AND MOVBANCOS.MOTIVO_ LIKE '%' + @STRSEARCH + '%' ";

                    Environment.DB.AddParameter("@STRSEARCH", strSearch);
                }

                if (!string.IsNullOrEmpty(beneSearch))
                {
                    orderBy += "AND MOVBANCOS.BENEFI_ LIKE '%' + @BENEFICIARIO + '%' ";

                    Environment.DB.AddParameter("@BENEFICIARIO", beneSearch);
                }

                if (!string.IsNullOrEmpty(TipEstado_))
                {

                    orderBy += "AND MOVBANCOS.TIPO_ = @TIPEST ";

                    Environment.DB.AddParameter("@TIPEST", TipEstado_);
                }

                if (incConcil)
                {
                    indConta = 1;
                }
                if (incAnul)
                {
                    indConta = 2;
                }
                // Four date arguments are always passed, each either a quoted date literal or
                // NULL. A fifth argument of 1 or 2 is appended only when indConta is not 0, so the
                // all-movements case calls the function with four arguments after the account.
                string strSQL = "SELECT * FROM dbo.ConsultarConciliacionBancaria(@CUENTAS_ID, " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fecDes), fecDes, "NULL")) + ", " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fecHas), fecHas, "NULL")) + ", " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fecDes2), fecDes2, "NULL")) + ", " +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fecHas2), fecHas2, "NULL")) +
                         FuncionesComunes.NNString(FuncionesComunes.IIf(indConta == 1, ", 1", FuncionesComunes.IIf(indConta == 2, ", 2", ""))) +
                         ") MOVBANCOS WHERE 1 = 1 " + orderBy;
                Dt = Environment.Query(strSQL);
            }
            catch (Exception ex)
            {
                // Any query failure is wrapped under a fixed message, with the original kept as
                // the inner exception.
                throw new Exception("Error al consultar el detalle de los movimientos de la conciliación bancaria.", ex);
            }
            return Dt;
        }

        /// <summary>
        /// Returns the NUMERO_ of each MOVBANCOS row whose counter entry, line and account all
        /// equal the arguments; when nothing matches, the table has no rows.
        /// </summary>
        public DataTable ConsultarContraMovimientos(int asient, int reglon, int nroCue)
        {
            DataTable Dt;
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@ASIENT_", asient);
                Environment.DB.AddParameter("@REGLON_", reglon);
                Environment.DB.AddParameter("@NROCUE_", nroCue);
                string qry = "SELECT NUMERO_ AS CONTRA_ASIENTO_ FROM MOVBANCOS WHERE ASIENTO_CONTRA_ = @ASIENT_ AND REGLON_CONTRA_ = @REGLON_ AND NROCUE_CONTRA_ = @NROCUE_";
                Dt = Environment.Query(qry);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Dt;
        }

        public string ConsultarDiferenciaCambio()
        {
            // Reads DIFCAMBIO_ from PARAMETROS and returns it as text.
            return Environment.DB.GetString("SELECT DIFCAMBIO_ FROM PARAMETROS");
        }

        /// <summary>
        /// Fills four groups of count, debit, credit and balance. Con is what CONCILIACION already
        /// holds for the account, before FECDES when given. Aho holds the rows of dtConcil marked
        /// CONCILIAR. NoC holds the unmarked rows. Tot is Con plus Aho only, with NoC left out.
        /// Every balance is credit minus debit.
        /// </summary>
        public void CalcularTotalesConciliacion(Dictionary<string, object> dicFiltros, DataTable dtConcil, ref int CanCon, ref decimal DebCon, ref decimal HabCon, ref decimal SalCon, ref int CanAho, ref decimal DebAho, ref decimal HabAho, ref decimal SalAho, ref int CanNoC, ref decimal DebNoC, ref decimal HabNoC, ref decimal SalNoC, ref int CanTot, ref decimal DebTot, ref decimal HabTot, ref decimal SalTot)
        {
            DataTable Dt = new DataTable();
            string ctaCor = "";
            string fecDes = "";
            if (dicFiltros.ContainsKey("LUGAR_"))
            {
                ctaCor = Comunes.FuncionesComunes.NNString(dicFiltros["LUGAR_"]);
            }
            if (dicFiltros.ContainsKey("FECDES"))
            {
                // Unlike the query methods, the date here stays an unquoted eight-digit string and
                // is sent as a parameter.
                fecDes = Comunes.FuncionesComunes.NNDateTime(dicFiltros["FECDES"]).Date.ToString("yyyyMMdd");
            }
            try
            {
                string strSQL;
                if (!string.IsNullOrEmpty(fecDes))
                {
                    strSQL = "SELECT COUNT(*) AS CANTIDAD, ISNULL(SUM(DEBE_), 0) AS DEBE_, ISNULL(SUM(HABER_), 0) AS HABER_ FROM CONCILIACION WHERE CUENTAS_ID = @CUENTAS_ID AND FECHA_ < @FECDES";
                }
                else
                {
                    strSQL = "SELECT COUNT(*) AS CANTIDAD, ISNULL(SUM(DEBE_), 0) AS DEBE_, ISNULL(SUM(HABER_), 0) AS HABER_ FROM CONCILIACION WHERE CUENTAS_ID = @CUENTAS_ID";
                }
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@CUENTAS_ID", ctaCor);
                // @FECDES is added even when the query without a date condition is chosen; that
                // text does not reference it.
                Environment.DB.AddParameter("@FECDES", fecDes);
                Dt = Environment.Query(strSQL);
                // The Con values are assigned only when a row comes back; otherwise the caller's
                // values are left as they were.
                if (Dt.Rows.Count > 0)
                {
                    CanCon = Comunes.FuncionesComunes.NNInt32(Dt.Rows[0]["CANTIDAD"]);
                    DebCon = Comunes.FuncionesComunes.NNDecimal(Dt.Rows[0]["DEBE_"]);
                    HabCon = Comunes.FuncionesComunes.NNDecimal(Dt.Rows[0]["HABER_"]);
                    SalCon = HabCon - DebCon;
                }
                // The Aho and NoC counters are incremented on top of the values passed in, so the
                // caller must pass them at zero to get the totals of dtConcil alone.
                foreach (DataRow oRow_ in dtConcil.Rows)
                {
                    if (Comunes.FuncionesComunes.NNBoolean(oRow_["CONCILIAR"]))
                    {
                        CanAho++;
                        DebAho += Comunes.FuncionesComunes.NNDecimal(oRow_["DEBE_"]);
                        HabAho += Comunes.FuncionesComunes.NNDecimal(oRow_["HABER_"]);
                    }
                    else
                    {
                        CanNoC++;
                        DebNoC += Comunes.FuncionesComunes.NNDecimal(oRow_["DEBE_"]);
                        HabNoC += Comunes.FuncionesComunes.NNDecimal(oRow_["HABER_"]);
                    }
                }
                SalAho = HabAho - DebAho;
                SalNoC = HabNoC - DebNoC;
                // Totals are summed before any rounding. For example, Con debit 100.004 and Aho
                // debit 50.004 give DebTot 150.008, which rounds to 150.01, while the rounded
                // parts show 100.00 and 50.00.
                CanTot = CanCon + CanAho;
                DebTot = DebCon + DebAho;
                HabTot = HabCon + HabAho;
                SalTot = SalCon + SalAho;
                // Every figure is rounded to two decimals only at the end.
                DebCon = Math.Round(DebCon, 2);
                DebAho = Math.Round(DebAho, 2);
                DebNoC = Math.Round(DebNoC, 2);
                DebTot = Math.Round(DebTot, 2);
                HabCon = Math.Round(HabCon, 2);
                HabAho = Math.Round(HabAho, 2);
                HabNoC = Math.Round(HabNoC, 2);
                HabTot = Math.Round(HabTot, 2);
                SalCon = Math.Round(SalCon, 2);
                SalAho = Math.Round(SalAho, 2);
                SalNoC = Math.Round(SalNoC, 2);
                SalTot = Math.Round(SalTot, 2);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al calcular los totales de la conciliación bancaria.", ex);
            }
        }

        #endregion


        /// <summary>
        /// Se obtiene la cotización de un día determinado.
        /// </summary>
        /// <param name="Moneda">Número de Moneda</param>
        /// <param name="Respecto">Número de Moneda Respecto de la primera.</param>
        /// <param name="Fecha">Fecha a Obtener la cotización</param>
        /// <returns>Monto de la Cotización</returns>
        public decimal ObtenerTasa(int Moneda, int Respecto = 1, DateTime Fecha = default(DateTime))
        {
            // Returns 1 at once, without querying, when both currencies are the same. A default
            // Fecha means the server date. The rate is first read from the DETMONEDA period whose
            // FECHAD_ to FECHAH_ range covers the date.
            decimal Tasa_;
            try
            {
                if (Moneda == Respecto) return 1;
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@MONEND_DE", Moneda);
                Environment.DB.AddParameter("@MONEND_A", Respecto);
                Environment.DB.AddParameter("@FECHA_", ((Fecha == default(DateTime)) ? Environment.DB.FechaServer() : Fecha));
                Tasa_ = Environment.DB.GetDecimal("SELECT ENDCOICIONES_ AS COTIZACION_ FROM DETMONEDA WHERE (MONEND_DE = @MONEND_DE) AND (MONEND_A = @MONEND_A) AND (FECHAD_ <= @FECHA_) AND (FECHAH_ >= @FECHA_)");
                // When the dated lookup yields 0, the fallback reads COTIZACION_ of Moneda from
                // MONEDAS and inverts it; for example 4 becomes 0.25. This fallback does not
                // consider Respecto. When it also yields 0, the method returns 0, because the
                // division is skipped.
                if (Tasa_ == 0)
                {
                    Tasa_ = Environment.DB.GetDecimal("SELECT COTIZACION_ FROM MONEDAS WHERE (NROMON = @MONEND_DE)");
                    if (Tasa_ != 0)
                    {
                        Tasa_ = 1 / Tasa_;
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures are wrapped under a fixed message, with the original kept as the inner
                // exception.
                throw new Exception("Error al Obtener la Cotización.", ex);
            }

            return Tasa_;
        }
        #region Modulo Telebeneficios
        /// <summary>
        /// Permite Modificar los datos de un cupon
        /// </summary>
        /// <param name="Cup">El Objeto Cupon que la función modifica</param>
        /// <returns>True si no hubo errores</returns>
        public bool ModificarCupon(CUPONES Cup)
        {
            // Writes a log line and the coupon change inside one transaction. A false result from
            // Modificar is turned into an exception, so the method returns true or throws, and
            // always rolls back on failure.
            try
            {
                Environment.DB.InicioTransaccion();
                Environment.GrabarLog("CUPONES", "ModificarCupon : Tarjeta " + Cup.NUMTAR_, Cup.NUMINT_, "I");
                if (Cup.Modificar())
                {
                    Environment.DB.FinTransaccion();
                    return true;
                }
                else
                {
                    throw new Exception("Error al modificar la tarjeta");
                }

            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw ex;
            }

        }

        /// <summary>
        /// Permite eliminar un movimiento tarjeta
        /// </summary>
        /// <param name="MovCup">El objteo MOVCUPONES que se bora en la base de datos.</param>
        /// <returns> True si no hubo Errores</returns>
        public bool EliminarMovimientoTarjeta(MOVCUPONES MovCup)
        {
            // Deletes the coupon movement for one coupon and entry, then appends a correction note
            // to the matching entry detail line. Both statements run in one transaction, and a
            // success log line is written just before the commit.
            try
            {
                string SQL = null;
                Environment.DB.InicioTransaccion();
                // The row is selected by both NUMINT_ and ASIENT_, so movements of the same coupon
                // under other entries are kept.
                SQL = "DELETE FROM MOVCUPONES WHERE NUMINT_ = " + MovCup.NUMINT_.ToString() + " AND ASIENT_ = " + MovCup.ASIENT_.ToString();
                if (Environment.EjecutarQuery(SQL))
                {
                    //  Si hubo Error aqui disparo la excepcion, si está todo bien, en la posicion + 1 hay
                    // que poner los antiguos de la correccion
                    SQL = "UPDATE DETASIENTOS SET MEMO_CUENTA = CONCAT(MEMO_CUENTA,ISNULL((SELECT CONCAT('.Corrección: ',CTAX.CUENTAS) FROM CUENTAS CTAX WHERE CTAX.C_ID = DETASIENTOS.CUENTAX_ANT),'')) WHERE NUMERO_ = " + MovCup.ASIENT_.ToString() + " AND REGLON_ = "
                              + MovCup.REGLON_.ToString() + " AND REGLON_<>" + (MovCup.REGLON_ + 1).ToString() + ";";
                    if (!(Environment.EjecutarQuery(SQL)))
                    {
                        throw new Exception("Error al consultar el Antiguo Asiento");
                    }
                }
                else
                {
                    throw new Exception("Error al Eliminar el Cupon");
                }
                Environment.GrabarLog("CUPONES", "Eliminar Asiento " + MovCup.ASIENT_.ToString() + " Reglón " + MovCup.REGLON_.ToString(), MovCup.NUMINT_, "I");
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                // After the rollback a failure log line is written, and a new exception carries
                // the original message as text only.
                Environment.GrabarLog("CUPONES", "Error al Eliminar Asiento " + MovCup.ASIENT_.ToString() + " Reglón " + MovCup.REGLON_.ToString(), MovCup.NUMINT_, "I");
                throw new Exception("Error al eliminar el cupon " + ex.Message);
            }
        }

        public DataTable ConsultarDetalleTarjetas(Dictionary<string, object> dicFiltros, bool ContaPresu, bool TConta, string OtroOrden = "")
        {
            try
            {
                int nroCaja = 0;
                int nroCli = 0;
                string Tipo = "";
                int desCup = 0;
                int hasCup = 0;
                string nroTar = "";
                int nroBtr = 0;
                int nroPla = 0;
                int desPla = 0;
                int hasPla = 0;
                string fecDes = "";
                string fecHas = "";
                foreach (string strCampo in dicFiltros.Keys)
                {
                    switch (strCampo)
                    {
                        case "NROCAJ":
                            nroCaja = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "FECDES":
                            // Dates here are kept as the strings the caller supplied and are sent
                            // as parameters without conversion.
                            fecDes = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                            break;
                        case "TIPO__":
                            // The type is uppercased before it is compared with CUPONES.TIPO_.
                            Tipo = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]).ToUpper();
                            break;
                        case "DESCUP":
                            desCup = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "HASCUP":
                            hasCup = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "NROTAR":
                            nroTar = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                            break;
                        case "FECHAS":
                            fecHas = Comunes.FuncionesComunes.NNString(dicFiltros[strCampo]);
                            break;
                        case "NRONIN":
                            nroCli = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "PLAHAS":
                            hasPla = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "NROBTR":
                            nroBtr = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "NROPLA":
                            nroPla = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                        case "PLADES":
                            desPla = Comunes.FuncionesComunes.NNInt32(dicFiltros[strCampo]);
                            break;
                    }
                }
                string strSQL = null;
                string strCampos = null;
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@NROCAJ", nroCaja);
                Environment.DB.AddParameter("@DESCUP", desCup);
                Environment.DB.AddParameter("@NROBTR", nroBtr);
                Environment.DB.AddParameter("@NROPLA", nroPla);
                Environment.DB.AddParameter("@PLADES", desPla);
                Environment.DB.AddParameter("@HASCUP", hasCup);
                Environment.DB.AddParameter("@PLAHAS", hasPla);
                Environment.DB.AddParameter("@NRONIN", nroCli);
                Environment.DB.AddParameter("@FECDES", fecDes);
                Environment.DB.AddParameter("@FECHAS", fecHas);
                Environment.DB.AddParameter("@NROTAR", nroTar);
                Environment.DB.AddParameter("@TIPO__", Tipo);
                // ANULAS_ is NULL when ContaPresu and TConta are both true, and -1 otherwise.
                strCampos = "SELECT ASIENTOS.FECHA_, CUPONES.NUMINT_, CUPONES.NRORES_, TELEBENEF.NRONIN_, CUPONES.NUMTAR_, CUPONES.DESCRI_, CUPONES.ARANCEL_, CUPONES.COSTO_, CUPONES.TASADES_, CUPONES.TASAVTA_, CUPONES.PLAZOS_, ASIENTOS.FECHA_CAJA_, CUPONES.TIPO_, CUPONES.FECHA_, CUPONES.FECHAENTRE_, CUPONES.FECHAADENT_, TELEBENEF.LOTE_ AS NROLOTE_, TELEBENEF.ESTADO_, TELEBENEF.FECHARES_, tr.FECHA_ AS FECHARECH_, TELEBENEF.NUMERO_ AS NROCOMP_, " + (FuncionesComunes.IIf(ContaPresu & TConta, "NULL", "-1")) + " AS ANULAS_ ";
                // The tr subquery collects the entries of movements with ARANCEL_ 0 and matches
                // them to the coupon's CODIB_, which supplies FECHARECH_. The card number is
                // compared with LIKE, so wildcards passed by the caller take effect.
                strSQL = " FROM TELEBENEF INNER JOIN CUPONES ON TELEBENEF.NROCUP_ = CUPONES.NUMINT_ LEFT OUTER JOIN MOVCUPONES ON MOVCUPONES.NUMINT_ = CUPONES.NUMINT_ LEFT OUTER JOIN ASIENTOS ON MOVCUPONES.ASIENT_ = ASIENTOS.NUMERO_ " +
                          "LEFT JOIN(SELECT DISTINCT ASIENTOS.NUMERO_, ASIENTOS.FECHA_ FROM MOVCUPONES INNER JOIN ASIENTOS ON MOVCUPONES.ASIENT_ = ASIENTOS.NUMERO_  where MOVCUPONES.ARANCEL_ = 0) tr ON tr.NUMERO_ = CUPONES.CODIB_ where((ISNULL(@DESCUP,0) = 0) or(CUPONES.NUMINT_ >= @DESCUP)) and((ISNULL(@HASCUP,0) = 0) or(CUPONES.NUMINT_ <= @HASCUP)) and((ISNULL(@NROBTR,0) = 0) or(CUPONES.CODIB_ = @NROBTR)) and((ISNULL(@NROPLA,0) = 0) or (CUPONES.PLAZOS_ = @NROPLA)) and((ISNULL(@NROCAJ,0) = 0) or (ASIENTOS.CA_JA_ = @NROCAJ)) and((ISNULL(@NRONIN,0) = 0) or (TELEBENEF.NRONIN_ = @NRONIN)) and((ISNULL(@PLADES,0) = 0) or(CUPONES.PLAZOS_ >= @PLADES)) " +
                          "and((ISNULL(@PLAHAS,0) = 0) or(CUPONES.PLAZOS_ <= @PLAHAS))" + (FuncionesComunes.IIf(!string.IsNullOrEmpty(fecDes), " AND ASIENTOS.FECHA_ >= @FECDES", "")) + (FuncionesComunes.IIf(!string.IsNullOrEmpty(fecHas), " AND ASIENTOS.FECHA_ <= @FECHAS", "")) +
                          (FuncionesComunes.IIf(!string.IsNullOrEmpty(nroTar), " AND CUPONES.NUMTAR_ LIKE @NROTAR", "")) + (FuncionesComunes.IIf(!string.IsNullOrEmpty(Tipo), " AND CUPONES.TIPO_ = @TIPO__", ""));
                // Without OtroOrden, rows are sorted by entry date and then coupon number;
                // otherwise OtroOrden is appended as it stands after ORDER BY.
                if (string.IsNullOrEmpty(OtroOrden))
                {
                    strSQL = strSQL + " ORDER BY ASIENTOS.FECHA_, CUPONES.NUMINT_";
                }
                else
                {
                    strSQL = strSQL + " ORDER BY " + OtroOrden;
                }
                return Environment.Query(strCampos + strSQL);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Esta función permite consultar los movimientos que tiene una
        /// determinada tarjeta.
        /// </summary>
        /// <param name="numInt">El numint de la tarjeta en cuestion.</param>
        /// <returns></returns>
        public DataTable ConsultarMovimientosTarjetas(int numInt)
        {
            string strSQL = "";
            // The INNER JOIN keeps only movements that have an entry, while plan, card bank and
            // term names come from LEFT joins and are NULL when missing. The coupon number, an
            // int, is concatenated into the text.
            strSQL = "SELECT MC.*, ASIENTOS.NUMERO_ as ASIENTOS , ASIENTOS.COMPRO_, dbo.StrFecha(ASIENTOS.FECHA_) as FECHA_, p.NOMBRE_ AS NOMPLA,b.NOMBRE_ AS NOMBTR, pl.NOMBRE_ AS NOMPLAZO FROM MOVCUPONES AS MC INNER JOIN ASIENTOS ON MC.ASIENT_ = ASIENTOS.NUMERO_ LEFT OUTER JOIN PLANES p ON p.NUMPLAN=MC.PLANP_ LEFT OUTER JOIN BANTAR b ON b.NROBTR=MC.CODIB_ LEFT OUTER JOIN PLAZOS pl ON pl.NPLAZ=MC.PLAZCP_  WHERE NUMINT_ = " + numInt;
            return Environment.Query(strSQL);
        }

        public DataTable ConsultarCuponesLiquidados(int asi)
        {
            string strSQL = "";
            // Links each LIQUIDA row to its coupons through LIQUICUP, matching entry and line
            // pairs on both sides, and returns the coupon data with ASUM_CASA_ for one liquidation
            // entry.
            strSQL = "SELECT CU.NUMINT_,CU.DESCRI_,CU.NUMTAR_,LIQUIDA.ASUM_CASA_ FROM LIQUIDA JOIN LIQUICUP ON LIQUIDA.NROASI_=LIQUICUP.NROASI_ AND LIQUIDA.REGLON_=LIQUICUP.REGLON_ JOIN CUPONES CU ON CU.NUMINT_=LIQUICUP.NUMINT_ AND CU.NROASI_=LIQUICUP.NROASICUP_ AND CU.REGLON_=LIQUICUP.REGLCUP_ WHERE LIQUIDA.NROASI_ = @ASIENT";
            Environment.DB.AddParameter("@ASIENT", asi);
            return Environment.Query(strSQL);
        }

        public bool ProbarConexionPayU()
        {
            // Sends a ping request object, made of no headers, a partial service path, the API
            // method and fixed test data, to PayUTestURL through PeticionHttp. It returns true
            // only when the response code is SUCCESS; any other code gives false, and failures are
            // wrapped.
            bool bProbar = false;
            var Peticion = new { headers = false, urlPartial = "/payments-api/4.0/service.cgi", metodoAPI = "API_PING", jsonData = new { name = "test", value = "test" } };
            try
            {
                JObject objResult_ = Environment.PeticionHttp(PayUTestURL, "POST", Peticion);
                if (FuncionesComunes.NNString(objResult_["code"]) == "SUCCESS")
                {
                    bProbar = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error al probar conexión con PayU", ex);
            }
            return bProbar;
        }

        public DataTable ConsultarMetodosPagoPayU()
        {
            // The result always has the id and name columns, even when the gateway does not answer
            // SUCCESS and no row is added.
            DataTable Dt = new DataTable();
            Dt.Columns.Add("id");
            Dt.Columns.Add("name");

            var Peticion = new { headers = false, urlPartial = "/payments-api/4.0/service.cgi", metodoAPI = "GET_ALL_PAYMENT_METHODS", jsonData = new { name = "test", value = "test" } };
            try
            {
                JObject objResult_ = Environment.PeticionHttp(PayUTestURL, "POST", Peticion);
                if (FuncionesComunes.NNString(objResult_["code"]) == "SUCCESS")
                {
                    foreach (JObject objMet_ in (JArray)objResult_["paymentMethods"])
                    {
                        // Only payment methods whose type is CARD are copied into the table.
                        if (FuncionesComunes.NNString(objMet_["type"]) == "CARD")
                        {
                            DataRow oRow_ = Dt.NewRow();
                            oRow_["id"] = objMet_["id"];
                            oRow_["name"] = objMet_["name"];
                            Dt.Rows.Add(oRow_);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error al obtener los metodos de pago de PayU", ex);
            }
            return Dt;
        }
        #endregion
    }

}
