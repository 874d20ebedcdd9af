/*
 * Computes the perception amounts on a voucher and supports the formula-driven retention
 * calculation. For sales, CalcPercepcionesPorVentas clears the tax rows in DtDetImp(), builds each
 * row's taxable base from the detail lines in DtDet(), then sets an amount and rate on each row
 * that passes the TIPO = 4 filter. For purchases, CalcPercepcionesPorCompras takes the base from
 * the header discount instead. Both add to the running totals on Cab rather than resetting them,
 * so whatever Cab already holds stays in the sums. EvaluarFormulas walks the arrayRet rows in
 * order and calls FormatQuery, which binds parameters on the shared EN.DB and runs the SQL
 * embedded in a formula. PasarPedidosAHistoricos moves billed quantities of the remitos linked to
 * an entry into their history field, inside the current transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SylaVel;
using BE_Stock;
using Comunes;
using Serilog;
using Dapper;
using SqlKata;
using SqlKata.Compilers;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {

        /// <summary>
        /// For entry idAsiento, collects the remito ids referenced by its detail lines. For each
        /// remito it reads the detail rows with CANFAC &gt; 0 and, for each row whose
        /// DETMOVNOCONART record passes Validar, moves the billed quantity into CANHIS_ and leaves
        /// the unbilled remainder in CANTID_. Example: CANTID 10 and CANFAC 4 become CANHIS 4 and
        /// CANTID 6. Every read runs on EN.DB.command's transaction.
        /// </summary>
        void PasarPedidosAHistoricos(int idAsiento)
        {

            // Detail and header are joined on NUMINT_ so the filter can use the detail's IDASIE.
            // Distinct keeps each remito to one pass even when several lines point to it.
            var query = new SqlKata.Query(DE.TablaDet.Tabla())
            .Select(DE.TablaDet.IDREMI())
            .Join(DE.Tabla.Tabla(),$"{DE.TablaDet.Tabla()}.NUMINT_",$"{DE.Tabla.Tabla()}.NUMINT_")
            .Where(DE.TablaDet.IDASIE(), idAsiento)
            .Distinct();

            // The Firebird compiler is created once and reused for every per-remito query in the
            // loop below.
            var compiler = new FirebirdCompiler();
            var sqlResult = compiler.Compile(query);

            // Passing the command's transaction lets the read take part in the transaction the
            // caller already has open.
            var idRemitos = EN.DB.connection.Query<int>(sqlResult.Sql, sqlResult.NamedBindings, EN.DB.command.Transaction).ToList();
            // An empty result leaves everything untouched.
            if (idRemitos != null && idRemitos.Count > 0)
            {
                foreach (var idRemi in idRemitos)
                {
                    // The detail table name comes from a format template filled in with the remito
                    // id. Only rows with something billed (CANFAC > 0) are returned.
                    var query1 = new SqlKata.Query().FromRaw(string.Format(VTRemitos.TablaDet.Tabla(), idRemi)).Select(VTRemitos.TablaDet.NUMINT(), VTRemitos.TablaDet.CANTID(), VTRemitos.TablaDet.CANFAC()).Where(VTRemitos.TablaDet.CANFAC(),">",0);
                    var sqlResult1 = compiler.Compile(query1);

                    // The tuple receives the three selected columns in select order: NUMINT,
                    // CANTID, CANFAC.
                    var rowsList = EN.DB.connection.Query<(int NUMINT_, decimal CANTID_, decimal CANFAC_)>(sqlResult1.Sql, sqlResult1.NamedBindings, EN.DB.command.Transaction).ToList();
                    // One instance serves every row. NUMINT_ is set anew before each Validar, and
                    // only rows for which Validar returns true are modified.
                    DETMOVNOCONART p = new DETMOVNOCONART(EN);
                    foreach (var (NUMINT_, CANTID_, CANFAC_) in rowsList)
                    {
                        p.NUMINT_ = NUMINT_;
                        if (p.Validar())
                        {
                            p.CANHIS_ = CANFAC_;
                            // CANTID_ keeps only what is still unbilled. The billed part now lives
                            // in CANHIS_.
                            p.CANTID_ = CANTID_ - CANFAC_;
                            p.Modificar();
                        }
                    }
                }
            }


        }


        /// <summary>
        /// Unlike the Calc methods, this does not recompute anything. It adds the IMPORTE and
        /// DEDUCC already stored on each TIPO = 4 row into the Cab totals for that tax kind, and
        /// re-derives each effective percentage.
        /// </summary>
        private void SumaPercepcionesDelOrigen()
        {
            IMPUESTOS imp = new IMPUESTOS(EN);

            foreach (DataRow dr in DtDetImp().Select(ImpRetencion.Tabla() + ".TIPO = 4"))
            {
                // SetProperty loads the row into imp so TIPO_ can choose the branch. TIPO_ values
                // outside the three cases add nothing.
                imp.SetProperty(dr);
                decimal monto = dr[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal();
                decimal monTot = dr[ImpRetencion.Tabla() + "_IMPORTE"].NNDecimal();

                switch ((FuncionesComunes.ETipoImpuesto)imp.TIPO_)
                {

                    case FuncionesComunes.ETipoImpuesto.Nacional:
                        // Rows with a zero base are skipped, as is the whole national branch when
                        // CalculaPercepIVA is off.
                        if (CalculaPercepIVA && monto != 0)
                        {
                            Cab.RETIVA_ += monTot;
                            Cab.DEDNOG_ += monto;
                            // The percentage comes from the running totals, so it is a weighted
                            // average across rows. Example: rows of 30/1000 and 10/500 give 40 /
                            // 1500 * 100 = 2.67.
                            Cab.DEDPER_ = Math.Round((Cab.RETIVA_ / Cab.DEDNOG_) * 100, 2);
                        }
                        break;
                    case FuncionesComunes.ETipoImpuesto.Provincial:
                        // Same accumulation for provincial rows, into RETDGR_, DEDNET_ and
                        // DEDALI_.
                        if (CalculaPercepIIBB && monto != 0)
                        {
                            Cab.RETDGR_ += monTot;
                            Cab.DEDNET_ += monto;
                            Cab.DEDALI_ = Math.Round((Cab.RETDGR_ / Cab.DEDNET_) * 100, 2);
                        }
                        break;
                    case FuncionesComunes.ETipoImpuesto.Municipal:
                        // Same accumulation for municipal rows, into RETGAN_, DEDNE2_ and DEDAL2_.
                        if (CalculaPercepMunicipal && monto != 0)
                        {
                            Cab.RETGAN_ += monTot;
                            Cab.DEDNE2_ += monto;
                            Cab.DEDAL2_ = Math.Round((Cab.RETGAN_ / Cab.DEDNE2_) * 100, 2);
                        }
                        break;

                }
            }


        }

       

        /// <summary>
        /// Reglas para anular percepción por mínimo no imponible según se calcule en ventas o compras
        /// </summary>
        /// <param name="monto"></param>
        /// <param name="minimo"></param>
        /// <returns></returns>
        private bool AnularPercepcionPorMinimo(decimal monto, decimal minimo)
        {
            // An amount at or above the minimum is always kept; 50 against a minimum of 50 stays.
            // Below the minimum it is cancelled unless all three of these hold: EsApartirDe is
            // non-empty, Com.SIGNO_ equals Cons.ComSig, and TomaPercepOriginal is set.
            if (monto >= minimo)
                return false;

            // Esta regla solo aplica a percepciones de compras
            if (!string.IsNullOrEmpty(EsApartirDe) && Com.SIGNO_==Cons.ComSig && TomaPercepOriginal)
                return false;

            // Below the minimum and not covered by that exception, so the caller zeroes both
            // amount and rate.
            return true;
        }

        /// <summary>
        /// Returns null when delivery locality is off, when LOCENT_ is not positive, or when the
        /// locality fails Validar. A null tells the helpers below to leave the decision to the
        /// customer's own locality.
        /// </summary>
        private LOCALIDADES LocalidadEntregaPercepciones()
        {
            if (!ConLocalidadEntrega || Cab.LOCENT_ <= 0)
                return null;

            LOCALIDADES loc = new LOCALIDADES(EN) { NUMERO_ = Cab.LOCENT_ };
            return loc.Validar() ? loc : null;
        }

        /// <summary>
        /// Three-state answer. Null means no decision is possible here, because there is no
        /// delivery locality or the tax has no province. Otherwise it says whether the tax's
        /// province matches the delivery province. Callers use ?? so that null falls back to their
        /// own test.
        /// </summary>
        private static bool? AplicaProvincialPorEntrega(IMPUESTOS imp, LOCALIDADES entrega)
        {
            if (entrega == null || imp.PROVIN_ <= 0)
                return null;

            return imp.PROVIN_ == entrega.PROVIN_;
        }

        /// <summary>
        /// Same pattern for municipal taxes. It compares the tax's LOCALI_ with the delivery
        /// locality's NUMERO_.
        /// </summary>
        private static bool? AplicaMunicipalPorEntrega(IMPUESTOS imp, LOCALIDADES entrega)
        {
            if (entrega == null || imp.LOCALI_ <= 0)
                return null;

            return imp.LOCALI_ == entrega.NUMERO_;
        }

        /// <summary>
        /// Works in three phases. It zeroes DEDUCC, ALICUOTA and IMPORTE on the tax rows, then adds
        /// each eligible detail line's base into every matching tax row's DEDUCC. Finally, for each
        /// TIPO = 4 row, it turns that base into an amount and rate and adds both to the Cab
        /// totals. The phases must run in this order: the last one reads the DEDUCC that the second
        /// one built.
        /// </summary>
        private void CalcPercepcionesPorVentas()
        {
            // La entrega se utiliza solo para elegir la norma de percepción.
            LOCALIDADES locEntrega = LocalidadEntregaPercepciones();

            // The header discount percentage applies to every line, through the factor (1 - PORDES
            // / 100).
            decimal xPorDesc = Cab.PORDES_;
            // Para calcular con el importe neto de IVA al descuento (en operaciones excentas y exportaciones sumamos el IVA antes de descontar)
            bool discrIVA = !DiscrIVA();

            // Limpiar impuestos del detalle para procesarlo
            if (DtDetImp() == null || DtDetImp().Select(ImpRetencion.Tabla()).Length == 0)
                return;

            // This reset is needed because the base is built with += further down. Without it, a
            // second call would add its base on top of the first.
            foreach (DataRow drdetret in DtDetImp().Select(ImpRetencion.Tabla()))
            {
                drdetret[ImpRetencion.Tabla() + "_DEDUCC"] = 0;
                drdetret[ImpRetencion.Tabla() + "_ALICUOTA"] = 0;
                drdetret[ImpRetencion.Tabla() + "_IMPORTE"] = 0;
            }





            //Calcular el neto  de todos los rubros gravados para la percepcion
            IMPUESTOS imp = new IMPUESTOS(EN);

            // Each live detail line is offered to every tax row, so one line can feed several
            // taxes.
            foreach (DataRow dr in DtDet().Rows)
            {
                // Lines that are deleted, detached, zero in quantity or amount, or marked "*" in
                // CANINF are skipped. Reading the fields of a deleted DataRow would throw.
                if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached ||
                    dr[Det.Tabla() + "_CANTID"].NNDecimal() == 0 ||
                    dr[Det.Tabla() + "_IMPORT"].NNDecimal() == 0 || dr[Det.Tabla() + "_CANINF"].NNString() == "*")
                    continue;

                //Recorrer los importes a acumular
                foreach (DataRow drimp in DtDetImp().Select(ImpRetencion.Tabla()))
                {
                    imp.SetProperty(drimp);
                    // impdeduc resets to 0 for each tax row. A tax whose conditions fail therefore
                    // adds nothing to its DEDUCC.
                    decimal impdeduc = 0;
                    switch ((FuncionesComunes.ETipoImpuesto)imp.TIPO_)
                    {

                        case FuncionesComunes.ETipoImpuesto.Nacional:
                            // National taxes test the product type against imp.TIPPRO_ and also
                            // require the line's VAT rate to equal the tax's IVA_. The provincial
                            // and municipal cases read TIPPRO from the row instead and have no
                            // VAT-rate condition.
                            if (CalculaPercepIVA && EsProductoDePercepcion(dr[$"{Det.Tabla()}_TIDE"].NNInt16(), imp.TIPPRO_) &&
                                EsArticuloDePercepcion(imp.NUMERO_, dr[$"{Det.Tabla()}_CODIGO"].NNString()) &&
                                dr[$"{Det.Tabla()}_IVA"].NNDecimal() == imp.IVA_)
                            {
                                if (drimp[$"{ImpRetencion.Tabla()}_METBAS"].NNInt16() == 2 && discrIVA)
                                {
                                    // METBAS 2 with discrIVA adds the line's VAT to the base.
                                    // Example: NETO 100, CANTID 2, PORDES 10 and IVA 21 give 100 *
                                    // 2 * 0.9 * 1.21 = 217.8. The else branch would give 180.
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100) * (1 + (dr[Det.Tabla() + "_IVA"].NNDecimal() / 100));
                                }
                                else
                                {
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100);
                                }
                            }

                            break;
                        case FuncionesComunes.ETipoImpuesto.Provincial:
                            if (CalculaPercepIIBB && EsProductoDePercepcion(dr[$"{Det.Tabla()}_TIDE"].NNInt16(), drimp[$"{ImpRetencion.Tabla()}_TIPPRO"].NNString()) && EsArticuloDePercepcion(imp.NUMERO_, dr[$"{Det.Tabla()}_CODIGO"].NNString()))
                            {
                                if (drimp[$"{ImpRetencion.Tabla()}_METBAS"].NNInt16() == 2  && discrIVA)
                                {
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100) * (1 + (dr[Det.Tabla() + "_IVA"].NNDecimal() / 100));
                                }
                                else
                                {
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100);
                                }
                            }
                            break;
                        case FuncionesComunes.ETipoImpuesto.Municipal:
                            if (CalculaPercepMunicipal && EsProductoDePercepcion(dr[$"{Det.Tabla()}_TIDE"].NNInt16(), drimp[$"{ImpRetencion.Tabla()}_TIPPRO"].NNString()) && EsArticuloDePercepcion(imp.NUMERO_, dr[$"{Det.Tabla()}_CODIGO"].NNString()))
                            {
                                if (drimp[$"{ImpRetencion.Tabla()}_METBAS"].NNInt16() == 2 && discrIVA)
                                {
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100) * (1 + (dr[Det.Tabla() + "_IVA"].NNDecimal() / 100));
                                }
                                else
                                {
                                    impdeduc = dr[Det.Tabla() + "_NETO"].NNDecimal() * dr[Det.Tabla() + "_CANTID"].NNDecimal() * (1 - xPorDesc / 100);
                                }
                            }
                            break;
                    }
                    // The base accumulates across all detail lines. Every tax row is written, even
                    // when impdeduc is 0.
                    drimp[ImpRetencion.Tabla() + "_DEDUCC"] = drimp[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal() + impdeduc;
                }
            }




            //Calculo percepciones finales por ventas
            foreach (DataRow dr in DtDetImp().Select(ImpRetencion.Tabla() + ".TIPO = 4"))
            {
                // Only rows that pass the TIPO = 4 filter get an amount. Rows for subjects
                // excluded through NOSUJE_ are skipped and keep the zeros from the reset.
                imp.SetProperty(dr);

                // Calculo de percepciones
                if (EsSujetoExcluidoPercep(imp.NOSUJE_))
                    continue;

                // monTot and xAliPer start at 0. Every branch that does not apply therefore ends
                // up writing zero amount and zero rate to the row.
                decimal monto = dr[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal();
                decimal monTot = 0;
                decimal xAliPer = 0;

                switch ((FuncionesComunes.ETipoImpuesto)imp.TIPO_)
                {
                    case FuncionesComunes.ETipoImpuesto.Nacional:
                        // If the customer has NOPERC_, nothing reaches the totals. Otherwise the
                        // base is added to the totals even when the locality test fails and monTot
                        // stays 0.
                        if (CalculaPercepIVA && monto != 0)
                        {
                            if (!Tit.NOPERC_)
                            {
                                if (imp.PTODOS_ || imp.LOCALI_ == Tit.LOCALI_)
                                {
                                    xAliPer = imp.ALICUO_;
                                    // The amount is rounded to four decimals. Example: ALICUO 3 on
                                    // a base of 1000 gives 30.0000.
                                    monTot = Math.Round((xAliPer * monto / 100), 4);
                                    if (AnularPercepcionPorMinimo(monTot, imp.MINIMO_))
                                    {
                                        monTot = 0;
                                        xAliPer = 0;
                                    }
                                }

                                Cab.RETIVA_ += monTot;
                                Cab.DEDNOG_ += monto;
                                Cab.DEDPER_ = Math.Round((Cab.RETIVA_ / Cab.DEDNOG_) * 100, 2);
                            }
                        }
                        break;
                    case FuncionesComunes.ETipoImpuesto.Provincial:
                        if (CalculaPercepIIBB && monto != 0)
                        {
                            // A delivery province, when one is available, decides alone. Otherwise
                            // the customer's locality must pass Validar, and the tax must apply to
                            // everyone, match that province, or be flagged as an exception by the
                            // register.
                            bool? aplicaProvincia = AplicaProvincialPorEntrega(imp, locEntrega);
                            bool esExcep = false;
                            // The register rate is looked up only when delivery does not already
                            // rule the tax out. esExcep is set by reference during that lookup.
                            decimal alicPadron = aplicaProvincia == false ? 0 : GetAlicuotaPercepPadron(imp.NUMERO_, Tit.CUIT_, ref esExcep);


                            // The shared Locali field is overwritten with the customer's locality.
                            // It is validated only when aplicaProvincia is null, because ??
                            // short-circuits otherwise.
                            Locali.NUMERO_ = Tit.LOCALI_;
                            if (aplicaProvincia ?? (Locali.Validar() && (imp.PTODOS_ || imp.PROVIN_ == Locali.PROVIN_ || esExcep)))
                            {
                                // Exception path: the register rate is used, and a zero register
                                // rate leaves the perception at zero.
                                if (esExcep)
                                {
                                    if (alicPadron != 0)
                                    {
                                        xAliPer = alicPadron;
                                        // Multilateral coefficient: when the tax's NROCMU_ equals
                                        // the account's REGIBR_ and PORCMU_ is non-zero, the rate
                                        // is scaled by PORCMU_ percent. Example: 3 / 100 * 50 =
                                        // 1.5.
                                        if (imp.NROCMU_ == Cta.REGIBR_ && imp.PORCMU_ != 0)
                                        {
                                            xAliPer = xAliPer / 100 * imp.PORCMU_;
                                        }

                                        monTot = Math.Round((xAliPer * monto / 100), 4);
                                        if (AnularPercepcionPorMinimo(monTot, imp.MINIMO_))
                                        {
                                            monTot = 0;
                                            xAliPer = 0;
                                        }
                                    }

                                }
                                else
                                {
                                    // When imp.PADRON_ is set and the case is not an exception, no
                                    // amount is computed and the row gets zeros.
                                    if (!imp.PADRON_)
                                    {
                                        // With ALICLI_, both the rate and the minimum come from
                                        // the account's IIBB register (the shared RegIBR field),
                                        // not from the tax.
                                        if (imp.ALICLI_)
                                        {
                                            // Alícuota percepción del registro del cliente
                                            RegIBR.NUMERO_ = Cta.REGIBR_;
                                            if (RegIBR.Validar())
                                            {
                                                xAliPer = RegIBR.ALIPER_;
                                                monTot = Math.Round((xAliPer * monto / 100), 4);
                                                if (AnularPercepcionPorMinimo(monTot, RegIBR.MINPER_))
                                                {
                                                    monTot = 0;
                                                    xAliPer = 0;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            xAliPer = imp.ALICUO_;
                                            //Si es un CCMM debemos multiplicar por su coeficiente
                                            if (imp.NROCMU_ == Cta.REGIBR_ && imp.PORCMU_ != 0)
                                            {
                                                xAliPer = xAliPer / 100 * imp.PORCMU_;
                                            }

                                            monTot = Math.Round((xAliPer * monto / 100), 4);
                                            if (AnularPercepcionPorMinimo(monTot, imp.MINIMO_))
                                            {
                                                monTot = 0;
                                                xAliPer = 0;
                                            }
                                        }
                                    }
                                }
                            }
                            // The base is added even when no perception applied, which lowers the
                            // weighted percentage in DEDALI_.
                            Cab.RETDGR_ += monTot;
                            Cab.DEDNET_ += monto;
                            Cab.DEDALI_ = Math.Round((Cab.RETDGR_ / Cab.DEDNET_) * 100, 2);
                        }
                        break;
                    case FuncionesComunes.ETipoImpuesto.Municipal:
                        if (CalculaPercepMunicipal && monto != 0)
                        {
                            // A delivery locality decides alone when present. Otherwise the tax
                            // must apply to all, or its locality must equal the customer's.
                            bool? aplicaMunicipio = AplicaMunicipalPorEntrega(imp, locEntrega);
                            if (aplicaMunicipio ?? (imp.PTODOS_ || imp.LOCALI_ == Tit.LOCALI_))
                            {
                                if (imp.ALICLI_)
                                {
                                    // With ALICLI_, the rate and minimum come from the register
                                    // named by the customer's REGGAN_. If that register fails
                                    // Validar, the amount stays 0.
                                    REGGAN rgan = new REGGAN(EN) { NUMERO_ = Tit.REGGAN_ };
                                    if (rgan.Validar())
                                    {
                                        xAliPer = rgan.ALIPER_;
                                        monTot = Math.Round((xAliPer * monto / 100), 4);
                                        if (AnularPercepcionPorMinimo(monTot, rgan.MINPER_))
                                        {
                                            monTot = 0;
                                            xAliPer = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    xAliPer = imp.ALICUO_;
                                    monTot = Math.Round((xAliPer * monto / 100), 4);
                                    if (AnularPercepcionPorMinimo(monTot, imp.MINIMO_))
                                    {
                                        monTot = 0;
                                        xAliPer = 0;
                                    }
                                }
                            }

                            // Municipal results are summed into the RETGAN_, DEDNE2_ and DEDAL2_
                            // fields.
                            Cab.RETGAN_ += monTot;
                            Cab.DEDNE2_ += monto;
                            Cab.DEDAL2_ = Math.Round((Cab.RETGAN_ / Cab.DEDNE2_) * 100, 2);
                        }
                        break;
                }

                // Written for every non-excluded TIPO = 4 row, whether or not a perception
                // applied.
                dr[ImpRetencion.Tabla() + "_IMPORTE"] = monTot;
                dr[ImpRetencion.Tabla() + "_ALICUOTA"] = xAliPer;
            }
        }

        /// <summary>
        /// Purchase perceptions are limited to provincial NLP rows. The base is not built from
        /// detail lines: a row with _TIPO 2 and METBAS 3 takes the header discount DESCUE_.
        /// Minimums are checked by direct comparison, so the exception in AnularPercepcionPorMinimo
        /// plays no part here.
        /// </summary>
        private void CalcPercepcionesPorCompras()
        {
            // La entrega se utiliza solo para elegir la norma de percepción.
            LOCALIDADES locEntrega = LocalidadEntregaPercepciones();
            // Limpiar impuestos del detalle para procesarlo
            if (DtDetImp() == null || DtDetImp().Select(ImpRetencion.Tabla()).Length == 0)
                return;

            // This reset keeps the DESCUE_ addition below from stacking up over repeated calls.
            foreach (DataRow drdetret in DtDetImp().Select(ImpRetencion.Tabla()))
            {
                drdetret[ImpRetencion.Tabla() + "_DEDUCC"] = 0;
                drdetret[ImpRetencion.Tabla() + "_ALICUOTA"] = 0;
                drdetret[ImpRetencion.Tabla() + "_IMPORTE"] = 0;
            }

            //Calcular el neto  de todos los rubros gravados para la percepcion
            foreach (DataRow drimp in DtDetImp().Select(ImpRetencion.Tabla()))
            {
                // Only rows with _TIPO 2 and METBAS 3, and only while CalculaPercepIIBBNLP is on,
                // get a base. All other rows keep DEDUCC 0, so the final loop skips them through
                // monto != 0.
                if (drimp[ImpRetencion.Tabla() + "_TIPO"].NNInt16() == 2 && CalculaPercepIIBBNLP && drimp[$"{ImpRetencion.Tabla()}_METBAS"].NNInt16() == 3)
                {
                    drimp[ImpRetencion.Tabla() + "_DEDUCC"] = drimp[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal() + Cab.DESCUE_;
                }
            }

            //Calcular percepciones finales por compras
            IMPUESTOS imp = new IMPUESTOS(EN);
            foreach (DataRow dr in DtDetImp().Select(ImpRetencion.Tabla() + ".TIPO = 4"))
            {
                imp.SetProperty(dr);
                if (EsSujetoExcluidoPercep(imp.NOSUJE_))
                    continue;

                decimal monto = dr[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal();
                decimal monTot = 0;
                decimal xAliPer = 0;

                // Only TIPO_ 2 rows with a non-zero base are computed. Any other TIPO = 4 row gets
                // zero amount and zero rate.
                if (imp.TIPO_ == 2 && CalculaPercepIIBBNLP && monto != 0)
                {
                    Locali.NUMERO_ = Tit.LOCALI_;
                    bool? aplica = AplicaProvincialPorEntrega(imp, locEntrega);
                    // A delivery province decides first. Otherwise the customer's locality must
                    // pass Validar, and the tax must apply to all or match that province.
                    if (aplica ?? (Locali.Validar() && (imp.PTODOS_ || imp.PROVIN_ == Locali.PROVIN_)))
                    {
                        if (imp.ALICLI_)
                        {
                            // Alícuota percepción del registro del cliente
                            RegIBR.NUMERO_ = Cta.REGIBR_;
                            if (RegIBR.Validar())
                            {
                                xAliPer = RegIBR.ALIPER_;
                                monTot = Math.Round((xAliPer * monto / 100), 4);
                                // Amounts below the register's MINPER_ are zeroed together with
                                // their rate.
                                if (monTot < RegIBR.MINPER_)
                                {
                                    monTot = 0;
                                    xAliPer = 0;
                                }
                            }
                        }
                        else
                        {
                            xAliPer = imp.ALICUO_;
                            monTot = Math.Round((xAliPer * monto / 100), 4);
                            if (monTot < imp.MINIMO_)
                            {
                                monTot = 0;
                                xAliPer = 0;
                            }
                        }
                    }
                    Cab.RETDGR_ += monTot;
                    Cab.DEDNET_ += monto;
                    // DEDALI_ comes from this row alone, not from the running totals. Example: 15
                    // on a base of 1000 gives 1.5.
                    Cab.DEDALI_ = Math.Round((monTot / monto) * 100, 2);
                }

                dr[ImpRetencion.Tabla() + "_IMPORTE"] = monTot;
                dr[ImpRetencion.Tabla() + "_ALICUOTA"] = xAliPer;
            }
        }
        #region Convenio Multilateral
        /// <summary>
        /// Retención IIBB NLP
        /// </summary>
        public decimal RetIIBBNLP
        {
            // Returns the IMPORTE of the first row with _TIPO 2, non-zero IMPORTE and METBAS 3, or
            // 0 if none. The two properties below use the same test, so all three describe the
            // same row.
            get
            {
                if (CalculaPercepIIBBNLP && DtDetImp() != null && DtDetImp().Rows.Count > 0)
                {
                    foreach (DataRow dr in DtDetImp().Rows)
                    {
                        if (dr[ImpRetencion.Tabla() + "_TIPO"].NNInt16() == 2 && dr[ImpRetencion.Tabla() + "_IMPORTE"].NNDecimal() != 0 && dr[ImpRetencion.Tabla() + "_METBAS"].NNDecimal() == 3)
                        {
                            return dr[ImpRetencion.Tabla() + "_IMPORTE"].NNDecimal();
                        }
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Retención IIBBNLP Base imponible
        /// </summary>
        public decimal RetIIBBNLPBaseIm
        {
            // Base (DEDUCC) of the row picked by the same test as RetIIBBNLP, or 0.
            get
            {
                if (CalculaPercepIIBBNLP && DtDetImp() != null && DtDetImp().Rows.Count > 0)
                {
                    foreach (DataRow dr in DtDetImp().Rows)
                    {
                        if (dr[ImpRetencion.Tabla() + "_TIPO"].NNInt16() == 2 && dr[ImpRetencion.Tabla() + "_IMPORTE"].NNDecimal() != 0 && dr[ImpRetencion.Tabla() + "_METBAS"].NNDecimal() == 3)
                        {
                            return dr[ImpRetencion.Tabla() + "_DEDUCC"].NNDecimal();
                        }
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Retención IIBBNLP Alicuota
        /// </summary>
        public decimal RetIIBBNLPAlicuota
        {
            // Rate (ALICUOTA) of the row picked by the same test as RetIIBBNLP, or 0.
            get
            {
                if (CalculaPercepIIBBNLP && DtDetImp() != null && DtDetImp().Rows.Count > 0)
                {
                    foreach (DataRow dr in DtDetImp().Rows)
                    {
                        if (dr[ImpRetencion.Tabla() + "_TIPO"].NNInt16() == 2 && dr[ImpRetencion.Tabla() + "_IMPORTE"].NNDecimal() != 0 && dr[ImpRetencion.Tabla() + "_METBAS"].NNDecimal() == 3)
                        {
                            return dr[ImpRetencion.Tabla() + "_ALICUOTA"].NNDecimal();
                        }
                    }
                }

                return 0;
            }
        }
        #endregion
        #region Evaluacion de formulas

        /// <summary>
        /// Reads the RETDET rows for voucher type sCom, ordered by IMPRETENCION.
        /// </summary>
        private DataTable GetRetDet(string sCom)
        {
            string strSQL = "SELECT * " +
                "FROM RETDET " +
                "WHERE RETDET.TIPCOM = @TIPCOM " +
                "ORDER BY IMPRETENCION";
            // The parameter is registered on the shared EN.DB before EN.Query, which runs the
            // statement with it.
            this.EN.DB.AddParameter<string>("@TIPCOM", sCom);
            return this.EN.Query(strSQL);
        }

        /// <summary>
        /// Evalua formulas de retenciones con los valores que tengan los imformes. La ultima formula calculada vuelve como importe total
        /// </summary>
        private decimal EvaluarFormulas()
        {
            // Evaluates the arrayRet rows in order. Each row's value goes into DEDUCC and its
            // status into RETORNO. The return value is the DEDUCC of the last row that finished
            // without error, rounded to six decimals. A failing row raises HayEvento, stores the
            // exception message in RETORNO, and leaves the previous return value unchanged.
            string sError = ""; string sFormula = ""; decimal xRetVal = 0;
            for (int i = 0; i < arrayRet.Length; i++)
            {
                sFormula = arrayRet[i]["FORMULA"].NNString();
                // " And " is rewritten to " && " before the expression reaches the evaluator.
                sFormula = sFormula.Replace(" And ", " && ");
                string sVarName = arrayRet[i]["IDRELACION"].NNString();
                try
                {
                    sError = sVarName + " = " + sFormula;
                    // TIPO 1 rows are not evaluated. Their DEDUCC is handed to EvaRet_GetVariable
                    // by reference, and whatever comes back is stored.
                    if (arrayRet[i]["TIPO"].NNInt32() == 1) //Si es 1  el campo contiene alícuota!!!!
                    {
                        object valor = arrayRet[i]["DEDUCC"];
                        EvaRet_GetVariable(sVarName, ref valor);
                        arrayRet[i]["RETORNO"] = "OK";
                        arrayRet[i]["DEDUCC"] = valor;
                    }
                    else
                    {
                        #region buscar total
                        // For formulas with the total-search marker, the embedded query runs only
                        // when Tit.NUMINT_ differs from the cached PARAM. Example: evaluating
                        // twice for the same holder runs the query once and then reuses
                        // NUMINT_HABITUAL. In both paths "#" becomes "?" afterwards.
                        if (sFormula.ToUpper().Contains(ImpRetencion.vBuscarTotal()))
                        {
                            object valor = arrayRet[i]["NUMINT_HABITUAL"];
                            if (Tit.NUMINT_ != arrayRet[i]["PARAM"].NNInt32())
                            {
                                arrayRet[i]["PARAM"] = Tit.NUMINT_;
                                sFormula = FormatQuery(sFormula, true, ref valor).Replace("#", "?");
                                arrayRet[i]["NUMINT_HABITUAL"] = valor;
                            }
                            else
                            {
                                sFormula = FormatQuery(sFormula, false, ref valor).Replace("#", "?");
                            }
                        }
                        #endregion

                        // An ordinary formula is evaluated as a double and rounded to six
                        // decimals.
                        if (sVarName != ImpRetencion.vFuncion())
                        {
                            arrayRet[i]["DEDUCC"] = Math.Round(EvaRet.EvalDouble(ref sFormula), 6);
                            arrayRet[i]["RETORNO"] = "Monto ok.";
                        }
                        else
                        {
                            #region funcion IIF
                            string sCond = null;
                            string sFalseParam = null;
                            int iRef = 0;

                            // For the function row, the formula is split on ";". The condition is
                            // the text before the first ";", iRef is the number in the next
                            // segment, and the rest follows. Example: "X>5;3;..." gives condition
                            // "X>5" and iRef 3.
                            sCond = Comunes.FuncionesComunes.Mid(sFormula, 1, Comunes.FuncionesComunes.InStr(1, sFormula, ";") - 1);
                            sFalseParam = Comunes.FuncionesComunes.Mid(sFormula, Comunes.FuncionesComunes.InStr(1, sFormula, ";") + 1);

                            iRef = Comunes.FuncionesComunes.Mid(sFalseParam, 1, Comunes.FuncionesComunes.InStr(1, sFalseParam, ";") - 1).NNInt32();

                            sFalseParam = Comunes.FuncionesComunes.Mid(sFalseParam,
                                Comunes.FuncionesComunes.InStr(1, sFalseParam, ";") + 1);

                            // Wrapping the condition in IIF(...,1,0) makes the evaluator return 1
                            // or 0, which is then read as a boolean.
                            string sExpr = $"IIF({sCond},1,0)";
                            bool cond = Comunes.FuncionesComunes.NNBoolean(EvaRet.EvalDouble(ref sExpr).ToString());

                            arrayRet[i]["DEDUCC"] = cond.ToString();
                            // When the condition holds and at least two rows remain after i,
                            // evaluation jumps to the first later row whose CALCULRET equals iRef.
                            // Setting i = j - 1 lets the loop's i++ land on j. Example: at i = 2
                            // with row 5 matching, i becomes 4 and row 5 runs next. If no row
                            // matches, evaluation continues with i + 1.
                            if (cond && i + 1 < arrayRet.Length - 1)
                            {
                                arrayRet[i]["RETORNO"] = ImpRetencion.vReferencia() + iRef;
                                for (int j = i + 1; j < arrayRet.Length; j++)
                                {
                                    if (arrayRet[j]["CALCULRET"].NNInt16() == iRef)
                                    {
                                        i = j - 1;
                                        break;
                                    }
                                }
                            }
                            else
                                arrayRet[i]["RETORNO"] = "Cond. NO";
                            #endregion
                        }
                    }
                    xRetVal = Math.Round(arrayRet[i]["DEDUCC"].NNDecimal(), 6);
                }
                catch (Exception ex)
                {
                    // HayEvento is optional. With no subscriber, only RETORNO records the error.
                    HayEvento?.Invoke(ImpRetencion.vArchivo(), ImpRetencion.vFormula() + sError + ex.Message);
                    arrayRet[i]["RETORNO"] = ex.Message;
                }
            }
            return xRetVal;
        }

        /// <summary>
        /// Formatea con parametros la cadena de sql en reemplazo de los " S&T "
        /// </summary>
        /// <param name="formula">cadena sql a formatear.</param>
        /// <param name="buscar">Si es true busca la variable del resultado de la formula.</param>
        /// <param name="valor">Valor de la variable.</param>
        private string FormatQuery(string formula, bool buscar, ref object valor)
        {

            // Splits the formula into four parts: the text before "S&T" (valIni), the SQL between
            // fixed offsets after "S&T" and the first quote (parsql), the parameter names up to
            // the next quote, and the parameter types up to the next ")". Positions are 1-based,
            // in the InStr/Mid style. The text after ")" is kept as the tail of the result.
            string valIni = Comunes.FuncionesComunes.Mid(formula, 1, Comunes.FuncionesComunes.InStr(1, formula, "S&T") - 1);

            formula = Comunes.FuncionesComunes.Mid(formula, Comunes.FuncionesComunes.InStr(1, formula, "S&T"));

            int Ini = Comunes.FuncionesComunes.InStr(1, formula, "'");
            string parsql = Comunes.FuncionesComunes.Mid(formula, Comunes.FuncionesComunes.InStr(1, formula, "S&T") + 9, Ini - 10);

            formula = Comunes.FuncionesComunes.Mid(formula, Ini + 1, Comunes.FuncionesComunes.Len(formula));
            Ini = Comunes.FuncionesComunes.InStr(1, formula, "'");
            string sVariables = Comunes.FuncionesComunes.Mid(formula, 1, Ini - 1);

            /* sVariables tiene referenciados todos los parámetros de la consulta "nombre#tipo#" */
            formula = Comunes.FuncionesComunes.Mid(formula, Ini + 1, Comunes.FuncionesComunes.Len(formula));

            string sRes = Comunes.FuncionesComunes.Mid(formula, 1, Comunes.FuncionesComunes.InStr(1, formula, ")") - 1);
            formula = Comunes.FuncionesComunes.Mid(formula,
                Comunes.FuncionesComunes.InStr(1, formula, ")") + 1, Comunes.FuncionesComunes.Len(formula));


            string retVal;
            if (buscar)
            {
                // A name list with no "#" gets one appended to both lists, so the single name and
                // its type can still be cut out.
                if (sVariables.IndexOf("#") < 0 && !String.IsNullOrEmpty(sVariables)) //Está mal cargado el campo PARSQL
                {
                    sVariables += "#"; //Le aniado la última definición de parámetro.
                    sRes += "#";
                }

                while (!String.IsNullOrEmpty(sVariables))
                {
                    //tipos de variables
                    string sName = Comunes.FuncionesComunes.Mid(sVariables, 1, Comunes.FuncionesComunes.InStr(1, sVariables, "#") - 1);
                    string sTipo = Comunes.FuncionesComunes.Mid(sRes, 1, Comunes.FuncionesComunes.InStr(1, sRes, "#") - 1);
                    
                    object value = null;

                    // Each value comes from EvaRet_GetVariable by name. DATE values are bound as
                    // text in FormatoFecha, the other known types are bound as-is, and an unknown
                    // type binds nothing.
                    EvaRet_GetVariable(sName, ref value);

                    string sTipoUp = sTipo.ToUpper();
                    if (sTipoUp == "DATE")
                        this.EN.DB.AddParameter<string>("@" + sName, Comunes.FuncionesComunes.NNDate(value).ToString(FuncionesComunes.FormatoFecha), null);
                    else if (sTipoUp == ImpRetencion.vNumerico())
                        this.EN.DB.AddParameter<object>("@" + sName, value, null);
                    else if (sTipoUp == ImpRetencion.vEntero())
                        this.EN.DB.AddParameter<object>("@" + sName, value, null);
                    else if (sTipoUp == ImpRetencion.vTexto())
                        this.EN.DB.AddParameter<object>("@" + sName, value, null);

                    // Both lists are advanced past their first "#" together. This keeps the Nth
                    // name paired with the Nth type.
                    sRes = Comunes.FuncionesComunes.Mid(sRes, Comunes.FuncionesComunes.InStr(1, sRes, "#") + 1, Comunes.FuncionesComunes.Len(sRes));
                    sVariables = Comunes.FuncionesComunes.Mid(sVariables, Comunes.FuncionesComunes.InStr(1, sVariables, "#") + 1,
                        Comunes.FuncionesComunes.Len(sVariables));

                    if (Comunes.FuncionesComunes.InStr(1, sVariables, "#") <= 0 && !String.IsNullOrEmpty(sVariables))	//Está mal definido el parámetro, adiciono # simulando que está correcto
                    {
                        sVariables += "#";
                        sRes = sRes + "#";
                    }

                }


                // "[??]" in the SQL becomes "@", so the placeholders match the "@" + name
                // parameters bound above. Only a result with exactly one row is used. Its first
                // column is read as a decimal unless that column is a string.
                DataTable dtRes = this.EN.Query(parsql.Replace("[??]", "@"));
                if (dtRes.Rows.Count == 1)
                {
                    if (dtRes.Columns[0].DataType != typeof(string))
                        valor = dtRes.Rows[0][0].NNDecimal();
                    else
                        valor = dtRes.Rows[0][0].NNString();

                    retVal = (valIni + valor.NNString() + formula).Trim(' ');
                }
                else
                {
                    // With no single-row result, only the tail after ")" is returned, and both
                    // valIni and the value are dropped.
                    retVal = formula;
                }
            }
            else
            {
                // When no search is wanted, the cached valor passed in by reference is placed
                // between the prefix and the tail.
                retVal = (valIni + valor.NNString() + formula).Trim(' ');
            }

            return retVal;
        }
        #endregion


    }
}
