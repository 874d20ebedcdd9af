/*
 * Closes a cash-box turn by splitting each counted amount between two accounting entries, and
 * reads boxes, turns and coupon totals from the database. TraspasarTotalesCaja loads the turn into
 * the shared MovCajas field. It queries the turn's cash, check and coupon movements twice, with
 * opposite flag pairs, and uses GetProporcionXMoneda to share each counted amount between the two
 * sets. It records up to two entries through GrabarTraspaso and saves the split back on the turn,
 * all in one transaction unless NoAtomico is set. The query methods build SQL from their arguments
 * or a criteria dictionary, bind named parameters on the shared Environment, return a DataTable
 * and wrap failures in a new exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SylaVel;
using Comunes;
using BE_Contabilidad;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        #region Traspasar totales de una caja a otra
        /// <summary>
        /// Realiza un traspaso de los totales de una caja a otra y realiza el cierre de la caja origen
        /// </summary>
        /// <param name="nroTurno"></param>
        /// <param name="nroCajaTrasp"></param>
        /// <param name="conArqueo"></param>
        /// <param name="cMoneda1"></param>
        /// <param name="cMoneda2"></param>
        /// <param name="cOtras"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public List<int> TraspasarTotalesCaja(int nroTurno, int nroCajaTrasp, bool conArqueo, decimal cMoneda1, decimal cMoneda2, decimal cOtras, ref string strErr)
        {
            // strErr is reset first, so a caller reading it after a clean run sees an empty
            // string; only MovCajas.Modificar writes into it further down.
            strErr = "";
            // Collects the numbers of the entries actually recorded, in order: the totals entry
            // first, then the differences entry. Either is left out when its detail table comes
            // back null or empty, so the list holds zero, one or two numbers.
            List<int> Lasientos = new List<int>();
            try
            {
                // Scratch value reused by both cash loops for the adjusted amount of the row being
                // processed.
                decimal mone1x1;
                int nroAsi = 0;

                // The transaction is opened only when this object is not running non-atomically.
                // The commit and the rollback below test the same flag, so a caller that already
                // owns a transaction keeps control of it.
                if (!NoAtomico)
                {
                    //Iniciar una transaccion
                    this.Environment.DB.InicioTransaccion();
                }

                //Cargo el registro anterior
                MovCajas = new MOVCAJAS(Environment);
                // The turn number is the key of the MOVCAJAS record. Validar must succeed before
                // anything is recorded, because the same object is modified and saved at the end.
                MovCajas.NROMOV_ = nroTurno;

                if (!MovCajas.Validar())
                {
                    // Thrown inside the try, so a turn that cannot be read also triggers the
                    // rollback below when this method opened the transaction.
                    throw new Exception("Error al realizar la lectura del turno");
                }

                // First set of movements, queried with the flag pair (true, false). Its cash rows
                // feed the first entry and the numerator of the proportions.
                DataTable dtEfectivo1 = ConsultarMovEfectivoPorTurno(nroTurno, true, false);
                DataTable dtCheques1 = ConsultarMovChequesPorTurno(nroTurno, true, false);
                DataTable dtCupones1 = ConsultarMovCuponesPorTurno(nroTurno, true, false);

                // Second set, queried with the reversed flag pair (false, true). It feeds the
                // differences entry.
                DataTable dtEfectivo2 = ConsultarMovEfectivoPorTurno(nroTurno, false, true);
                DataTable dtCheques2 = ConsultarMovChequesPorTurno(nroTurno, false, true);
                DataTable dtCupones2 = ConsultarMovCuponesPorTurno(nroTurno, false, true);

                // One proportion each for currency 1, currency 2 and "other". The "other" share is
                // computed for currency number 3 only, but below it is applied to every cash row
                // whose currency is neither 1 nor 2.
                decimal pMone1x1, pMone2x1, pOtrasx1;
                // Each proportion is the first set's share of that currency's amount. For example,
                // 300 in the first set and 100 in the second give 0.75. A counted amount of 1000
                // in currency 1 then goes 750 to the first entry and 250 to the second.
                pMone1x1 = GetProporcionXMoneda(dtEfectivo1, dtEfectivo2, 1);
                pMone2x1 = GetProporcionXMoneda(dtEfectivo1, dtEfectivo2, 2);
                pOtrasx1 = GetProporcionXMoneda(dtEfectivo1, dtEfectivo2, 3);

                //Si hay cheques le cambio el signo a todos los registros
                if (dtCheques1.Rows.Count > 0)
                    foreach (DataRow rw in dtCheques1.Rows)
                        rw[InvDebCre] = 1;

                //Si hay cheques le cambio el signo a todos los registros
                if (dtCheques2.Rows.Count > 0)
                    foreach (DataRow rw in dtCheques2.Rows)
                        rw[InvDebCre] = 1;

                //Si hay cupones le cambio el signo a todos los registros
                if (dtCupones1.Rows.Count > 0)
                    foreach (DataRow rw in dtCupones1.Rows)
                        rw[InvDebCre] = 1;

                //Si hay cupones le cambio el signo a todos los registros
                if (dtCupones2.Rows.Count > 0)
                    foreach (DataRow rw in dtCupones2.Rows)
                        rw[InvDebCre] = 1;

                // Detail lines of the target box's accounts. Each cash row adds its adjusted
                // amount to the line whose CPTO_MONEDA matches the row's currency.
                DataTable dtDetAsi = ConsultarCtasCajaParaTraspaso(nroCajaTrasp, CB.Str(false));

                // First pass: each cash row of the first set is reduced by its rounded share of
                // the counted amount. The result goes into the row's IMPORTE column, which
                // CrearDetAsiTraspaso then receives.
                if (dtEfectivo1.Rows.Count > 0)
                    foreach (DataRow drEfe1 in dtEfectivo1.Rows)
                    {
                        // Currencies 1 and 2 start from the MON_IMPORTE column. Any other currency
                        // starts from IMPORTEBASE and uses the "other" counted amount cOtras.
                        switch (drEfe1[Const.MON_NROMON].NNInt32())
                        {
                            case 1:
                                // Rounding to 4 decimals here must match the rounding used for
                                // CMONE1_ further down, so the stored share equals what was
                                // deducted from the entry.
                                mone1x1 = drEfe1[Const.MON_IMPORTE].NNDecimal() - System.Math.Round(cMoneda1 * pMone1x1, 4);
                                break;
                            case 2:
                                mone1x1 = drEfe1[Const.MON_IMPORTE].NNDecimal() - System.Math.Round(cMoneda2 * pMone2x1, 4);
                                break;
                            default:
                                mone1x1 = drEfe1[IMPORTEBASE].NNDecimal() - System.Math.Round(cOtras * pOtrasx1, 4);
                                break;
                        }
                        // The adjusted amount overwrites IMPORTE on the cash row itself, so the
                        // DataTable passed to CrearDetAsiTraspaso carries the net value and not
                        // the raw one.
                        drEfe1[IMPORTE] = mone1x1;

                        // Only the first detail line with the same currency is increased, because
                        // of the break. If no line matches, the amount stays only on the cash row
                        // and is not added to any account line.
                        foreach (DataRow drTot in dtDetAsi.Rows)
                        {
                            if (drTot[CPTO_MONEDA].NNInt32() == drEfe1[Const.MON_NROMON].NNInt32())
                            {
                                drTot[IMPORTE] = drTot[IMPORTE].NNDecimal() + drEfe1[IMPORTE].NNDecimal();
                                break;
                            }
                        }
                    }

                // The detail table is built from the account lines plus the first set's cash,
                // checks and coupons. Its row count decides whether an entry is recorded at all.
                DataTable dtDetalleTotales = CrearDetAsiTraspaso(dtDetAsi, dtEfectivo1, dtCheques1, dtCupones1);

                //Grabar la asiento en circuito contable 
                if (dtDetalleTotales != null && dtDetalleTotales.Rows.Count > 0)
                {
                    // Recorded with the flag set to false and a totals description. The returned
                    // entry number is kept for the caller.
                    nroAsi = this.GrabarTraspaso(dtDetalleTotales, nroTurno, nroCajaTrasp, false, string.Format("Traspaso de totales del turno nro.: {0}, por cierre de caja.", nroTurno), 0, 0);
                    Lasientos.Add(nroAsi);
                }

                //Obtengo los movimientos de la caja
                dtDetAsi = ConsultarCtasCajaParaTraspaso(nroCajaTrasp, CB.Str(false));

                // Second pass, over a freshly queried set of account lines so the totals added in
                // the first pass are not counted again. Each cash row of the second set gains the
                // remainder of the counted amount, that is, the counted amount minus the rounded
                // share given to the first set.
                if (dtEfectivo2.Rows.Count > 0)
                    foreach (DataRow drEfe2 in dtEfectivo2.Rows)
                    {
                        switch (drEfe2[Const.MON_NROMON].NNInt32())
                        {
                            case 1:
                                // The remainder is the counted amount minus the same rounded share
                                // deducted in the first pass, so together the two shares add up
                                // exactly to cMoneda1. For example, 100 with a share of one third
                                // gives 33.3333 and 66.6667.
                                mone1x1 = drEfe2[Const.MON_IMPORTE].NNDecimal() + (cMoneda1 - System.Math.Round(cMoneda1 * pMone1x1, 4));
                                break;
                            case 2:
                                mone1x1 = drEfe2[Const.MON_IMPORTE].NNDecimal() + (cMoneda2 - System.Math.Round(cMoneda2 * pMone2x1, 4));
                                break;
                            default:
                                mone1x1 = drEfe2[IMPORTEBASE].NNDecimal() + (cOtras - System.Math.Round(cOtras * pOtrasx1, 4));
                                break;
                        }
                        // As in the first pass, the net amount replaces IMPORTE on the cash row
                        // before the detail table is built from it.
                        drEfe2[IMPORTE] = mone1x1;

                        foreach (DataRow drTot in dtDetAsi.Rows)
                        {
                            // Same first-match accumulation by currency as the first pass.
                            // Unmatched currencies add nothing to the account lines.
                            if (drTot[CPTO_MONEDA].NNInt32() == drEfe2[Const.MON_NROMON].NNInt32())
                            {
                                drTot[IMPORTE] = drTot[IMPORTE].NNDecimal() + drEfe2[IMPORTE].NNDecimal();
                                break;
                            }
                        }
                    }

                // The second detail table uses the second set of cash, checks and coupons, with
                // their InvDebCre column already set to 1 above.
                dtDetalleTotales = CrearDetAsiTraspaso(dtDetAsi, dtEfectivo2, dtCheques2, dtCupones2);

                //Grabar la asiento en circuito contable 
                if (dtDetalleTotales != null && dtDetalleTotales.Rows.Count > 0)
                {
                    // Recorded with the flag set to true and a differences description. It is
                    // appended after the totals entry when both exist.
                    nroAsi = this.GrabarTraspaso(dtDetalleTotales, nroTurno, nroCajaTrasp, true, string.Format("Traspaso de diferencias del turno nro.: {0}, por cierre de caja.", nroTurno), 0, 0);
                    Lasientos.Add(nroAsi);
                }

                // The caller's count flag is stored as 1 or 0 on the turn record.
                if (conArqueo)
                    MovCajas.ARQUEO_ = 1;
                else
                    MovCajas.ARQUEO_ = 0;

                // The turn keeps both halves of each split. The fields without X2 hold the rounded
                // share sent to the first entry, and the X2 fields hold the remainder sent to the
                // second. For example, 1000 at 0.75 stores 750 and 250.
                MovCajas.CMONE1_ = System.Math.Round(cMoneda1 * pMone1x1, 4);
                MovCajas.CMONE2_ = System.Math.Round(cMoneda2 * pMone2x1, 4);
                MovCajas.COTRAS_ = System.Math.Round(cOtras * pOtrasx1, 4);
                MovCajas.CMONE1X2_ = cMoneda1 - System.Math.Round(cMoneda1 * pMone1x1, 4);
                MovCajas.CMONE2X2_ = cMoneda2 - System.Math.Round(cMoneda2 * pMone2x1, 4);
                MovCajas.COTRASX2_ = cOtras - System.Math.Round(cOtras * pOtrasx1, 4);

                // Saving the turn is the last step. A failure here throws after both entries were
                // recorded, so the rollback must undo them when this method owns the transaction.
                if (!MovCajas.Modificar("N", ref strErr))
                {
                    throw new Exception("Error al modificar el movimiento, razón: " + strErr);
                }

                // The commit comes only after both entries and the turn update have succeeded.
                if (!NoAtomico)
                {
                    //Finalizar la transaccion
                    this.Environment.DB.FinTransaccion();
                }
            }
            catch (Exception ex)
            {
                // Any failure from the steps above ends here. The rollback is done only when the
                // transaction was opened by this method.
                if (!NoAtomico)
                {
                    //Hacer rollback en la transaccion
                    this.Environment.DB.RollbackTransaccion();
                }

                // The exception is rethrown, so callers see the original error and never get a
                // partial list of entries.
                throw ex;
            }
            return Lasientos;
        }

        /// <summary>
        /// Returns the share of the given currency held by the first table, as a/(a+b) of the
        /// amounts of the first matching row in each table. Zero means nothing goes to the first
        /// entry and one means everything does.
        /// </summary>
        private decimal GetProporcionXMoneda(DataTable dtEfectivo1, DataTable dtEfectivo2, int moneda = 1)
        {
            // With no first-set cash at all, the share is 0, so the whole counted amount falls to
            // the second entry.
            if (dtEfectivo1 == null || dtEfectivo1.Rows.Count == 0)
                return 0;

            decimal importe = 0;

            // Only the first row with the requested currency is used, because of the break. A
            // non-positive amount there returns 0 at once.
            foreach (DataRow dr in dtEfectivo1.Rows)
            {
                if (dr[Const.MON_NROMON].NNInt32() == moneda)
                {
                    if (dr[Const.MON_IMPORTE].NNDecimal() <= 0)
                        return 0;

                    importe = dr[Const.MON_IMPORTE].NNDecimal();
                    break;
                }
            }

            // Also covers the currency being absent from the first table, since importe then stays
            // 0.
            if (importe == 0)
                return 0;

            // A first-set amount with no second-set cash gives the whole counted amount to the
            // first entry.
            if (dtEfectivo2 == null || dtEfectivo2.Rows.Count == 0)
                return 1;

            decimal importe2 = 0;
            // The first matching row decides again. A non-positive amount, or no match at all,
            // gives a share of 1.
            foreach (DataRow dr2 in dtEfectivo2.Rows)
            {
                if (dr2[Const.MON_NROMON].NNInt32() == moneda)
                {
                    if (dr2[Const.MON_IMPORTE].NNDecimal() <= 0)
                        return 1;

                    importe2 = dr2[Const.MON_IMPORTE].NNDecimal();
                    break;
                }
            }

            if (importe2 == 0)
                return 1;

            // Equivalent to importe/(importe+importe2). Example with 300 and 100: 100/400 = 0.25,
            // times 300 = 75, divided by 100 = 0.75. Both amounts are positive here, so the
            // divisor is never zero.
            return (100 / (importe + importe2) * importe) / 100;
        }
        #endregion

        #region Consultar totales de una caja
        /// <summary>
        /// Trae el total en cupones manuales firmados a ingresar por caja para un turno
        /// </summary>
        /// <param name="turnoCaja"></param>
        /// <returns></returns>
        public decimal ConsultarTotalCuponesManualesEnTurno(int turnoCaja)
        {
            // Sums coupon amounts for the turn. It links the turn to its day through NRODIA_ and
            // matches coupons by the day's user, send date and send time together. It keeps only
            // manual coupons with a positive user and a send date after the minimum SQL date.
            string sql = @"SELECT SUM(CUPONES.IMPORTE) FROM NROCAJAS NROCAJAS
                          INNER JOIN DIACAJAS DIACAJAS ON NROCAJAS.NRODIA_=DIACAJAS.NRODIA_
                          INNER JOIN CUPONES ON DIACAJAS.USUARIO_=CUPONES.USUARIO_ AND DIACAJAS.FENVIO_=CUPONES.FENVIO_ 
                          AND DIACAJAS.HENVIO_=CUPONES.HENVIO_
                          WHERE NROCAJAS.NROMOV_=@NROMOV_
                          AND CUPONES.ESMANUAL_=" + CB.True() +
                        @" AND CUPONES.USUARIO_ > 0
                          AND CUPONES.FENVIO_ > '" + Environment.FechaMinimaSQL + @"'";
            // The turn number is bound as a named parameter, while the manual flag and the minimum
            // date are written into the SQL text.
            this.Environment.AddParameter("NROMOV_", turnoCaja);
            return Environment.GetDecimal(sql);
        }

        /// <summary>
        /// Trae el total de los cupones integrados firmados a ingresar por caja para un turno
        /// </summary>
        /// <param name="turnoCaja"></param>
        /// <returns></returns>
        public decimal ConsultarTotalCuponesIntegradosEnTurno(int turnoCaja)
        {
            // Same join and filters as the manual total, except ESMANUAL_ must be false, so the
            // two totals split the coupons of a turn between them.
            string sql = @"SELECT SUM(CUPONES.IMPORTE) FROM NROCAJAS NROCAJAS
                          INNER JOIN DIACAJAS DIACAJAS ON NROCAJAS.NRODIA_=DIACAJAS.NRODIA_
                          INNER JOIN CUPONES ON DIACAJAS.USUARIO_=CUPONES.USUARIO_ AND DIACAJAS.FENVIO_=CUPONES.FENVIO_ 
                          AND DIACAJAS.HENVIO_=CUPONES.HENVIO_
                          WHERE NROCAJAS.NROMOV_=@NROMOV_
                          AND CUPONES.ESMANUAL_=" + CB.False() +
                        @" AND CUPONES.USUARIO_ > 0
                          AND CUPONES.FENVIO_ > '" + Environment.FechaMinimaSQL + @"'";
            // Bound the same way as the manual total, through Environment.AddParameter.
            this.Environment.AddParameter("NROMOV_", turnoCaja);
            return Environment.GetDecimal(sql);
        }

        /// <summary>
        /// Trae el total de cupones de mercado pago a ingresar por caja para un turno
        /// </summary>
        /// <param name="turnoCaja"></param>
        /// <returns></returns>
        public decimal ConsultarTotalMercadoPagoEnTurno(int turnoCaja)
        {
            // Same day-to-turn join as the coupon totals, but over MERCADOPAGO and with no manual,
            // user or date filters.
            string sql = @"SELECT SUM(MERCADOPAGO.IMPORTE) FROM NROCAJAS NROCAJAS
                          INNER JOIN DIACAJAS DIACAJAS ON NROCAJAS.NRODIA_=DIACAJAS.NRODIA_
                          INNER JOIN MERCADOPAGO ON DIACAJAS.USUARIO_=MERCADOPAGO.USUARIO_ 
                          AND DIACAJAS.FENVIO_=MERCADOPAGO.FENVIO_ AND DIACAJAS.HENVIO_=MERCADOPAGO.HENVIO_
                          WHERE NROCAJAS.NROMOV_=@NROMOV_";
            // NROMOV_ is bound as a named parameter and GetDecimal runs the query.
            this.Environment.AddParameter("NROMOV_", turnoCaja);
            return Environment.GetDecimal(sql);
        }
        #endregion

        #region Consultar Cajas -Estadistica-
        /// <summary>
        /// Every criteria key is optional here. A missing key falls back to a default: the minimum
        /// date for the start, the current time for the end, and 0 for box numbers, entry number
        /// and model.
        /// </summary>
        public DataTable ConsultarCajas(Dictionary<string, object> criterios)
        {
            DataTable dt = new DataTable();
            string strSql;

            try
            {
                // Parameters are cleared first, so values left by earlier queries on the shared
                // connection are not sent with this one.
                this.Environment.DB.ClearAllParameters();

                if (criterios.ContainsKey("FECDESDE"))
                    this.Environment.DB.AddParameter("FECHA_DE", criterios["FECDESDE"].NNDateTime(), null);
                else
                    this.Environment.DB.AddParameter("FECHA_DE", DateTime.MinValue, null);

                if (criterios.ContainsKey("FECHASTA"))
                    this.Environment.DB.AddParameter("FECHA_HT", criterios["FECHASTA"].NNDateTime(), null);
                else
                    this.Environment.DB.AddParameter("FECHA_HT", DateTime.Now, null);

                // Results are always limited to the days of the current user.
                this.Environment.DB.AddParameter("CODUSUAR", this.Environment.Usuario.NUMERO_, null);

                if (criterios.ContainsKey("NROCAJADESDE"))
                    this.Environment.DB.AddParameter("NCAJA_DE", Comunes.FuncionesComunes.SQLNumero(criterios["NROCAJADESDE"].NNInt32()), null);
                else
                    this.Environment.DB.AddParameter("NCAJA_DE", 0, null);

                if (criterios.ContainsKey("NROCAJAHASTA"))
                    this.Environment.DB.AddParameter("NCAJA_HT", Comunes.FuncionesComunes.SQLNumero(criterios["NROCAJAHASTA"].NNInt32()), null);
                else
                    this.Environment.DB.AddParameter("NCAJA_HT", 0, null);

                if (criterios.ContainsKey("NROASIENTO"))
                    this.Environment.DB.AddParameter("NROASIENTO", criterios["NROASIENTO"].NNInt32(), null);
                else
                    this.Environment.DB.AddParameter("NROASIENTO", 0, null);

                // Encodes the open or closed choice: 0 when only SOLOABIERTAS is 1, 1 when only
                // SOLOCERRADAS is 1, and -1 when both, neither, or either key is missing.
                if (criterios.ContainsKey("SOLOABIERTAS") && criterios["SOLOABIERTAS"].NNInt32() == 1 &&
                    criterios.ContainsKey("SOLOCERRADAS") && criterios["SOLOCERRADAS"].NNInt32() != 1)
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", 0, null);
                else if (criterios.ContainsKey("SOLOCERRADAS") && criterios["SOLOCERRADAS"].NNInt32() == 1 &&
                    criterios.ContainsKey("SOLOABIERTAS") && criterios["SOLOABIERTAS"].NNInt32() != 1)
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", 1, null);
                else
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", -1, null);

                if (criterios.ContainsKey("CAJAMODELO"))
                    this.Environment.DB.AddParameter("CAJAMODELO", criterios["CAJAMODELO"].NNInt16(), null);
                else
                    this.Environment.DB.AddParameter("CAJAMODELO", 0, null);

                strSql = @"SELECT 
	                        DIACAJAS.FENVIO_,DIACAJAS.HENVIO_,DIACAJAS.USUARIO_ USUARIO_DIA_,DIACAJAS.ESTADO_ ESTADO_DIA_,DIACAJAS.IMPORTE IMPORTE_DIA_, 
	                        NROCAJAS.* FROM DIACAJAS ";

                // A LEFT JOIN keeps days that have no box rows. Their NROCAJAS columns then come
                // back null.
                if (criterios.ContainsKey("INCLUIRDIASSINCAJA") && criterios["INCLUIRDIASSINCAJA"].NNInt32() == 1)
                    strSql += "LEFT JOIN";
                else
                    strSql += "INNER JOIN";

                // Likewise, a LEFT JOIN to MODCAJAS keeps boxes that have no matching model row.
                if (criterios.ContainsKey("INCLUIRSINMODELO") && criterios["INCLUIRSINMODELO"].NNInt32() == 1)
                    strSql += @" NROCAJAS ON DIACAJAS.NRODIA_=NROCAJAS.NRODIA_ 
                        LEFT JOIN MODCAJAS MODELO ON NROCAJAS.CDMODELO=MODELO.CODMOD_";
                else
                    strSql += @" NROCAJAS ON DIACAJAS.NRODIA_=NROCAJAS.NRODIA_ 
                        INNER JOIN MODCAJAS MODELO ON NROCAJAS.CDMODELO=MODELO.CODMOD_";

                // The user and date range are required conditions. The optional criteria below are
                // appended inside one parenthesised group that opens with 1=1 and joins most of
                // its terms with OR.
                strSql += " WHERE USUARIO_DIA_= @CODUSUAR AND FENVIO_ BETWEEN @FECHA_DE AND @FECHA_HT AND (1=1 ";

                // Open boxes are recognised by HCIERRE 'AP', and closed ones by any other HCIERRE.
                if (criterios.ContainsKey("FILTRARABIERTAS") && criterios["FILTRARABIERTAS"].NNInt32() == 1)
                    strSql += " OR NROCAJAS.FCIERRE>= @FECHA_DE AND NROCAJAS.HCIERRE='AP'";
                else
                    strSql += " OR NROCAJAS.NROCAJA_>0";

                if (criterios.ContainsKey("FILTRARCERRADAS") && criterios["FILTRARCERRADAS"].NNInt32() == 1)
                    strSql += " OR NROCAJAS.FCIERRE>= @FECHA_DE AND NROCAJAS.HCIERRE!='AP'";
                else
                    strSql += " OR NROCAJAS.NROCAJA_>=0";

                // These box-range, entry and model terms are always appended, with their defaults
                // when the key was missing.
                strSql += " OR NROCAJAS.NROCAJA_ >= @NCAJA_DE OR NROCAJAS.NROCAJA_ <= @NCAJA_HT OR NROCAJAS.NROMOV_= @NROASIENTO OR MODELO.CODMOD_= @CAJAMODELO";

                // CTASCAJAMIXTAS and CAJASDUALES are read through NNBoolean, not compared with 1
                // like the other flags.
                if (criterios.ContainsKey("CTASCAJAMIXTAS") && Comunes.FuncionesComunes.NNBoolean(criterios["CTASCAJAMIXTAS"]))
                    strSql += " OR NROCAJAS.SUMAHABER=0 ";

                if (criterios.ContainsKey("CAJASDUALES") && Comunes.FuncionesComunes.NNBoolean(criterios["CAJASDUALES"]))
                    strSql += @" AND NROCAJAS.SUMAHABER<>0 AND NROCAJAS.SUMADEBE<>0";
                    
                // Closes the group opened by "(1=1" above. Every branch must keep its text inside
                // it.
                strSql += ")";

                dt = Environment.Query(strSql);
            }
            catch (Exception ex)
            {
                // Any failure, whether building parameters or running the query, surfaces under
                // this generic message with the original as the inner exception.
                throw new Exception("No es posible consultar las cajas, por favor avise al soporte técnico...", ex);
            }

            return dt;
        }
        #endregion

        #region Consultar Caja -GeneracionRegistros-
        /// <summary>
        /// Consulta los registros de caja, se obtiene de ahí el monto de apertura del sistema y el estado del turno
        /// </summary>
        /// <param name="nCaja"></param>
        /// <param name="Todas"></param>
        /// <param name="nAsi"></param>
        /// <returns></returns>
        public DataTable ConsultarCajas(short nCaja = 0, bool Todas = false, int nAsi = 0)
        {
            // Two shapes of query: a list of the user's boxes when nAsi is 0, or a single turn
            // looked up by its NROMOV_ otherwise.
            string sql;
            if (nAsi == 0)
            {
                // Unless Todas is set, only boxes closed before now with HCIERRE 'AP' are listed.
                // A positive nCaja matches either the box number or its CTACAJA_.
                sql = @"SELECT NROCAJAS.* , DIACAJAS.FENVIO_, DIACAJAS.HENVIO_, DIACAJAS.NRODIA_ FROM DIACAJAS
                  INNER JOIN NROCAJAS ON DIACAJAS.NRODIA_ = NROCAJAS.NRODIA_  
                  WHERE DIACAJAS.USUARIO_=@CODUSUAR" +
                  Comunes.FuncionesComunes.IIf(Todas, "", " AND NROCAJAS.FCIERRE<@FECHA_HT AND NROCAJAS.HCIERRE='AP'") +
                  Comunes.FuncionesComunes.IIf(nCaja > 0, " AND (NROCAJAS.NROCAJA_=@NROCAJA_ OR NROCAJAS.CTACAJA_ = @NROCAJA_)", " ");
                // Users who are not root see only days with ESTADO_ 0 or 1. Root users see days in
                // every state.
                if (!Environment.Usuario.ESROOT_)
                    sql += " AND DIACAJAS.ESTADO_ IN (0,1) ";
                // Newest turns come first, ordered by NROMOV_ descending.
                sql += " ORDER BY NROCAJAS.NROMOV_ DESC ";
            }
            else
            {
                // The turn is returned with FDIFER from NROASIS through a LEFT JOIN, so a turn
                // with no matching entry still comes back with FDIFER null. nCaja and Todas are
                // ignored in this branch.
                sql = @"SELECT NROCAJAS.* , DIACAJAS.FENVIO_, DIACAJAS.HENVIO_, NROASIS.FDIFER FROM DIACAJAS
                    INNER JOIN NROCAJAS ON DIACAJAS.NRODIA_ = NROCAJAS.NRODIA_ 
                    LEFT JOIN NROASIS ON NROCAJAS.NROMOV_ = NROASIS.NROASIE_                          
                    WHERE DIACAJAS.USUARIO_=@CODUSUAR  AND NROCAJAS.NROMOV_ = @NROMOV_";
            }

            // All parameters are always bound, even when the chosen SQL does not use them.
            Environment.DB.ClearAllParameters();

            // The user filter applies in both branches, so a turn belonging to another user is not
            // returned even with its number.
            Environment.DB.AddParameter("CODUSUAR", this.Environment.Usuario.NUMERO_, null);
            Environment.DB.AddParameter("NROCAJA_", nCaja, null);
            Environment.DB.AddParameter("NROMOV_", nAsi, null);
            Environment.DB.AddParameter("FECHA_HT", DateTime.Now, null);

            return this.Environment.Query(sql);
        }

        /// <summary>
        /// Lists boxes whose FCIERRE equals the minimum SQL date and whose HCIERRE is 'AP', newest
        /// turn first. Users who are not root are limited to their own boxes.
        /// </summary>
        public DataTable ConsultarCajasParaApertura()
        {
            DataTable dt = new DataTable();
            string sql = @"SELECT NROCAJAS.NROCAJA_ AS NRO_CAJA,NROCAJAS.* FROM NROCAJAS
                    WHERE FCIERRE = '" + Environment.FechaMinimaSQL + "' AND HCIERRE = 'AP'";
            if (!Environment.Usuario.ESROOT_)
                sql += @" AND NROCAJAS.USUARIO_= @USUARIO_";
            sql += " ORDER BY NROCAJAS.NROMOV_ DESC ";

            try
            {
                this.Environment.DB.ClearAllParameters();
                // USUARIO_ is bound even for root users, whose SQL has no @USUARIO_ reference.
                this.Environment.DB.AddParameter("USUARIO_", this.Environment.Usuario.NUMERO_, null);

                dt = Environment.Query(sql);
            }
            catch (Exception ex)
            {
                // Query failures are wrapped with the original exception kept as the inner one.
                throw new Exception("Error al realizar la consulta de cajas.", ex);
            }

            return dt;
        }
        #endregion
        #region Consultar Cajas -CajaPrincipal-
        /// <summary>
        /// Unlike the other criteria-based ConsultarCajas, this one indexes most keys directly.
        /// FECDESDE, FECHASTA, SOLOABIERTAS, SOLOCERRADAS, INCLUIRDIASSINCAJA, INCLUIRSINMODELO,
        /// FILTRARABIERTAS, FILTRARCERRADAS, CTASCAJAMIXTAS and CAJASDUALES must all be present. A
        /// missing one throws and is reported under the generic message below.
        /// </summary>
        public DataTable ConsultarCajasMain(Dictionary<string, object> criterios)
        {
            DataTable dt = new DataTable();
            string strSql;

            try
            {
                this.Environment.DB.ClearAllParameters();

                // No defaults here: the date range comes straight from the criteria.
                this.Environment.DB.AddParameter("FECHA_DE", criterios["FECDESDE"].NNDateTime(), null);
                this.Environment.DB.AddParameter("FECHA_HT", criterios["FECHASTA"].NNDateTime(), null);
                this.Environment.DB.AddParameter("CODUSUAR", this.Environment.Usuario.NUMERO_, null);

                if (criterios.ContainsKey("NROCAJADESDE"))
                    this.Environment.DB.AddParameter("NCAJA_DE", Comunes.FuncionesComunes.SQLNumero(criterios["NROCAJADESDE"].NNInt32()), null);
                else
                    this.Environment.DB.AddParameter("NCAJA_DE", 0, null);

                if (criterios.ContainsKey("NROCAJAHASTA"))
                    this.Environment.DB.AddParameter("NCAJA_HT", Comunes.FuncionesComunes.SQLNumero(criterios["NROCAJAHASTA"].NNInt32()), null);
                else
                    this.Environment.DB.AddParameter("NCAJA_HT", 0, null);

                // Unlike the other criteria version, the entry number also goes through SQLNumero
                // before binding.
                if (criterios.ContainsKey("NROASIENTO"))
                    this.Environment.DB.AddParameter("NROASIENTO", Comunes.FuncionesComunes.SQLNumero(criterios["NROASIENTO"].NNInt32()), null);
                else
                    this.Environment.DB.AddParameter("NROASIENTO", 0, null);

                // Same 0, 1 or -1 encoding as the other version, but both keys are read
                // unconditionally.
                if (criterios["SOLOABIERTAS"].NNInt32() == 1 && criterios["SOLOCERRADAS"].NNInt32() != 1)
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", 0, null);
                else if (criterios["SOLOCERRADAS"].NNInt32() == 1 && criterios["SOLOABIERTAS"].NNInt32() != 1)
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", 1, null);
                else
                    this.Environment.DB.AddParameter("SOLOABIERTAS_CERRADAS", -1, null);

                strSql = @"SELECT 
	                        DIACAJAS.FENVIO_,DIACAJAS.HENVIO_,DIACAJAS.USUARIO_ USUARIO_DIA_,DIACAJAS.ESTADO_ ESTADO_DIA_,DIACAJAS.IMPORTE IMPORTE_DIA_, 
	                        NROCAJAS.* FROM DIACAJAS 
                        ";

                // Same join choices as the other version: LEFT keeps days without boxes, and the
                // model join is LEFT only when INCLUIRSINMODELO is 1.
                if (criterios["INCLUIRDIASSINCAJA"].NNInt32() == 1)
                    strSql += "LEFT JOIN";
                else
                    strSql += "INNER JOIN";

                if (criterios["INCLUIRSINMODELO"].NNInt32() == 1)
                    strSql += @" NROCAJAS ON DIACAJAS.NRODIA_=NROCAJAS.NRODIA_ 
                        LEFT JOIN MODCAJAS MODELO ON NROCAJAS.CDMODELO=MODELO.CODMOD_";
                else
                    strSql += @" NROCAJAS ON DIACAJAS.NRODIA_=NROCAJAS.NRODIA_ 
                        INNER JOIN MODCAJAS MODELO ON NROCAJAS.CDMODELO=MODELO.CODMOD_";

                // The required user and date conditions come first, followed by the parenthesised
                // group of optional terms.
                strSql += " WHERE USUARIO_DIA_= @CODUSUAR AND FENVIO_ BETWEEN @FECHA_DE AND @FECHA_HT AND (1=1 ";

                if (criterios["FILTRARABIERTAS"].NNInt32() == 1)
                    strSql += " OR NROCAJAS.FCIERRE>= @FECHA_DE AND NROCAJAS.HCIERRE='AP'";
                else
                    strSql += " OR NROCAJAS.NROCAJA_>0";

                if (criterios["FILTRARCERRADAS"].NNInt32() == 1)
                    strSql += " OR NROCAJAS.FCIERRE>= @FECHA_DE AND NROCAJAS.HCIERRE!='AP'";
                else
                    strSql += " OR NROCAJAS.NROCAJA_>=0";

                // Same fixed range and entry terms as the other version, without the CAJAMODELO
                // term.
                strSql += " OR NROCAJAS.NROCAJA_ >= @NCAJA_DE OR NROCAJAS.NROCAJA_ <= @NCAJA_HT OR NROCAJAS.NROMOV_= @NROASIENTO";

                if (Comunes.FuncionesComunes.NNBoolean(criterios["CTASCAJAMIXTAS"]))
                    strSql += " OR NROCAJAS.SUMAHABER=0 ";

                if (Comunes.FuncionesComunes.NNBoolean(criterios["CAJASDUALES"]))
                    strSql += @" AND NROCAJAS.SUMAHABER<>0 AND NROCAJAS.SUMADEBE<>0";

                // Closes the optional group. The trailing space is the only difference in shape
                // from the other version.
                strSql += ") ";

                dt = Environment.Query(strSql);
            }
            catch (Exception ex)
            {
                throw new Exception("No es posible consultar las cajas, por favor avise al soporte técnico...", ex);
            }

            return dt;
        }
        #endregion

        /// <summary>
        /// Open turns are rows whose FCIERRE equals 1 January 1900 and whose HCIERRE is 'AP'. A
        /// zero box or user number leaves that filter out of the SQL.
        /// </summary>
        public DataTable ConsultarCajasAbiertas(int numCaja = 0, int numUsuario = 0)
        {
            DataTable dt = new DataTable();
            try
            {
                string strSql = @"SELECT 
	                            NROCAJAS.NROMOV_,NROCAJAS.NROCAJA_,DIACAJAS.USUARIO_ FROM DIACAJAS 
                            INNER JOIN NROCAJAS ON DIACAJAS.NRODIA_=NROCAJAS.NRODIA_ 
                            WHERE NROCAJAS.FCIERRE=" + CB.DateAndTime(new DateTime(1900, 01, 01)) + " AND NROCAJAS.HCIERRE='AP'"
                    + Comunes.FuncionesComunes.IIf(numCaja != 0, " AND NROCAJAS.NROCAJA_=@NROCAJA_ ", "")
                    + Comunes.FuncionesComunes.IIf(numUsuario != 0, " AND DIACAJAS.USUARIO_=@USUARIO_ ", "");

                this.Environment.DB.ClearAllParameters();

                // Both parameters are bound even when their filter was not appended.
                this.Environment.DB.AddParameter("NROCAJA_", numCaja, null);
                this.Environment.DB.AddParameter("USUARIO_", numUsuario, null);
                dt = Environment.Query(strSql);
            }
            catch (Exception)
            {
                // Any query failure is replaced by this message.
                throw new Exception("Error al realizar la consulta de cajas");
            }
            return dt;
        }

        /// <summary>
        /// Obtengo las cajas que son Cuenta puente de clientes y que tienen asociado por este concepto cheques de terceros
        /// </summary>
        /// <param name="UniNeg">Si viene indicada la unidad de negocio, busca las cajas
        /// que no tienen unidad de negocio o que la tienen igual que la que vino</param>
        /// <param name="Caja">Si viene indicada, busca la caja asociada a esa cuenta</param>
        /// <returns></returns>
        public DataTable ConsultarCajasCanjeCheques(int UniNeg = 0, bool Saldos = false, DateTime Fecha = new DateTime(), int Moneda = 1, decimal Tasa = 1, decimal Caja = 0)
        {
            // Each row carries a count of MOVINTER rows for the box's associated account whose
            // entry in NROASIS has NROCAJA_ 0.
            DataTable dt = new DataTable();
            try
            {
                // The Caja filter joins with AND when the business-unit WHERE is already there and
                // starts its own WHERE otherwise, so either filter can be used alone. Rows are
                // ordered by the first column, the box number.
                string strSql = @"SELECT N.NROCAJA_, N.NROMOV_, N.NOMBRE_, 
                            (SELECT COUNT(*) FROM MOVINTER Cheque INNER JOIN NROASIS USIENTO ON Cheque.NROASIEN_=USIENTO.NROASIE_ WHERE N.CTAASOC_=Cheque.CODCTA_ AND USIENTO.NROCAJA_=0) AS CANT_CHQ_POR_VENC "
                    + @", N.CTAASOC_ FROM NROCAJAS N "
                    + Comunes.FuncionesComunes.IIf(UniNeg != 0, " WHERE ((N.UNINEG_ = @UNINEG_) OR (N.UNINEG_ = 0))", "")
                    + Comunes.FuncionesComunes.IIf(Caja != 0, (UniNeg != 0 ? " AND" : " WHERE") + " CTAASOC_ = @NROCAJA_", "") + @"  order by 1
                          ";
                // Both parameters are bound even when their filter is absent. A non-zero UniNeg
                // also admits boxes with UNINEG_ 0.
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter("UNINEG_", UniNeg, null);
                this.Environment.DB.AddParameter("NROCAJA_", Caja, null);
                dt = Environment.Query(strSql);
            }
            catch (Exception)
            {
                throw new Exception("Error al realizar la consulta de cajas");
            }
            return dt;
        }

        public DataTable ConsultarCajasFacMasiva(int Moneda, string CtaCaj)
        {
            // Lists boxes whose ESTADO_ is true and that are open, that is, with FCIERRE at the
            // minimum SQL date and HCIERRE 'AP'. A non-empty CtaCaj narrows them to that CTACAJA_.
            DataTable dt = new DataTable();
            try
            {
                string strSql = @"SELECT NROMOV_, NOMBRE_, CTACAJA_ FROM NROCAJAS
                                WHERE ESTADO_ = " + CB.True() + " AND FCIERRE = '" + Environment.FechaMinimaSQL + "' AND HCIERRE = 'AP' "
                               + (!string.IsNullOrEmpty(CtaCaj) ? " AND CTACAJA_ = @CTACAJA_" : "");

                // Parameters are cleared first so earlier values on the shared connection do not
                // leak into this query.
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter("USUARIO_", this.Environment.Usuario.NUMERO_, null);
                this.Environment.DB.AddParameter("MONEDA_", Moneda, null);
                this.Environment.DB.AddParameter("CTACAJA_", CtaCaj, null);
                dt = Environment.Query(strSql);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al realizar la consulta de cajas", ex);
            }
            return dt;
        }

        /// <summary>
        /// Criteria drive both parameters and SQL fragments. Some keys add a filter just by being
        /// present, whatever their value. dtTurnos, when it has rows, replaces the single NroMov
        /// filter with a list of up to 10 turns.
        /// </summary>
        public DataTable ConsultarDetalleCajas(Dictionary<string, object> criterios, int SinCtaCte, long NroMov = 0, int NroCaj = 0, DataTable dtTurnos = null)
        {
            DataTable dt = new DataTable();
            int INCLUIRDACFIJ = 0, INCLUIRHABERD = 0;
            bool INCLUIRSALDOCERO = false, CONSALDOFINAL = false;
            string filtrosAdicionales = "";
            string agrupacion = "";

            // Options are read before the SQL is built. SOLOFONDOS, INCLUIRABCTOR, SOLORECAUD and
            // NROPRODUCTO append their filter on presence alone. INCLUIRSALDO adds the GROUP BY
            // only when its value is true.
            foreach (string key in criterios.Keys)
            {
                switch (key)
                {
                    case "INCLUIRDACFIJ":
                        INCLUIRDACFIJ = criterios[key].NNInt32();
                        break;
                    case "INCLUIRHABERD":
                        INCLUIRHABERD = criterios[key].NNInt32();
                        break;
                    case "INCLUIRSALDOCERO":
                        INCLUIRSALDOCERO = criterios[key].NNBoolean();
                        break;
                    case "CONSALDOFINAL":
                        CONSALDOFINAL = criterios[key].NNBoolean();
                        break;
                    case "INCLUIRSALDO":
                        if (criterios[key].NNBoolean())
                            agrupacion = " GROUP BY XIMPOR.CNROCTA";
                        break;
                    case "SOLOFONDOS":
                        filtrosAdicionales += " AND XIMPOR.INSTITUCION_>0";
                        break;
                    case "INCLUIRABCTOR":
                        filtrosAdicionales += " AND CUENTAS.CODCTA_ IS NOT NULL";
                        break;
                    case "SOLORECAUD":
                        filtrosAdicionales += " AND CUENTAS.TLQ_CJA_ >0";
                        break;
                    case "NROPRODUCTO":
                        filtrosAdicionales += " AND XIMPOR.NRODEF_ > 0";
                        break;
                }
            }

            try
            {
                string strSql = "";

                //parametrizar
                this.Environment.DB.ImportParameters(criterios);

                // The single-turn branch: NroMov and NroCaj of 0 match every turn and every box
                // through "@X=0 OR column=@X".
                if (dtTurnos == null || (dtTurnos != null && dtTurnos.Rows.Count == 0))
                {
                    // The select list is only the sum when SinCtaCte is 1, the account and sum
                    // when INCLUIRSALDO is present, and every column otherwise. The balance
                    // condition becomes "OR XIMPOR=0" with only INCLUIRSALDOCERO, "AND XIMPOR<>0"
                    // with only CONSALDOFINAL, and "OR XIMPOR<>0" in any other case.
                    strSql = "SELECT " + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(SinCtaCte == 1, "sum(XIMPOR) AS XIMPOR",
                        Comunes.FuncionesComunes.IIf(criterios.ContainsKey("INCLUIRSALDO"), "CNROCTA, sum(XIMPOR) AS XIMPOR", "*"))) +
                        " FROM (SELECT XIMPOR.USUARIO_, XIMPOR.NROCAJA_, XIMPOR.NRODEF_, XIMPOR.CNROCTA, XIMPOR.CNOMCTA, XIMPOR.MON_DESCR, XIMPOR.XIMPOR, XIMPOR.FCIERRE, XIMPOR.TASA_, XIMPOR.INSTITUCION_, XIMPOR.CJQUICH_ " +
                        " FROM XIMPOR WHERE (1=1 "
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRSALDOCERO && !CONSALDOFINAL, " OR XIMPOR.XIMPOR=0",
                            Comunes.FuncionesComunes.IIf(CONSALDOFINAL && !INCLUIRSALDOCERO, " AND XIMPOR.XIMPOR<>0", " OR XIMPOR.XIMPOR<>0")))
                        + ") AND (@NROMOV_=0 OR XIMPOR.NROMOV_= @NROMOV_) AND (@NROCAJA_=0 OR XIMPOR.NROCAJA_= @NROCAJA_)) XIMPOR" +
                        " LEFT JOIN CUENTAS ON XIMPOR.CNROCTA=CUENTAS.CODCTA_" +
                        " LEFT JOIN CONCPPR ON cast(XIMPOR.NRODEF_ AS INT)=CONCPPR.COD_CPR " +
                        " LEFT JOIN MONEDA ON CUENTAS.CMONE_=MONEDA.MON_NROMON WHERE (1=1 "
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRDACFIJ != 0, " OR XIMPOR.NRODEF_=@INCLUIRDACFIJ", ""))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRHABERD != 0, " OR XIMPOR.NRODEF_=@INCLUIRHABERD", "")) + ")"
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(SinCtaCte == 1, " AND XIMPOR.INSTITUCION_=0", " "))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(criterios.ContainsKey("FECDESDE"), " AND XIMPOR.FCIERRE>=@FECDESDE", ""))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(criterios.ContainsKey("FECHASTA"), " AND XIMPOR.FCIERRE<=@FECHASTA", ""))
                        + filtrosAdicionales + agrupacion + " ORDER BY 1";

                    // Bound after the SQL is built. This branch binds these two names, while the
                    // turn-list branch binds numbered ones instead.
                    this.Environment.DB.AddParameter("NROMOV_", NroMov, null);
                    this.Environment.DB.AddParameter("NROCAJA_", NroCaj, null);
                }
                else if (dtTurnos != null && dtTurnos.Rows.Count > 0)
                {
                    // The check runs inside the try, so asking for more than 10 turns reaches the
                    // caller wrapped under the generic detail message.
                    if (dtTurnos.Rows.Count > 10)
                        throw new Exception("Por favor seleccione hasta 10 turnos");

                    int indiceTurno = 0;
                    string turnosCadena = "";
                    // Each turn gets a numbered parameter and an OR term. Turns 500 and 501 bind
                    // NROMOV_1=500 and NROMOV_2=501 and build " OR XIMPOR.NROMOV_=@NROMOV_1 "
                    // followed by the same for @NROMOV_2. The NroMov argument is overwritten along
                    // the way.
                    foreach (DataRow drTurno in dtTurnos.Rows)
                    {
                        indiceTurno += 1;
                        NroMov = Comunes.FuncionesComunes.NNInt64(drTurno["NROMOV_"]);
                        this.Environment.DB.AddParameter("NROMOV_" + indiceTurno, NroMov, null);
                        turnosCadena += " OR XIMPOR.NROMOV_=@NROMOV_" + indiceTurno + " ";
                    }

                    // Mid cuts the leading part of the built string so the OR list can stand alone
                    // inside the parentheses added below.
                    turnosCadena = Comunes.FuncionesComunes.Mid(turnosCadena, 3, Comunes.FuncionesComunes.Len(turnosCadena) - 3);

                    // Same query as the single-turn branch, except the turn filter is the OR list.
                    // No box-number filter applies here.
                    strSql = "SELECT " + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(SinCtaCte == 1, "sum(XIMPOR) AS XIMPOR",
                        Comunes.FuncionesComunes.IIf(criterios.ContainsKey("INCLUIRSALDO"), "CNROCTA, sum(XIMPOR) AS XIMPOR", "*"))) +
                        " FROM (SELECT XIMPOR.USUARIO_, XIMPOR.NROCAJA_, XIMPOR.NRODEF_, XIMPOR.CNROCTA, XIMPOR.CNOMCTA, XIMPOR.MON_DESCR, XIMPOR.XIMPOR, XIMPOR.FCIERRE, XIMPOR.TASA_, XIMPOR.INSTITUCION_, XIMPOR.CJQUICH_ " +
                        " FROM XIMPOR " +
                        " WHERE (1=1 "
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRSALDOCERO && !CONSALDOFINAL, " OR XIMPOR.XIMPOR=0",
                            Comunes.FuncionesComunes.IIf(CONSALDOFINAL && !INCLUIRSALDOCERO, " AND XIMPOR.XIMPOR<>0", " OR XIMPOR.XIMPOR<>0")))
                        + ") AND (" + turnosCadena + ")) XIMPOR" +
                        " LEFT JOIN CUENTAS ON XIMPOR.CNROCTA=CUENTAS.CODCTA_" +
                        " LEFT JOIN CONCPPR ON cast(XIMPOR.NRODEF_ AS INT)=CONCPPR.COD_CPR " +
                        " LEFT JOIN MONEDA ON CUENTAS.CMONE_=MONEDA.MON_NROMON WHERE (1=1 "
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRDACFIJ != 0, " OR XIMPOR.NRODEF_=@INCLUIRDACFIJ", ""))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(INCLUIRHABERD != 0, " OR XIMPOR.NRODEF_=@INCLUIRHABERD", "")) + ")"
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(SinCtaCte == 1, " AND XIMPOR.INSTITUCION_=0", " "))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(criterios.ContainsKey("FECDESDE"), " AND XIMPOR.FCIERRE>=@FECDESDE", ""))
                        + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(criterios.ContainsKey("FECHASTA"), " AND XIMPOR.FCIERRE<=@FECHASTA", ""))
                        + filtrosAdicionales + agrupacion + " ORDER BY 1";
                }

                // Both branches end here, and any failure is wrapped with the original exception
                // as the inner one.
                dt = Environment.Query(strSql);
            }
            catch (Exception ex)
            {
                throw new Exception("No es posible consultar el detalle de caja, por favor avise al soporte técnico...", ex);
            }
            return dt;
        }
    }
}
