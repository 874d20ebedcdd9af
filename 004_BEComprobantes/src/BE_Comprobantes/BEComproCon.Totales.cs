/*
 * Works out the header totals of a voucher held in Cab from its grid tables. CalcTot is the entry
 * point and a flag stops it from running again while it is already running. For payments and
 * collections it runs CalcTotApli, or CalcTotCupones in card-liquidation mode, then
 * CalcRetenciones, then CalcTotValores. For every other voucher it runs CalcTotArt over the
 * article lines. Recargo and Descuento are built up in CalcTotApli and read back in
 * CalcTotValores, retFuera and arrayRet are set for each retention before EvaluarFormulas, and
 * difRedo keeps the last rounding difference.
 */
using BE_Contabilidad;
using SylaVel;
using BE_Stock;
using BE_Tesoreria;
using BE_Ventas;
using BE_Ws_Afip;
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {
        #region Métodos

        /// <summary>
        /// Fills a new own-cheque row from the selected checkbook row drBH and picks the next free
        /// cheque number for it. Does nothing when drBH is null.
        /// </summary>
        public void SetChequera(DataRow r, DataRow drBH)
        {
            if (drBH != null)
            {
                r[Cons.CHECOD] = FuncionesComunes.NNString(drBH[Cons.CHECOD]);
                r[Cons.FECRET] = DateTime.Now;
                r[Cons.COMNOMBRE] = Tit.NOMBRE_;
                r[Cons.CHETER] = FuncionesComunes.NNInt32(drBH[Cons.CHETER]);
                r[Cons.CHEORI] = FuncionesComunes.NNInt32(drBH[Cons.CHEORI]);
                r[Cons.CHEREF] = FuncionesComunes.NNString(drBH[Cons.CHEREF]);
                // The place code is read from the checkbook row's CHEASICUO column, not from a
                // LUGCOD column.
                r[Cons.LUGCOD] = FuncionesComunes.NNInt16(drBH[Cons.CHEASICUO]);
                EN.PH.Setear("");

                //Número
                Int32 NUMERO = FuncionesComunes.NNInt32(drBH[Cons.CHEACT]) + 1;
                // The candidate number is CHEACT + 1, unless CHEACT already equals CHETER, in
                // which case it stays at CHEACT. Example: CHEACT 120 and CHETER 150 give 121,
                // while CHEACT 150 and CHETER 150 give 150.
                if (FuncionesComunes.NNInt32(drBH[Cons.CHEACT]) == FuncionesComunes.NNInt32(drBH[Cons.CHETER]))
                {
                    //Si el actual es igual a terminación, lo reduzco 1
                    NUMERO -= 1;
                }

                if (DtCheP(0).Rows.Count > 0)
                {
                    for (int i = 0; i < DtCheP(0).Rows.Count; i++)
                    {
                        if (FuncionesComunes.NNInt32(DtCheP(0).Rows[i][Cons.CHENUM]) == NUMERO)
                        {
                            NUMERO += 1;
                            // Setting i to -1 makes the loop start again at row 0 after i++. The
                            // scan therefore repeats until no row in DtCheP(0) uses the candidate,
                            // whatever the row order. Example: rows 122 then 121 with candidate
                            // 121: the hit on 121 gives 122, the rescan hits 122 and gives 123,
                            // and the next pass finds nothing.
                            i = -1;
                        }
                    }
                }

                //Verifico no haya llegado al número de hasta
                if (NUMERO > FuncionesComunes.NNInt32(drBH[Cons.CHEHTA]))
                {
                    //Ya no debería seleccionar en la grilla porque no hay números, debería quedar vacío
                    r[Cons.CHENUM] = 0;
                }
                else
                {
                    // When the number would pass CHEHTA, CHENUM is left at 0 instead.
                    // CalcTotValores skips own-cheque rows whose CHENUM is 0, so such a row adds
                    // nothing to CHEQUE_.
                    r[Cons.CHENUM] = NUMERO;
                }
            }
        }

        /// <summary>
        /// Sets default values on a new third-party cheque row, but only in collections. The name
        /// is Tit.NOMBRE_ joined to Tit.CUIT_ with Cons.ComSig.
        /// </summary>
        public void SetCheque3ro(DataRow r)
        {
            if (EsCobros)
            {
                r[Cons.CONCOD] = 0;
                r[Cons.COMFEC] = DateTime.Now;
                r[Cons.FORCOD] = 1;
                r[Cons.MONCOD] = 1;
                r[Cons.COMNOMBRE] = Tit.NOMBRE_ + Cons.ComSig + Tit.CUIT_;
            }
        }

        /// <summary>
        /// Runs only for payments that are not a presupuesto. For each retention row in DtRetDin(0)
        /// it either clears the computed fields of the matching detail rows or, when none match,
        /// adds a detail row from GetRetDet. It then stores the retention's result in RetTot, which
        /// CalcTotValores adds up.
        /// </summary>
        public void CalcRetenciones()
        {
            if (EsPagos && !EsPresupuesto)
            {
                foreach (DataRow r in DtRetDin(0).Rows)
                {
                    bool encontre = false;
                    // RetTot is zeroed first, so a code whose formula evaluation throws does not
                    // keep an old amount.
                    r[Cons.RetTot] = 0;
                    foreach (DataRow rDet in DtRetDet(0, Cons.No).Rows)
                    {
                        // This comparison uses the codes untrimmed, while the filter built below
                        // trims the code.
                        if (FuncionesComunes.NNString(r[Cons.RetCod]) == FuncionesComunes.NNString(rDet[Cons.RetCod]))
                        {
                            encontre = true;
                            rDet[Cons.IMPORT] = DBNull.Value;
                            rDet[Cons.MONIMPORT] = DBNull.Value;
                            rDet[Cons.MONTASA] = 0;
                            rDet[Cons.FECRET] = DBNull.Value;
                        }
                    }
                    if (!encontre)
                    {
                        AddRetDet(GetRetDet(FuncionesComunes.NNString(r[Cons.RetCod])));
                    }

                    // arrayRet and retFuera are set for the current code right before the
                    // argument-less EvaluarFormulas call. The filter text ends with a closing
                    // quote that is appended to the trimmed code.
                    arrayRet = DtRetDet(0, Cons.No).Select(Cons.FILTROCODBUS + FuncionesComunes.NNString(r[Cons.RetCod]).Trim() + "'");
                    retFuera = BasesFueraDeJurisdiccion(FuncionesComunes.NNString(r[Cons.RetCod]).Trim());
                    r[Cons.RetTot] = EvaluarFormulas();
                }
                // Resets the bases to all zeros after the loop, so the last code's values do not
                // stay around for later calls.
                retFuera = default((decimal, decimal, decimal, decimal));
            }
        }

        /// <summary>
        /// Returns the net, untaxed, VAT and total amounts that belong to a province other than the
        /// tax's province. The tax number is read from the voucher type's COMPOR_ text. Any failed
        /// lookup, or the absence of the Cons.IG marker, returns four zeros.
        /// </summary>
        private (decimal NetoTra, decimal NograbTra, decimal IvaTra, decimal TotalTra) BasesFueraDeJurisdiccion(string compro)
        {
            var tipo = new COMPROBANTES(EN) { CODIGO_ = compro };
            if (!tipo.Validar())
                return (0m, 0m, 0m, 0m);

            // COMPOR_ is uppercased before both the Contains check and ExtractTexto search it.
            string comporStr = FuncionesComunes.NNString(tipo.COMPOR_).ToUpper();
            if (!comporStr.Contains(Cons.IG))
                return (0m, 0m, 0m, 0m);

            var imp = new IMPUESTOS(EN)
            {
                NUMERO_ = FuncionesComunes.NNInt32(FuncionesComunes.ExtractTexto(ref comporStr, Cons.IG, Cons.IM, Cons.BP_CLOSED, Cons.OPEN_BRACKET))
            };
            // A tax number of zero or less, a tax that fails validation, or a tax with no province
            // all stop the calculation with zeros.
            if (imp.NUMERO_ <= 0 || !imp.Validar() || imp.PROVIN_ <= 0)
                return (0m, 0m, 0m, 0m);

            // Only the application rows that match the Cons.IMCOD filter are used.
            var filasDeta = DtApli(0).Select(Cons.IMCOD);
            // With no matching application rows, the account's own location decides the result. If
            // that location is missing or invalid, has no province, or is in the same province as
            // the tax, the result is zeros. Otherwise all of the header's NETO1_, NOGRAB_, IVA1_
            // and DEDTOT_ counts as outside the province.
            if (filasDeta.Length == 0)
            {
                var locCtaX = new LOCALIDADES(EN) { NUMERO_ = Cta.LOCENT_ };
                if ((Cta.LOCENT_ <= 0 || !locCtaX.Validar() || locCtaX.PROVIN_ <= 0) || locCtaX.PROVIN_ == imp.PROVIN_)
                    return (0m, 0m, 0m, 0m);
                return (Cab.NETO1_, Cab.NOGRAB_, Cab.IVA1_, Cab.DEDTOT_);
            }

            // Marks each distinct accounting entry whose location is in a known province different
            // from the tax's province. Entries that fail validation, have no location, or map to
            // province 0 are never marked.
            var asientosFuera = new HashSet<int>();
            var cachePcia = new Dictionary<int, short>();
            foreach (int asiento in filasDeta.Select(a => FuncionesComunes.NNInt32(a[Cons.ASI])).Distinct())
            {
                var mov = new MOVCONTABLES(EN) { ASIENT_ = asiento };
                if (!mov.Validar() || mov.LOCENT_ <= 0)
                    continue;

                // The cache means each location number is validated only once, even when several
                // entries share it.
                if (!cachePcia.TryGetValue(mov.LOCENT_, out short pciaAsiento))
                {
                    var locA = new LOCALIDADES(EN) { NUMERO_ = mov.LOCENT_ };
                    pciaAsiento = locA.Validar() ? locA.PROVIN_ : (short)0;
                    cachePcia[mov.LOCENT_] = pciaAsiento;
                }

                if (pciaAsiento > 0 && pciaAsiento != imp.PROVIN_)
                    asientosFuera.Add(asiento);
            }

            // Adds up only the rows of marked entries, weighted the same way as in CalcTotApli.
            // Example: IPROTOT 1000, DEBE 250, NETO1 800, IVA1 168 and an opposite sign give a
            // fraction of 0.25, a net of 200, VAT of 42 and a total of 250.
            decimal neto = 0m, nograb = 0m, iva = 0m, total = 0m;
            foreach (var dr in filasDeta)
            {
                if (!asientosFuera.Contains(FuncionesComunes.NNInt32(dr[Cons.ASI])))
                    continue;

                decimal signo = FuncionesComunes.NNString(dr[Cons.SIGNO]) == Com.SIGNO_ ? -1m : 1m;
                decimal imputado = FuncionesComunes.NNDecimal(dr[Cons.DEBE]);
                decimal totalFila = FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
                // The zero check guards the division, so a row with IPROTOT 0 still adds its DEBE
                // to the total but nothing to net, untaxed or VAT.
                decimal fraccion = totalFila == 0 ? 0m : imputado / totalFila;
                total += signo * imputado;
                if (FuncionesComunes.NNInt16(dr[Cons.TIPPROD]) != 7 &&
                    FuncionesComunes.NNInt16(dr[Cons.IVANR]) == 0)
                {
                    neto += signo * FuncionesComunes.NNDecimal(dr[Cons.NETO1]) * fraccion;
                    nograb += signo * FuncionesComunes.NNDecimal(dr[Cons.NOGRAVADO]) * fraccion;
                    iva += signo * FuncionesComunes.NNDecimal(dr[Cons.IVA1]) * fraccion;
                }
            }
            return (neto, nograb, iva, total);
        }

        /// <summary>
        /// Rebuilds DEDTOT_ and its net/VAT/untaxed split either from the account rows (voucher
        /// entry) or from the applied documents. It then sets HayCancelacion and the total in the
        /// original currency.
        /// </summary>
        public void CalcTotApli()
        {
            Cab.TOTAL_ = 0;
            Cab.NETO2_ = 0;
            Cab.NOGRAB_ = 0;
            Cab.IVA2_ = 0;
            Cab.ALICU2_ = 0;
            Cab.DESCUE_ = 0;
            Cab.PORDES_ = 0;
            Cab.IMPINT_ = 0;
            Cab.RETIVA_ = 0;

            //Acá si quiero aplicar recargo o dto al total, antes de significar. Reseteo
            if (AplicaDtosORecargosAuto)
            {
                Recargo = 0;
                Descuento = 0;
            }

            // A voucher without detail keeps the DEDTOT_ that was typed in and splits it at
            // ALICU1_, which is not among the fields reset above. Example: 121 at 21 gives NETO1_
            // 100 and IVA1_ 21. The early return leaves Recargo, Descuento, HayCancelacion and
            // TotalAplicadoEnMonedaOriginal unchanged.
            if (EsSinDetalle)
            {
                //Si no hay detalle de cuentas, lo que pasó en el importe, lo divido en neto/iva que sigue siendo el ALICU1_
                Cab.DEDTOT_ = Cab.DEDTOT_;
                Cab.NETO1_ = Cab.DEDTOT_ / (1 + (Cab.ALICU1_ / 100));
                Cab.IVA1_ = Cab.DEDTOT_ - Cab.NETO1_;
                return;
            }
            else
            {
                Cab.ALICU1_ = 0;
            }

            Cab.DEDTOT_ = 0;
            Cab.NETO1_ = 0;
            Cab.NOGRAB_ = 0;
            Cab.IVA1_ = 0;
            Cab.RETIVA_ = 0;
            bool HayAplicacion = false;
            decimal totalAplicadoMonOrig = 0;

            // In voucher entry, DEDTOT_ is the sum of the non-zero HABER amounts of account rows
            // whose CODBUS differs from Cons.No. Recargo and Descuento are not built up on this
            // path.
            if (EsDeCargaComprobantes)
            {
                foreach (DataRow r in DtCuentasCon(0).Rows)
                {
                    if (FuncionesComunes.NNDecimal(r[Cons.HABER]) != 0 && FuncionesComunes.NNString(r[Cons.CODBUS]) != Cons.No)
                    {
                        Cab.DEDTOT_ += FuncionesComunes.NNDecimal(r[Cons.HABER]);
                    }
                }
            }
            else
            {
                foreach (DataRow r in DtApli(0).Rows)
                {
                    // Both checks must pass, which also keeps the division below from hitting
                    // zero. HayAplicacion is set only by rows counted here.
                    if (FuncionesComunes.NNDecimal(r[Cons.IPROTOT]) != 0 && FuncionesComunes.NNDecimal(r[Cons.DEBE]) != 0)
                    {
                        HayAplicacion = true;
                        // fraction is the share of the document applied now. Example: DEBE 300 on
                        // an IPROTOT of 1200 gives 0.25, so a quarter of its net, untaxed, VAT,
                        // RETIVA and TOTMONORI is taken.
                        decimal fraccion = FuncionesComunes.NNDecimal(r[Cons.DEBE]) / FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);

                        // A row with the same sign as this voucher is subtracted, and any other
                        // row is added. Net, untaxed and VAT skip rows of TIPPROD 7 or with IVANR
                        // set, but DEDTOT_ and RETIVA_ still take them.
                        if (FuncionesComunes.NNString(r[Cons.SIGNO]) == Com.SIGNO_)
                        {
                            Cab.DEDTOT_ -= FuncionesComunes.NNDecimal(r[Cons.DEBE]);
                            if (FuncionesComunes.NNInt16(r[Cons.TIPPROD]) != 7 && FuncionesComunes.NNInt16(r[Cons.IVANR]) == 0)
                            {
                                Cab.NETO1_ -= FuncionesComunes.NNDecimal(r[Cons.NETO1]) * fraccion;
                                Cab.NOGRAB_ -= FuncionesComunes.NNDecimal(r[Cons.NOGRAVADO]) * fraccion;
                                Cab.IVA1_ -= FuncionesComunes.NNDecimal(r[Cons.IVA1]) * fraccion;
                            }
                            Cab.RETIVA_ -= FuncionesComunes.NNDecimal(r[Cons.RETIVA]) * fraccion;
                            totalAplicadoMonOrig -= FuncionesComunes.NNDecimal(r[Cons.TOTMONORI]) * fraccion;
                        }
                        else
                        {
                            Cab.DEDTOT_ += FuncionesComunes.NNDecimal(r[Cons.DEBE]);
                            if (FuncionesComunes.NNInt16(r[Cons.TIPPROD]) != 7 && FuncionesComunes.NNInt16(r[Cons.IVANR]) == 0)
                            {
                                Cab.NETO1_ += FuncionesComunes.NNDecimal(r[Cons.NETO1]) * fraccion;
                                Cab.NOGRAB_ += FuncionesComunes.NNDecimal(r[Cons.NOGRAVADO]) * fraccion;
                                Cab.IVA1_ += FuncionesComunes.NNDecimal(r[Cons.IVA1]) * fraccion;
                            }
                            Cab.RETIVA_ += FuncionesComunes.NNDecimal(r[Cons.RETIVA]) * fraccion;
                            totalAplicadoMonOrig += FuncionesComunes.NNDecimal(r[Cons.TOTMONORI]) * fraccion;
                        }
                        // Each row's DEBEDIFCUENTA adds to Descuento and its RETGAN adds to
                        // Recargo, each rounded to 2 decimals. Without the auto mode, the reset
                        // above is skipped and earlier Recargo and Descuento values are kept.
                        if (AplicaDtosORecargosAuto)
                        {
                            //Si no tiene descuento o recargo cargado, lo autocalculo
                            Descuento += Math.Round(FuncionesComunes.NNDecimal(r[Cons.DEBEDIFCUENTA]), 2);
                            Recargo += Math.Round(FuncionesComunes.NNDecimal(r[Cons.RETGAN]), 2);
                        }
                    }
                }
            }

            //Le sumo si aplica recargo y dto
            if (AplicaACuentaEspecifica == Cons.No)
            {
                //Del recargo resto el descuento que me da el total de la aplicación. No tomo los que vienen en dtconceptosdtos
                Cab.DEDTOT_ += Recargo - Descuento;
            }

            // HayCancelacion is true only when at least one row was applied and the net DEDTOT_,
            // after the surcharge-minus-discount step, is exactly 0. Example: an invoice and a
            // credit note with equal DEBE and opposite signs cancel out.
            HayCancelacion = HayAplicacion && Cab.DEDTOT_ == 0 && (EsCobros || EsPagos);
            TotalAplicadoEnMonedaOriginal = totalAplicadoMonOrig;
        }

        /// <summary>
        /// Card-liquidation mode. DEDTOT_ holds the sum of the coupons to be liquidated, and TOTAL_
        /// stays 0 until CalcTotValores runs.
        /// </summary>
        public void CalcTotCupones()
        {
            Cab.TOTAL_ = 0;
            decimal TotCup = 0;

            foreach (DataRow r in DtCupLiq().Rows)
            {
                TotCup += FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);
            }
            //Tapo el campo DEDTOT_ porque acá recibo pagos tarjeta/cheque, lo uso sólo para liquidar total de cupones, a aplicar
            Cab.DEDTOT_ = TotCup;

            //No hago más calculos, voy a llamar a CalcTotValores() desde alguna parte luego de haber dirigido los cupones, en donde pueda ver si me sobraron $
        }

        // Totaliza los valores del comprobante
        public void CalcTotValores()
        {
            // Each payment method is added up from its grid and rounded to 4 decimals. The
            // discounts are rounded to 2.
            Cab.EFECTI_ = 0;

            // EFECTIVO:
            foreach (DataRow dr in DtEfe(0).Rows)
            {
                Cab.EFECTI_ += (FuncionesComunes.NNDecimal(dr[Cons.HABER]));
            }
            Cab.EFECTI_ = Math.Round(Cab.EFECTI_, 4);

            // TARJETAS:
            Cab.TARCRE_ = 0;
            Cab.TARDEB_ = 0;

            foreach (DataRow dr in DtCup(0).Rows)
            {
                // In collections every card coupon counts. Otherwise only coupons with VAL1 set
                // count, and all of them need a non-zero CHENUM. CONTIP 2 goes to debit and
                // anything else to credit.
                if (EsCobros || FuncionesComunes.NNBoolean(dr[Cons.VAL1]))
                {
                    if (FuncionesComunes.NNInt32(dr[Cons.CHENUM]) != 0)
                    {
                        if (FuncionesComunes.NNInt16(dr[Cons.CONTIP]) == 2)
                        {
                            Cab.TARDEB_ += FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
                        }
                        else
                        {
                            Cab.TARCRE_ += FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
                        }
                    }
                }
            }
            Cab.TARCRE_ = Math.Round(Cab.TARCRE_, 4);
            Cab.TARDEB_ = Math.Round(Cab.TARDEB_, 4);

            //CHEQUES:
            Cab.CHEQUE_ = 0;

            // Own cheques need both a number and a bank. The CHENUM of 0 that SetChequera writes
            // when no number is left keeps that row out of the total.
            foreach (DataRow dr in DtCheP(0).Rows)
            {
                //Paso la validación de grilla para quedarme sólo con los seleccionados. 
                if (FuncionesComunes.NNInt32(dr[Cons.CHENUM]) != 0 && FuncionesComunes.NNInt32(dr[Cons.BANCOD]) != 0)
                {
                    Cab.CHEQUE_ += FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
                }
            }
            // Third-party cheques follow the same VAL1 rule as card coupons and need a bank and a
            // number.
            foreach (DataRow dr in DtChe3(0).Rows)
            {
                if (EsCobros || FuncionesComunes.NNBoolean(dr[Cons.VAL1]))
                {
                    //Paso la validación de grilla para quedarme sólo con los seleccionados. 
                    if (FuncionesComunes.NNInt32(dr[Cons.BAN]) != 0 && FuncionesComunes.NNInt32(dr[Cons.CHENUM]) != 0)
                    {
                        Cab.CHEQUE_ += FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
                    }
                }
            }
            Cab.CHEQUE_ = Math.Round(Cab.CHEQUE_, 4);

            //TRANSFERENCIA:
            Cab.TRANFE_ = 0;
            // Transfers count only when they have a place code, and their amount comes from HABER.
            foreach (DataRow dr in DtTran(0).Rows)
            {
                if (FuncionesComunes.NNInt32(dr[Cons.LUGCOD]) != 0)
                {
                    Cab.TRANFE_ += FuncionesComunes.NNDecimal(dr[Cons.HABER]);
                }
            }
            Cab.TRANFE_ = Math.Round(Cab.TRANFE_, 4);

            //RETENCIONES:
            Cab.TOTRET_ = 0;
            // RetTot values are current here because CalcTot runs CalcRetenciones just before this
            // method.
            foreach (DataRow dr in DtRetDin(0).Rows)
            {
                Cab.TOTRET_ += FuncionesComunes.NNDecimal(dr[Cons.RetTot]);
            }
            Cab.TOTRET_ = Math.Round(Cab.TOTRET_, 4);

            // DESCUENTOS:
            Cab.DESCUE_ = 0;
            foreach (DataRow dr in DtDtos(0).Rows)
            {
                //Si estoy calculando a cuenta especifica, lo que tomo de los Dtos/Rec, es AutoDto (DEBEDIFCUENTA) - AutoRec(RETGAN)
                if (AplicaDtosORecargosAuto && AplicaACuentaEspecifica == FuncionesComunes.NNString(dr[Cons.CODBUS]))
                {
                    // In auto mode the discount row whose CODBUS matches AplicaACuentaEspecifica
                    // receives Descuento - Recargo. Example: 50 - 20 gives 30. CalcTotApli adds
                    // Recargo - Descuento to DEDTOT_ only when AplicaACuentaEspecifica is Cons.No,
                    // so the net adjustment ends up in just one of the two places.
                    dr[Cons.IPROTOT] = Descuento - Recargo;
                }

                Cab.DESCUE_ += FuncionesComunes.NNDecimal(dr[Cons.IPROTOT]);
            }
            Cab.DESCUE_ = Math.Round(Cab.DESCUE_, 2);

            // TOTAL DEL COMPROBANTE:
            Cab.TOTAL_ = Math.Round(Cab.EFECTI_
                + Cab.TARCRE_
                + Cab.TARDEB_
                + Cab.CHEQUE_
                + Cab.TRANFE_
                + Cab.TOTRET_
                + Cab.DESCUE_, 4);

            //Si acepto dtos
            if (!string.IsNullOrEmpty(AceptaDtosConIVADescri()) && EnModoLiqTar)
            {
                // In card-liquidation mode CalcTotApli is not run by CalcTot, so these header
                // fields still hold whatever values they had when this method started.
                Cab.TOTAL_ = Math.Round(Cab.TOTAL_ + Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_
                    + Cab.IVA1_ + Cab.IVA2_ + Cab.RETIVA_, 4);
            }

            // difRedo keeps what rounding to 2 decimals adds. Example: 100.1262 becomes 100.13, so
            // difRedo is 0.0038. Math.Round on decimal sends midpoints to the even digit.
            difRedo = Math.Round(Cab.TOTAL_, 2) - Cab.TOTAL_;
            Cab.TOTAL_ = Math.Round(Cab.TOTAL_, 2);

            return;
        }

        /// <summary>
        /// The EstoyCalculando guard makes a nested call return at once without doing anything. The
        /// finally block clears the flag even when a calculation throws, so the next call is not
        /// blocked.
        /// </summary>
        public void CalcTot()
        {
            //Hago todo así para asegurarme de no asignarme TOTALES al entrar por el evento Pro_TotalizarCelda y a partir de allí significar
            if (EstoyCalculando)
            {
                return;
            }
            try
            {
                EstoyCalculando = true;
                // The order matters. The application or coupon step sets DEDTOT_, Recargo and
                // Descuento, retentions then fill RetTot, and CalcTotValores reads all of them.
                if (EsPagos || EsCobros)
                {
                    if (!EnModoLiqTar)
                    {
                        CalcTotApli();
                    }
                    else
                    {
                        CalcTotCupones();
                    }
                    CalcRetenciones();
                    CalcTotValores();
                }
                else
                {
                    CalcTotArt();
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                EstoyCalculando = false;
            }
        }
        
        //Calcula la rentabilidad global del comprobante. 
        public void CalcularRentabilidadGlobal()
        {
            // Rentabilidad stays 0 for vouchers that are not sales and for sales with no lines.
            Rentabilidad = 0;
            decimal precioCosto = 0;
            decimal precioVL = 0;
            decimal dto = Cab.PORDES_;

            //Tomo los artículos del comprobante y calculo su sumatoria total. (Precio de costo*cantidad)
            //Tomo los artículos del comprobante y calculo su sumatoria total. (Precio de venta*cantidad -dto)
            if (EsVentas && DtDet().Rows.Count > 0)
            {
                foreach (DataRow r in DtDet().Rows)
                {
                    if (r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
                    {
                        decimal CANTIDA = FuncionesComunes.NNDecimal(r[Cons.CANTIDAD]);
                        // A line counts only with a quantity, a non-zero LPRCOD and a CODIGO other
                        // than Cons.No. Its cost and its sale amount after the header discount
                        // PORDES_ are each rounded to 2 decimals.
                        if (CANTIDA != 0 && FuncionesComunes.NNDecimal(r[Cons.LPRCOD]) != 0 && FuncionesComunes.NNString(r[Cons.CODIGO]) != Cons.No)
                        {
                            precioCosto += Math.Round(CANTIDA * FuncionesComunes.NNDecimal(r[Cons.COSTO]), 2);
                            precioVL += Math.Round((FuncionesComunes.NNDecimal(r[Cons.PRECIO]) * CANTIDA * (1 - (dto / 100))), 2);
                        }
                    }
                }

                if (precioCosto != 0 && precioVL != 0)
                {
                    // The markup over cost is a percentage. Example: a cost of 80 and a sale of
                    // 100 give (100/80 - 1) * 100 = 25.00.
                    Rentabilidad = Math.Round(((precioVL / precioCosto) - 1) * 100, 2);
                }
                else
                {
                    Rentabilidad = 0;
                }
            }
        }

        /// <summary>
        /// Builds the header totals from the article lines. It then works out perceptions, the
        /// total with its rounding difference, and the cash, card and transfer totals.
        /// </summary>
        public void CalcTotArt()
        {
            Cab.TOTAL_ = 0;
            Cab.NETO1_ = 0;
            Cab.NETO2_ = 0;
            Cab.NOGRAB_ = 0;
            Cab.IVA1_ = 0;
            Cab.ALICU1_ = 0;
            Cab.IVA2_ = 0;
            Cab.ALICU2_ = 0;
            Cab.DESCUE_ = 0;
            Cab.IMPINT_ = 0;

            //Reseteo los campos de percepciones
            if (EsVentas || CalculaPercepIIBBNLP || ((DtInfoPerIBR != null && DtInfoPerIBR.Rows.Count > 0) || (DtInfoPerMun != null && DtInfoPerMun.Rows.Count > 0)))
            {
                // The perception fields are zeroed only in sales, in NLP mode or when the info
                // tables have rows. Otherwise they keep their earlier values until the purchase
                // branch below sets RETDGR_ again.
                Cab.DEDNET_ = 0;
                Cab.DEDALI_ = 0;
                Cab.RETDGR_ = 0;
                Cab.DEDNE2_ = 0;
                Cab.DEDAL2_ = 0;
                Cab.RETGAN_ = 0;

                Cab.DEDNOG_ = 0;
                Cab.DEDPER_ = 0;
                Cab.RETIVA_ = 0;
            }
            Cab.DEDTOT_ = 0;

            decimal dto = Cab.PORDES_;
            this.DiscrIVA();
            // i2 counts taxed lines. The first taxed line fixes ALICU1_, later lines with that
            // rate go to bucket 1 and any other rate goes to bucket 2. Example: rates 21, 10.5, 21
            // give 1, 2, 1. With a third distinct rate, ALICU2_ holds the last rate seen and IVA2_
            // mixes both.
            int i2 = 1;
            this.CanLineas = 0;
            this.CanArticulos = 0;
            this.CanBultos = 0;
            this.CanKilos = 0;
            this.CanCajas = 0;
                
            foreach (DataRow r in DtDet().Rows)
            {
                if (r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached)
                {
                    decimal CANTIDA = FuncionesComunes.NNDecimal(r[Cons.CANTIDAD]);
                    //Si tiene cantidad y no es una linea de Cuenta (CODIGO)
                    if (CANTIDA != 0 && FuncionesComunes.NNString(r[Cons.CODIGO]) != Cons.No)
                    {
                        // The counters use the CANTIDAD column, while the amounts below multiply
                        // by CANTID.
                        this.CanLineas += 1;
                        this.CanArticulos += CANTIDA;
                        this.CanBultos += FuncionesComunes.NNDecimal(r[Cons.CANBUL]);
                        this.CanKilos += FuncionesComunes.NNDecimal(r[Cons.KILOS]);
                        this.CanCajas += FuncionesComunes.NNDecimal(r[Cons.CANTCAJA]);
                                                
                        // NO GRAVADO
                        if (FuncionesComunes.NNDecimal(r[Cons.IVA1]) == 0)
                        {
                            // SE RESTA EL DESCUENTO TOTAL
                            Cab.NOGRAB_ += (FuncionesComunes.NNDecimal(r[Cons.PRECIO]) * FuncionesComunes.NNDecimal(r[Cons.CANTID])) * (1 - (dto / 100));
                        }
                        else
                        {
                            if (i2 == 1 || Cab.ALICU1_ == FuncionesComunes.NNDecimal(r[Cons.IVA1]))
                            {
                                Cab.ALICU1_ = FuncionesComunes.NNDecimal(r[Cons.IVA1]);
                                // VAT comes from MONCUO times CANTID, and net from PRECIO times
                                // CANTID, both reduced by the header discount. Example: price 100,
                                // VAT 21, quantity 2 and a 10% discount give net 180 and VAT 37.8.
                                Cab.IVA1_ += (FuncionesComunes.NNDecimal(r[Cons.MONCUO]) * FuncionesComunes.NNDecimal(r[Cons.CANTID])) * (1 - (dto / 100));
                                Cab.NETO1_ += (FuncionesComunes.NNDecimal(r[Cons.PRECIO]) * FuncionesComunes.NNDecimal(r[Cons.CANTID])) * (1 - (dto / 100));
                            }
                            else
                            {
                                Cab.ALICU2_ = FuncionesComunes.NNDecimal(r[Cons.IVA1]);
                                Cab.IVA2_ += (FuncionesComunes.NNDecimal(r[Cons.MONCUO]) * FuncionesComunes.NNDecimal(r[Cons.CANTID])) * (1 - (dto / 100));
                                Cab.NETO2_ += (FuncionesComunes.NNDecimal(r[Cons.PRECIO]) * FuncionesComunes.NNDecimal(r[Cons.CANTID])) * (1 - (dto / 100));
                            }
                            i2 += 1;
                        }

                        //DESCUENTO
                        Cab.DESCUE_ += FuncionesComunes.NNDecimal(r[Cons.DIFPOR]) + (((FuncionesComunes.NNDecimal(r[Cons.PRECIO]) / 100) * dto) * FuncionesComunes.NNDecimal(r[Cons.CANTID]));

                        //IMP INTERNO
                        Cab.IMPINT_ += (FuncionesComunes.NNDecimal(r[Cons.CANTID]) * FuncionesComunes.NNDecimal(r[Cons.IMPINTINP]));

                        // For the article whose code equals CodArtSobreFac, DEDTOT_ is increased
                        // by CANCON times CANTID.
                        if (FuncionesComunes.NNString(r[Cons.CODIGO]) == CodArtSobreFac)
                        {
                            Cab.DEDTOT_ += FuncionesComunes.NNDecimal(r[Cons.CANCON]) * FuncionesComunes.NNDecimal(r[Cons.CANTID]);
                        }
                    }
                }
            }

            Cab.NETO1_ = Math.Round(Cab.NETO1_, 4);
            Cab.NETO2_ = Math.Round(Cab.NETO2_, 4);
            Cab.IMPINT_ = Math.Round(Cab.IMPINT_, 4);
            // Internal taxes are added into NOGRAB_, which is how TOTAL_ below includes them.
            Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ + Cab.IMPINT_, 4);
            Cab.IVA1_ = Math.Round(Cab.IVA1_, 4);
            Cab.IVA2_ = Math.Round(Cab.IVA2_, 4);
            Cab.DESCUE_ = Math.Round(Cab.DESCUE_, 4);

            if (EsCompras)
            {
                //Si es PIIBB es NLP, tengo que calcular percepciones en compras
                if (CalculaPercepIIBBNLP)
                {
                    // In purchases, NLP mode calculates perceptions. Otherwise, when the
                    // perception grid is in use, RETDGR_ is the sum of its rows.
                    CalcPercepcionesPorCompras();
                }
                else if (ConGrillaDePercepciones())
                {
                    //Sólo en compras. remito adentro porque en DtPer, tiene que haber registros
                    Cab.RETDGR_ = 0;

                    foreach (DataRow r in DtPer(0).Rows)
                    {
                        Cab.RETDGR_ += FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);
                    }
                }
                InfoPerIBRVtas = 0;
                InfoPerIBRVtasNeto = 0;
                if (DtInfoPerIBR != null && DtInfoPerIBR.Rows.Count > 0)
                {
                    foreach (DataRow r in DtInfoPerIBR.Rows)
                    {
                        InfoPerIBRVtasNeto += FuncionesComunes.NNDecimal(r[Cons.NOGRIVNR]);
                        InfoPerIBRVtas += FuncionesComunes.NNDecimal(r[Cons.PERTOT]);
                    }
                    Cab.RETDGR_ += InfoPerIBRVtas;
                    Cab.DEDNET_ += InfoPerIBRVtasNeto;
                    // The effective rate is RETDGR_ over DEDNET_. Example: 30 over 1000 gives
                    // 3.00, and a net of 0 gives 0 instead of dividing.
                    Cab.DEDALI_ = Cab.DEDNET_ == 0 ? 0 : Math.Round((Cab.RETDGR_ / Cab.DEDNET_) * 100, 2);
                }

                InfoPerMunVtas = 0;
                InfoPerMunVtasNeto = 0;
                if (DtInfoPerMun != null && DtInfoPerMun.Rows.Count > 0)
                {
                    foreach (DataRow r in DtInfoPerMun.Rows)
                    {
                        InfoPerMunVtasNeto += FuncionesComunes.NNDecimal(r[Cons.NOGRIVNR]);
                        InfoPerMunVtas += FuncionesComunes.NNDecimal(r[Cons.PERTOT]);
                    }
                    // The municipal info rows fill the second set of fields, RETGAN_, DEDNE2_ and
                    // DEDAL2_, the same way.
                    Cab.RETGAN_ += InfoPerMunVtas;
                    Cab.DEDNE2_ += InfoPerMunVtasNeto;
                    Cab.DEDAL2_ = Cab.DEDNE2_ == 0 ? 0 : Math.Round((Cab.RETGAN_ / Cab.DEDNE2_) * 100, 2);
                }
            }
            //Remitos / Sin NETO
            else if (!string.IsNullOrEmpty(EsApartirDe) && Com.SIGNO_ == Cons.ComSig && TomaPercepOriginal)
            {
                //Me fijo si ya tengo percepciones. Existen y son remitos, los cargo. Pasan distintas cosas, los remitos pueden tener/no tener importe en neto
                if (NetoOriginal != Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_)
                {
                    //Recalculo en el caso de que haya habido una modificacion en el neto
                    CalcPercepcionesPorVentas();
                }
                else
                {
                    // For a voucher made from another one with sign ComSig and TomaPercepOriginal
                    // set, the origin's perceptions are reused only while the net still equals
                    // NetoOriginal. A changed net takes the recalculation branch above.
                    SumaPercepcionesDelOrigen();
                }
            }
            else
            {
                // Every other voucher recalculates its sales perceptions from the totals set
                // above.
                CalcPercepcionesPorVentas();
            }

            // DESCUE_ is not part of the sum, because the header discount has already been taken
            // out of each line's net, untaxed and VAT.
            Cab.TOTAL_ = Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_ + Cab.IVA1_ +
                Cab.IVA2_ + Cab.RETIVA_ + Cab.RETDGR_ + Cab.RETGAN_;

            // Unlike CalcTotValores, this difference is measured on the amount times TASA_.
            // Example: a TOTAL_ of 100.1234 at TASA_ 2 gives 200.25 - 200.2468 = 0.0032.
            difRedo = Math.Round(Cab.TOTAL_ * Cab.TASA_, 2) - (Cab.TOTAL_ * Cab.TASA_);
            Cab.TOTAL_ = Math.Round(Cab.TOTAL_, 2);

            #region EFECTIVO
            Cab.EFECTI_ = 0;
            // Here cash is added up from IPROTOT and is not rounded, while CalcTotValores uses
            // HABER.
            foreach (DataRow r in DtEfe(0).Rows)
            {
                Cab.EFECTI_ += FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);
            }
            #endregion

            #region TARJETAS
            Cab.TARCRE_ = 0;
            Cab.TARDEB_ = 0;

            // Every coupon row counts here, without the VAL1 or CHENUM checks used in
            // CalcTotValores.
            foreach (DataRow r in DtCup(0).Rows)
            {
                if (FuncionesComunes.NNInt16(r[Cons.CONTIP]) == 2)
                {
                    Cab.TARDEB_ += FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);
                }
                else
                {
                    Cab.TARCRE_ += FuncionesComunes.NNDecimal(r[Cons.IPROTOT]);
                }
            }
            Cab.TARCRE_ = Math.Round(Cab.TARCRE_, 4);
            Cab.TARDEB_ = Math.Round(Cab.TARDEB_, 4);
            #endregion

            #region TRANSFERENCIAS
            Cab.TRANFE_ = 0;
            foreach (DataRow r in DtTran(0).Rows)
            {
                // Transfers without a place code are skipped, as in CalcTotValores.
                if (FuncionesComunes.NNInt32(r[Cons.LUGCOD]) != 0)
                {
                    Cab.TRANFE_ += FuncionesComunes.NNDecimal(r[Cons.HABER]);
                }
            }
            Cab.TRANFE_ = Math.Round(Cab.TRANFE_, 4);
            #endregion
        }
        #endregion
    }
}
