/*
 * Checks a voucher before it is saved and fills in missing header and line values along the way.
 * It also provides helpers for the fiscal printer number, tax-regime text, the voucher letter and
 * account balances. ValidarGrabacion is the main path. It completes header fields from the account
 * (Cta) and the holder (Tit), runs line checks for sales and purchases and then checks for
 * collections and payments, and stops at the first failure with a message in strErr. It changes
 * shared objects such as Cab, Cta, Tit, RIV and the detail table, so a call can change the voucher
 * even when it returns false. The balance helpers cache their first result behind flags.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Comunes;
using SylaVel;
using Serilog;
using System.Linq;

namespace BE_Comprobantes
{
    public partial class BEComproCon: BEComprobantes
    {
        #region Validaciones para poder grabar o no 

        /// <summary>
        /// Valida que el nro de comprobante obtenido exista en la impresora fiscal o que se pueda obtener el proximo nro fiscal
        /// </summary>
        public bool ValidarNroFiscal(ref string strErr)
        {
            // Only fiscal vouchers contact the printer. For any other voucher the result depends
            // only on the text strErr held on entry, because that text is never reset here.
            if (EsFiscal)
            {
                // With no driver the method returns false at once, naming Estilo in the message,
                // and never tries to connect.
                if (DriverFiscal == null)
                {
                    strErr = "Driver de Impresora Fiscal con nombre " + Estilo;
                    return false;
                }
                try
                {
                    // The handler is removed before it is added so repeated calls keep a single
                    // subscription. Without the removal, each call would add another copy and
                    // HayErrorFiscal would run once per copy for every printer error.
                    DriverFiscal.HayError -= HayErrorFiscal;
                    DriverFiscal.HayError += HayErrorFiscal;
                    if (DriverFiscal.IniciarConexion())
                    {
                        int resu = 0;
                        resu = DriverFiscal.PtoVta();
                        // The printer's point of sale must equal the voucher's PtoVta. When they
                        // differ, the message reports the printer's value and the number is left
                        // unchanged.
                        if (PtoVta == resu)
                        {
                            resu = DriverFiscal.NumeroActual();
                            // The printer reports its last used number. If it reports 41, the next
                            // number is 42. When Numero is not 42, Numero is set to 42 and the
                            // generator whose name is built from TEXTO_GEN and Tal.NUMERO_ is set
                            // to 41.
                            if ((Numero != resu + 1))
                            {
                                Numero = resu + 1;
                                string generador = SylaVel.Varios.TEXTO_GEN + Tal.NUMERO_.ToString();
                                EN.DB.SetGenerator(generador, resu);
                            }
                        } else
                        {
                            strErr = "El punto de venta ingresado para la impresora fiscal no es igual al configurado en el driver " + resu.ToString();
                        }
                    }
                    else
                    {
                        strErr = "No se pudo establecer la conexion con la impresora fiscal en el puerto " + DriverFiscal.Puerto;
                    }
                }
                catch (Exception ex)
                {
                    // One specific exception message is replaced by a fixed text. Any other
                    // exception passes its own message through as the error.
                    if (ex.Message == Varios.EXCAFITK3)
                    {
                        strErr = Varios.EXCAFIARGT;
                    }
                    else
                    {
                        strErr = ex.Message;
                    }
                }
                finally
                {
                    // FinConexion is in finally, so it runs after a failed IniciarConexion, after
                    // a point-of-sale mismatch and after an exception.
                    DriverFiscal.FinConexion();
                }

            }
            // Success means no error text was set by the checks above or before the call.
            return string.IsNullOrEmpty(strErr);
        }
        /// <summary>
        /// Retorna true si el articulo se puede vender o si no esta en un rango bloqueado
        /// </summary>
        public bool EstaEnRangoBloqueado(string sCod)
        {
            long LimInf, LimSup;
            string sExcept;                            
            // The blocked range comes from the CL_RANBLOQVTA parameter row. NUMER1_ is the lower
            // limit, NUMER2_ the upper limit, and TEXTO2_ is a comma list of sales channels that
            // are exempt. When the row is missing, both limits are 0 and the range check below can
            // never match.
            if (EN.PH.Setear(SylaVel.Varios.CL_RANBLOQVTA ))
            {
                LimInf = FuncionesComunes.NNInt64(EN.PH.NUMER1_);
                LimSup = FuncionesComunes.NNInt64(EN.PH.NUMER2_);
                sExcept = EN.PH.TEXTO2_;
            } else
            {
                LimInf = 0;
                LimSup = 0;
                sExcept = Varios.TEXTO_BLANCO;
            }     
            // The range is active only when the lower limit is positive and the upper limit is
            // greater. The code is compared as a number with inclusive bounds. With limits 1000
            // and 1999, code "1500" falls inside and "2000" returns false.
            if ((LimInf > 0) && (LimSup > LimInf) && (FuncionesComunes.Val(sCod) >= LimInf) && (FuncionesComunes.Val(sCod) <= LimSup))
            {
                if (!string.IsNullOrEmpty(sExcept.Trim(' ')))
                {
                    EN.DB.AddParameter(SylaVel.Varios.COD_P, sCod);
                    // The current sales channel is read from GLO_CANAL_VEN and compared with each
                    // list entry. With list "2,5", channel 5 returns false (exempt) and channel 3
                    // goes on to return true.
                    int nCanal = EN.GetNumber(SylaVel.Varios.GLO_CANAL_VEN);
                    foreach (var canal in sExcept.Split(','))
                    {
                        if (nCanal == FuncionesComunes.NNInt32(canal))
                        {
                            return false;
                        }
                    }                   
                }
                // The code is inside the range and the channel is not exempt, so the article
                // counts as blocked.
                return true;
            } 
            return false;
        }
        /// <summary>
        /// Genera el mensaje de error o devolve string vacio si todo estan bien
        /// </summary>
        public bool ValidarGrabacion()
        {
            // Convenience overload for callers that only need the boolean; the message is
            // discarded.
            var strErr = Varios.TEXTO_BLANCO;
            return ValidarGrabacion(ref strErr);
        }
        public bool ValidarGrabacion(ref string strErr)
        {
            bool ret;
            try
            {
                // The message is reset first so text from an earlier call cannot be mistaken for a
                // new failure.
                strErr = Varios.TEXTO_BLANCO;
                if (string.IsNullOrEmpty(UseCase))
                {
                    // When no use case was set, a default is built from the voucher code.
                    UseCase = "CPRCAJA-" + Codigo;
                }
                // The entry number is cleared on every validation, before any check runs, so it
                // stays zero even when validation fails.
                Cab.ASIENT_ = 0;
                //compro-ASIGNACION DE COMPROBANTE
                if (Cab.UNINEG_ == 0)
                {
                    // A missing business unit is taken from the logged-in user.
                    Cab.UNINEG_ = EN.Usuario.UNINEG_;
                }
                if (Cab.COMPRO_ == Varios.TEXTO_BLANCO)
                {
                    strErr = Varios.COMPROB_NO_NUM;
                    return false;
                }
                // Any other length, including an empty string, calls GetProximoNro(0, 0) to obtain
                // a number before the checks continue.
                if (NroComGraba.Length != 13) //13 largo del string del nrocom
                {
                    GetProximoNro( 0,0);
                }
                //compro-VALIDACIONES
                Cta.NUMINT_ = Cab.CTACTE_;
                // The account is loaded by the header's CTACTE_. If it does not validate, the
                // method stops before any holder data is copied.
                if (!Cta.Validar())
                {
                    strErr = Varios.VALID_CTACTERR;
                    return false;
                }
                // With no holder, the account acts as holder. The name is copied only for
                // non-final-consumer vouchers, the CUIT is always copied, and the result of
                // Tit.Validar is not checked here.
                if (Cab.NUMTIT_ == 0)
                {
                    Cab.NUMTIT_ = Cab.CTACTE_;
                    if (!EsConsumidorFinal)
                    {
                        Cab.TITULA_ = Cta.NOMBRE_;
                    }
                    Cab.CUIT_ = Cta.CUIT_;
                    Tit.NUMINT_ = Cta.NUMINT_;
                    Tit.Validar(); 
                }
                else
                {
                    // An explicit holder must exist. Its name is copied unless this is a
                    // final-consumer voucher whose holder equals the account, so in that case the
                    // typed name is kept.
                    Tit.NUMINT_ = Cab.NUMTIT_;
                    if (!Tit.Validar())
                    {
                        strErr = Varios.VALID_TITERR;
                        return false;
                    }
                    if (!EsConsumidorFinal || (Cab.NUMTIT_ != Cab.CTACTE_))
                    {
                        Cab.TITULA_ = Tit.NOMBRE_;
                    }
                    Cab.CUIT_ = Tit.CUIT_;
                }
                // Optional whitelist. The CL_COMPROVALIDS row lists voucher codes in TEXTO1_, and
                // the test is a substring Contains. MEMO1_ holds a query that runs with the
                // movement number and account. Every detail CODIGO must appear in the CL column of
                // that result.
                if (EN.PH.Setear(Varios.CL_COMPROVALIDS) && (EN.PH.TEXTO1_ != string.Empty) && (EN.PH.TEXTO1_.Contains(Cab.COMPRO_)) && (EN.PH.MEMO1_ != string.Empty))
                {
                    EN.AddParameter(SylaVel.Varios.NUMEROMOVIMIENTO, Codigo);
                    EN.AddParameter(SylaVel.Varios.NCTACTE, NroCtaCte);
                    var dt = EN.Query(EN.PH.MEMO1_);
                    var det = DtDet();
                    // When the query returns null, the whitelist check is skipped entirely.
                    if (dt!=null)
                    {
                        foreach (DataRow artdet in det.Rows)
                        {
                            var valorComparar = artdet[Varios.CODIGO].ToString();
                            if (!dt.AsEnumerable().Any(r => FuncionesComunes.NNString(r[ Varios.CL ]) == valorComparar))
                            {
                                // A custom message in TEXTO2_ takes priority over the built-in one
                                // that names the offending code.
                                if (EN.PH.TEXTO2_ != string.Empty)
                                {
                                    strErr = EN.PH.TEXTO2_;
                                }
                                else
                                {
                                    strErr = "Los artículos: " + valorComparar + " no se puede grabar como codigo adicional en este comprobante.";
                                }
                                return false;
                            }
                        }                        
                    }
                    
                }
                // When the account has a parent in NUMER1_ and ValidaCtaMadre passes, the header
                // is moved to the parent account. Cta stays loaded with the original account for
                // the checks that follow.
                if (ConCtaMadreN1 && (Cta.NUMER1_ != 0))
                {
                    if (!ValidaCtaMadre())
                    {
                        strErr = Varios.EXCT
                            + Cta.NUMER1_.ToString().Trim()
                            + Varios.ERRORX;
                        return false;
                    }
                    Cab.CTACTE_ = Cta.NUMER1_;
                }
                // Purchases that require a CAI copy the number and date from the account, and fail
                // when the account has no CAI number.
                if (EsCompras && PideNroCAI)
                {
                    Cab.NROCAI_ = Cta.NROCAI_;
                    Cab.FECCAI_ = Cta.FECCAI_;
                    if (Cab.NROCAI_ == Varios.TEXTO_BLANCO)
                    {
                        strErr = Varios.EXCFALTACAI;
                        return false;
                    }
                }
                if (!EsGenerado)
                {
                    // Vouchers whose number is not generated must carry both a point of sale and a
                    // number; a zero in either fails.
                    if ((PtoVta == 0) || (Numero == 0))
                    {
                        strErr = Varios.EXCPUNVTA;
                        return false;
                    }
                }               
                // Both date limits compare against EN.FechaServer() rather than the local clock,
                // and each applies only when its flag is set.
                if (BloqueaFechaMayor && (Cab.FECHA_ >EN.FechaServer()))
                {
                    strErr = Varios.EXCFECHAMAY;
                    return false;
                }
                if (BloqueaFechaMenor && (Cab.FECHA_ < EN.FechaServer()))
                {
                    strErr = Varios.EXCFECHAMEN;
                    return false;
                }
                // Zero or unset header fields get defaults here. This happens after the date
                // checks and before the line loop, which copies LISPRE_ into lines that have no
                // price list.
                if (Cab.FORPAG_ == 0)
                {
                    Cab.FORPAG_ = 2;
                }
                if (Cab.FECVEN_ == default(DateTime))
                {
                    Cab.FECVEN_ = Cab.FECHA_;
                }
                if (Cab.MONEDA_ == 0)
                {
                    Cab.MONEDA_ = 1;
                }
                if (Cab.TASA_ == 0)
                {
                    Cab.TASA_ = 1;
                }
                if (Cab.LISPRE_ == 0)
                {
                    Cab.LISPRE_ = 1;
                }
                //compro-VALIDA 
                if (EsVentas || EsCompras) //para todos
                {
                    // Point-of-sale vouchers, and vouchers with form of payment 1, need an open
                    // cash box; the message includes the total.
                    if (EsPtoVta || Cab.FORPAG_ == 1)
                    {
                        if (!CajaAbierta)
                        {
                            strErr = Varios.EXCCONTADO + Cab.TOTAL_.ToString();
                            return false;
                        }
                    }
                    // A single ARTICULOS instance is reused for every line by resetting CODIGO_.
                    ARTICULOS arti = new ARTICULOS(EN);
                    new TIPOMOV(EN);
                    DataRow dt2 = null;
                    // The loop runs from the last row to the first because rows may be removed.
                    // Counting upward while removing would skip the row that follows each removed
                    // one.
                    for (int n = DtDet().Rows.Count - 1; n >= 0; n--)
                    {
                        dt2 = DtDet().Rows[n];
                        // A line with zero quantity or a blank code is dropped, unless
                        // EsModoSeguro is set, in which case the whole validation fails instead.
                        if ((FuncionesComunes.NNDecimal(dt2[Varios.UNIVTA]) == 0) || FuncionesComunes.NNString(dt2[Varios.CODIGO]) == Varios.TEXTO_BLANCO)
                        {
                            if (!EsModoSeguro)
                            {
                                DtDet().Rows.Remove(dt2);
                                continue;
                            }
                            else
                            {
                                strErr = Varios.EXCEXCLINIGU;
                                return false;
                            }
                        }
                        arti.CODIGO_ = FuncionesComunes.NNString(dt2[Varios.CODIGO]);
                        if ( !arti.YaExiste())
                        {
                            strErr = Varios.EXCARTNOVIG+arti.CODIGO_;
                            return false;
                        }
                        // A blank description is filled from the article master.
                        if ((FuncionesComunes.NNString(dt2[Varios.DESART]) == Varios.TEXTO_BLANCO))
                        {
                            arti.Validar();
                            dt2[Varios.DESART] = arti.DESCRI_;
                        }
                        // A line without a price list takes the header's list (defaulted to 1
                        // above), and a line without RENGLON takes 1.
                        if (FuncionesComunes.NNInt16(dt2[Varios.LISTAA]) == 0)
                        {
                            dt2[Varios.LISTAA] = Cab.LISPRE_;
                        }
                        if (FuncionesComunes.NNInt32(dt2[Varios.RENGLON]) == 0)
                        {
                            dt2[Varios.RENGLON] = 1;
                        }
                        // The ledger account in NUER5 must be imputable. When the column is blank,
                        // the article's own account from GetArtCta is checked and stored;
                        // otherwise the stored value is checked. Both failures give the same
                        // message.
                        if (FuncionesComunes.NNString(dt2[Varios.NUER5])==Varios.TEXTO_BLANCO)
                        {
                            var ctaart = GetArtCta(arti.CODIGO_);
                            if (Esimputable(ctaart))
                            {
                                dt2[Varios.NUER5] = ctaart;
                            } 
                            else
                            {
                                strErr = Varios.EXCARTIMP + arti.CODIGO_;
                                return false;
                            }
                        }
                        else 
                        {
                            if (!Esimputable(FuncionesComunes.NNString(dt2[Varios.NUER5])))
                            {
                                strErr = Varios.EXCARTIMP +arti.CODIGO_;
                                return false;
                            }
                        }
                        // With BloqueaLineaEnCero, a line with zero net amount fails. A sales line
                        // with a unit price of zero or less fails only when EstaEnRangoBloqueado
                        // returns true for its code.
                        if (BloqueaLineaEnCero)
                        {
                            if (FuncionesComunes.NNDecimal(dt2[Varios.IMPNETU]) == 0)
                            {
                                strErr = Varios.EXCARTIMPORTNULO + arti.CODIGO_;
                                return false;
                            }
                            if (EsVentas && FuncionesComunes.NNDecimal(dt2[Varios.UNIT1IMP]) <= 0 && EstaEnRangoBloqueado(arti.CODIGO_))
                            {
                                strErr = "No se pueden vender articulos con precio en cero. " + FuncionesComunes.NNDecimal(dt2[Varios.UNIT1IMP]).ToString() + " Lista " + FuncionesComunes.NNString(dt2[Varios.LISTAA]) + Varios.CASART + arti.CODIGO_;
                                return false;
                            }
                        }
                        if (ValidaMaximaBonificacion)
                        {
                            // Only a bonus strictly greater than the line's maximum fails: a bonus
                            // of 10 with a maximum of 10 passes.
                            if (FuncionesComunes.NNDecimal(dt2[Varios.PRBON]) > FuncionesComunes.NNDecimal(dt2[Varios.CL_MAXIMABON]))
                            {
                                strErr = "No se pueden efectuar bonificaciones mayores a: " + FuncionesComunes.NNString(dt2[Varios.CL_MAXIMABON]) + Varios.CASART + arti.CODIGO_;
                                return false;
                            }
                        }
                        // Stock checks apply to sales lines with CONTROLSTOCK set. Available stock
                        // is CANTID_ minus CANEXCLPEDIDO from the first row. With 10 and 3,
                        // available is 7, so a quantity of 8 fails and reports 7 as the maximum.
                        // Without a current negotiation, the line fails when Com.SIGCPR_ is MENOS
                        // or Negoci.Validar() returns false.
                        if (EsVentas && (FuncionesComunes.NNInt32(dt2[Varios.CONTROLSTOCK]) != 0))
                        {
                            if (StockHelper.ObtenerNegociacionVigente(0, FuncionesComunes.NNString(dt2[Varios.CODIGO])) != null)
                            {
                                if ((Com.SIGNO_ == Varios.MENOS) && (StockHelper.Negoci.CANTID_ - FuncionesComunes.NNDecimal(StockHelper.Negoci.dt.Rows[0][Varios.CANEXCLPEDIDO]) < FuncionesComunes.NNDecimal(dt2[Varios.UNIVTA])))
                                {
                                    strErr = "El Artículo "  + dt2[Varios.CODIGO].ToString() + " tiene una cantidad comprometida superior al stock disponible para la venta: " + FuncionesComunes.NNDecimal(dt2[Varios.UNIVTA]).ToString() + ", la cantidad maxima posible es de " + (StockHelper.Negoci.CANTID_ - FuncionesComunes.NNDecimal(StockHelper.Negoci.dt.Rows[0][Varios.CANEXCLPEDIDO])).ToString();
                                    return false;
                                }
                            }
                            else
                            {
                                if ((Com.SIGCPR_ == Varios.MENOS) || (!StockHelper.Negoci.Validar()))
                                {
                                    strErr = "El Artículo "  + dt2[Varios.CODIGO].ToString() +  " tiene una cantidad comprometida superior al stock disponible para la venta.";
                                    return false;
                                }
                            }
                        }
                        // A line needing serial numbers fails when it has no NROSERIE2. For sales,
                        // it also needs no NUER1 value to fail; non-sales lines pass this check.
                        if (ConNrosSerie && AfectaStock)
                        {
                            if (FuncionesComunes.NNInt16(dt2[Varios.CONTROLSNS]) == 1 && FuncionesComunes.NNInt32(dt2[Varios.NROSERIE2]) == 0)
                            {
                                if ((EsVentas) && FuncionesComunes.NNInt32(dt2[Varios.NUER1]) == 0)
                                {
                                    strErr = "El Artículo " + dt2[Varios.CODIGO].ToString() + " no tiene ingresado ningun numero de serie en el comprobante.";
                                    return false;
                                }
                            }
                        }
                        // Vouchers whose LIBIVA_ is 3 must not carry tax amounts on any line.
                        if (Com.LIBIVA_ == 3 && FuncionesComunes.NNDecimal(dt2[Varios.CL_IMPUEST]) != 0)
                        {
                            strErr = "El Artículo " + dt2[Varios.CODIGO].ToString() + " no puede tener importes de impuestos si el comprobante es " + DescriCorta + " contimada.";
                            return false;
                        }
                    }
                    if (NoDuplicarArticulos)
                    {
                        // Duplicates are searched in dtDet_ after the loop, so rows removed above
                        // are not counted; any duplicated codes are listed in the message.
                        string ArticulosDuplicados = HayDuplicados(dtDet_ , Varios.CODIGO);
                        if ( !string.IsNullOrEmpty(ArticulosDuplicados))
                        {
                            strErr = "Se estan intentando grabar articulos duplicados:  " + ArticulosDuplicados.Trim() + ".";
                            return false;
                        }
                    }
                    if (VerUbicacionXLinea && AfectaStock) 
                    {
                        // A non-empty result from EstadoDepositosUbicaciones is a failure and is
                        // also written to the log.
                        var mensaje = EstadoDepositosUbicaciones();
                        if (mensaje != Varios.TEXTO_BLANCO)
                        {
                            strErr = mensaje;
                            MyLogger.logger.Error(strErr);
                            return false;
                        }
                    }
                    //Chequea que los valores cargado en los campos usados por una sobre factura a implementar en el COMPROBANTES.CL_TEXTO1 y 2 sean ok                   
                    if (!string.IsNullOrEmpty(CodArtSobreFac) && EsVentas && !string.IsNullOrEmpty(CodCOMSobreFac) && (Cab.DEDTOT_ != 0) && !ResumirYOcultarArticulos) //Es una SobreFactura para una factura de ventas
                    {
                        // These label checks run only for sales with both over-invoice codes set,
                        // a non-zero DEDTOT_ and ResumirYOcultarArticulos off. A zero rate skips
                        // its check; a non-zero rate needs both its label text and its quantity.
                        if (Cab.ALICU1_ != 0) //Preguinto si el alicuota 1 es diferente de 0 para controlar que se haya cargado todas las etiquetas
                        {
                            if (Cab.TEXTO1_ == Varios.TEXTO_BLANCO || Cab.CANTI1_ == 0)
                            {
                                strErr = "No cargo la etiqueta de la alicuota de IVA válido para esta factura:" + Cab.ALICU1_.ToString();
                                return false;
                            }
                        }
                        if (Cab.ALICU2_ != 0) //Preguinto si el alicuota 2 es diferente de 0 para controlar que se haya cargado todas las etiquetas
                        {
                            if (Cab.TEXTO2_ == Varios.TEXTO_BLANCO || Cab.CANTI2_ == 0)
                            {
                                strErr = "No cargo la etiqueta de la alicuota de IVA válido para esta factura:" + Cab.ALICU2_.ToString();
                                return false;
                            }
                        }
                    }

                    
                }
                // Totals are calculated after the lines were cleaned and filled in. The checks on
                // line count, profitability and Cab.TOTAL_ come after this call.
                CalcTot(); // totales
                // A limit of zero or less means no limit. With a limit of 30, a voucher of 31
                // lines fails.
                if ((LimiteLineas > 0) && (CanLineas > LimiteLineas))
                {
                    strErr = "La cantidad de líneas de comprobante supera el límite " + LimiteLineas.ToString();
                    return false;
                }
                // Validacion de Rentabilidad para Ventas
                if (EsVentas && RentabilidadMinima != 0)
                {
                    // Profitability is calculated only when a minimum is configured, and only a
                    // value strictly below the minimum fails.
                    CalcularRentabilidadGlobal();
                    if (Rentabilidad < RentabilidadMinima)
                    {
                        strErr = "La rentabilidad del comprobante es menor que la minima de " + RentabilidadMinima.ToString("N2") + "%.";
                        return false;
                    }
                }
                // Collections and payments always need an open cash box, and the message includes
                // the total.
                if (EsPagos || EsCobros) //para cobros y pagos validaciones
                {
                    if (!CajaAbierta)
                    {
                        strErr = "Este comprobante de cobro o pago no esta caucionado por ninguna caja de cobros/pagos, a desmovilizar importe " + Cab.TOTAL_.ToString();
                        return false;
                    }
                    // In card-liquidation mode the voucher needs at least one coupon row. The
                    // application and account checks in the other branch are skipped.
                    if (EnModoLiqTar)  //Modo tarjetas sin pago salvo los cupones                
                    {
                        if ( dtCupLiq_ == null || dtCupLiq_.Rows.Count == 0)
                        {
                            strErr = "Este modo de cobro o pago no esta caucionado por ninguna caja de cobros/pagos, a desmovilizar importe " + Cab.TOTAL_.ToString();
                            return false;
                        }
                    } else
                    {
                        // Each application row calls Saldo(int), which runs one balance query per
                        // row for the applied document's NUMINT.
                        foreach (DataRow dr in DtApli().Rows)
                        {
                            // An application row is rejected when both of its amounts are non-zero
                            // and the current balance of the applied document is lower than the
                            // destination amount. Coverage is enough here, not equality.
                            if ((FuncionesComunes.NNDecimal(dr[Varios.IMPORT]) != 0) && (FuncionesComunes.NNDecimal(dr[Varios.CL_IMPDESTINO]) != 0) && (Saldo(FuncionesComunes.NNInt32(dr[Varios.NUMINT])) < FuncionesComunes.NNDecimal(dr[Varios.CL_IMPDESTINO])))
                            {
                                strErr = "El comprobante a imputar " + FuncionesComunes.NNString(dr[Varios.COMPROR]) + " tiene un saldo menor a lo que se quiere cancelar";
                                return false;
                            }
                        }
                        // For vouchers entered through document loading, each account row needs an
                        // imputable account, a non-zero operation type and a non-zero outflow.
                        // Each message appends the account and code separated by ';'.
                        if (EsDeCargaComprobantes)
                        {
                            foreach (DataRow dr in DtCuentasCon().Rows)
                            {
                                if (!Esimputable(FuncionesComunes.NNString(dr[Varios.NUER5])))
                                {
                                    strErr = Varios.EXCARTIMP + FuncionesComunes.NNString(dr[Varios.NUER5]) + ";" + FuncionesComunes.NNString(dr[Varios.CL_CODIGO]);
                                    return false;
                                }
                                if (FuncionesComunes.NNInt16(dr[Varios.CL_OPERATORIA]) == 0)
                                {
                                    strErr = Varios.EXCARTIMPORTNULO + FuncionesComunes.NNString(dr[Varios.NUER5]) + ";" + FuncionesComunes.NNString(dr[Varios.CL_CODIGO]);
                                    return false;
                                }
                                if (FuncionesComunes.NNDecimal(dr[Varios.CL_EGRESO]) == 0)
                                {
                                    strErr = Varios.EXCARTIMIMPORTE + FuncionesComunes.NNString(dr[Varios.NUER5]) + ";" + FuncionesComunes.NNString(dr[Varios.CL_CODIGO]);
                                    return false;
                                }

                            }
                        }

                    }

                    // Coupons are checked only for collections, where cash box, bank code,
                    // document number and payment code are all required. For payments this loop
                    // does nothing.
                    foreach (DataRow dr in DtCup().Rows)
                    {
                        if (EsCobros)  //Valida si esta el codigo de medio de pago
                        {
                            if ((FuncionesComunes.NNInt32(dr[Varios.CAJAA]) == 0) || (FuncionesComunes.NNString(dr[Varios.BCOCODA]) == Varios.TEXTO_BLANCO) || (FuncionesComunes.NNString(dr[Varios.NRODOCA]) == Varios.TEXTO_BLANCO) || (FuncionesComunes.NNInt16(dr[Varios.CODIGOA]) == 0))
                            {
                                strErr = Varios.EXCCAJANULA + FuncionesComunes.NNString(dr[Varios.BCOCODA]);
                                return false;
                            }
                        }
                    }  
                    // Own cheques need a number and a bank, the number must lie within MIN..MAX
                    // inclusive, and the number must not already exist for that bank account. With
                    // a range of 1000 to 1049, cheque 1050 fails.
                    foreach (DataRow dr in DtCheP().Rows) //CHEQUES TERCEROS COBROS Y CHEQUES PROPIOS EN EMISION PAGOS
                    {
                        if ((FuncionesComunes.NNInt32(dr[Varios.CHEQUE2]) == 0) || (FuncionesComunes.NNInt32(dr[Varios.BANCOC]) == 0))
                        {
                            strErr = Varios.EXCCHEC + FuncionesComunes.NNString(dr[Varios.DOC]);
                            return false;
                        }
                        if ((FuncionesComunes.NNInt32(dr[Varios.CHEQUE2]) < FuncionesComunes.NNInt32(dr[Varios.MIN]) ) ||  (FuncionesComunes.NNInt32(dr[Varios.CHEQUE2]) > FuncionesComunes.NNInt32(dr[Varios.MAX]) ))
                        {
                            strErr = Varios.EXCRANGOBOLI + FuncionesComunes.NNInt32(dr[Varios.MIN]).ToString() + Varios.HASTACH + FuncionesComunes.NNInt32(dr[Varios.MAX]).ToString();
                            return false;
                        } 
                        if (ExisteChequePro(FuncionesComunes.NNInt32(dr[Varios.CUENTAC]), FuncionesComunes.NNInt32(dr[Varios.CHEQUE2])))
                        {
                            strErr = Varios.EXCCHEDUP + FuncionesComunes.NNInt32(dr[Varios.CHEQUE2]).ToString();
                            return false;
                        }
                    }
                    // For collections, third-party cheques need a cash box, number and document.
                    // Their payment date may be at most 31 days before the voucher date: for a
                    // voucher dated day D, a cheque dated D-31 passes and one dated D-32 fails.
                    foreach (DataRow dr in DtChe3().Rows) //CHEQUES TERCEROS, COBROS DIFERIDO Y = EN FECHA PAGOS
                    {
                        if (EsCobros)
                        {
                            if ((FuncionesComunes.NNInt32(dr[Varios.CAJAA]) == 0) || (FuncionesComunes.NNInt32(dr[Varios.CHEQUE2]) == 0) || (FuncionesComunes.NNString(dr[Varios.DOC]) == Varios.TEXTO_BLANCO))
                            {
                                strErr = Varios.EXCCHE3 + FuncionesComunes.NNString(dr[Varios.CHEQUE3]);
                                return false;
                            }
                        }
                        if (EsCobros)
                        {
                            if (FuncionesComunes.NNDate(dr[Varios.GEN_FECHA]) < Cab.FECHA_.AddDays(-31))
                            {
                                strErr = "El cheque " + FuncionesComunes.NNString(dr[Varios.CHEQUE3]) + "No puede tener fecha de pago menor que la fecha del comprobante en mas de 30 dias " + Cab.FECHA_.AddDays(-31).ToShortDateString();
                                return false;
                            }
                        }
                    }
                    // Every transfer row must name an account.
                    foreach (DataRow dr in DtTran().Rows) //TRANSFERENCIAS EN COBROS Y PAGOS
                    {
                        if ((FuncionesComunes.NNInt32(dr[Varios.CUENTAT]) == 0))
                        {
                            strErr = Varios.EXCCUEN  + FuncionesComunes.NNString(dr[Varios.DOC]);
                            return false;
                        }
                    }
                    // Both amounts are rounded to two decimals before comparing. The collection
                    // must cover the associated sales amount; exceeding it is allowed here.
                    if ( Math.Round(Cab.TOTAL_, 2) < Math.Round(Cab.DEDTOT_, 2) )
                    {
                        strErr = "El importe de los cobros no cubre el monto del comprobante de venta asociado" + Cab.TOTAL_.ToString();
                        return false;
                    }
                    // Vouchers without detail must match the associated amount exactly after
                    // rounding.
                    if ((EsSinDetalle)  && (Math.Round(Cab.TOTAL_, 2) != Math.Round(Cab.DEDTOT_, 2)))
                    {
                        strErr = "El importe de los cobros es diferente al monto del comprobante de venta asociado. Debe cobrarse el mismo importe de " + Cab.DEDTOT_.ToString();
                        return false;
                    }

                    // One COMPROBANTES instance is reused to check the surcharge code and then the
                    // discount code; each must exist when it is set.
                    COMPROBANTES COM_ = new COMPROBANTES(EN);
                    if (!string.IsNullOrEmpty(ComproRecargo))
                    {
                        COM_.CODIGO_ = ComproRecargo;
                        if (!COM_.Validar())
                        {
                            strErr = "Comprobante de recargo no definido" + ComproRecargo;
                            return false;
                        }
                    }
                    if (!string.IsNullOrEmpty(ComproDescuento))
                    {
                        COM_.CODIGO_ = ComproDescuento;
                        if (!COM_.Validar())
                        {
                            strErr = "Comprobante de descuento no definido" + ComproDescuento;
                            return false;
                        }
                    }
                    // A negative associated amount is accepted only when the observations contain
                    // the RET marker.
                    if ((Cab.DEDTOT_ < 0) && !Cab.OBSERV_.Contains(Varios.RET))
                    {
                        strErr = Varios.RETNAME;
                        return false;
                    }
                }
                // The same RET marker rule applies to a negative total for every voucher type, not
                // only collections and payments.
                if ((Cab.TOTAL_ < 0) && !Cab.OBSERV_.Contains(Varios.RET))
                {
                    strErr = "Usted está intentando grabar un comprobante con importe negativo. Si el comprobante es de logística use ctrl + Nro. Si el comprobante es de pago use la tecla num --. Importe " + Cab.TOTAL_.ToString();
                    return false;
                }
                // A zero total passes only when AceptaMontoCero is set or there is a cancellation.
                if ((Cab.TOTAL_ == 0) && !AceptaMontoCero && (!HayCancelacion))
                {
                    strErr = Varios.EXCMONTO;
                    return false;
                }
                // A limit of zero or less disables the check, and a total equal to the limit
                // passes.
                if (MontoLimite > 0)
                {
                    if (Cab.TOTAL_ > MontoLimite)
                    {
                        strErr = "El importe del comprobante supera el limite por operación permitido de: " + MontoLimite.ToString("N2");
                        return false;
                    }
                }
                // Reached only when every check above has passed.
                ret = true;
            }
            catch (Exception ex)
            {
                // Any exception becomes the error message with a false result. Changes already
                // made to the header and lines stay in place.
                strErr = ex.Message;
                ret = false;
            }
            return ret;            
        }
       
        /// <summary>
        /// Returns an empty string when every location matches, otherwise the message for the first
        /// mismatch. ValidarGrabacion treats any non-empty result as a failure.
        /// </summary>
        public string EstadoDepositosUbicaciones()
        {
            string ret = Varios.TEXTO_BLANCO;
            try
            {
                UBICACIONES_ART ubi = new UBICACIONES_ART(EN);
                // Only lines flagged with DATOEXAD2 equal to 1 are checked, and each line's
                // RENGLON value is used as the location number.
                var det = DtDet().AsEnumerable().Where(x => FuncionesComunes.NNInt16(x[Varios.DATOEXAD2]) == 1);
                foreach (var art in det)
                {
                    ubi.NUMERO_ = FuncionesComunes.NNInt32(art[Varios.RENGLON]);
                    ubi.Validar();
                    // The location's depot must equal the depot in Asi; the loop stops at the
                    // first mismatch.
                    if (ubi.DEPOSI_ != Asi.DEPOSI_)
                    {
                        ret = "El articulo " + FuncionesComunes.NNString(art[Varios.CODIGO]) +" está relacionado alguna ubicación que no pertenece al depósito de la línea( "+ubi.DEPOSI_.ToString()+") de este comprobante: " +Asi.DEPOSI_.ToString();                        
                        break;
                    }
                }
            } 
            catch (Exception ex)
            { 
                // The exception message is returned as the result, so the caller treats a lookup
                // error as a failed check.
                ret = ex.Message;
                Comunes.MyLogger.logger.Error("Error de ubicaciones: " + ex.Message);
            }
            return ret;
        }
        public decimal Saldo(int Asi)
        {
            // Inside this overload, Asi is the integer parameter, not the field used by
            // EstadoDepositosUbicaciones. The parameter is added to EN.DB just before the query,
            // and the result is not cached.
            string sql = Varios.QRY_SALDOCTACASI;
            EN.DB.AddParameter(Varios.NUMEROMOVIMIENTO, Asi);
            return EN.DB.GetDecimal(sql);
        }
        #endregion
        public string GetRIVA(bool titula = false)
        {
            // Builds "regime;IDENTIFIER;CUIT;observations" from the holder when titula is true,
            // otherwise from the account. This overwrites the shared RIV lookup.
            IDENTIFICADORES IDE = new IDENTIFICADORES(EN);
            string ret;
            if (titula)
            {
                RIV.NUMERO_ = Tit.REGIVA_;
                RIV.Validar();
                // The identifier type is cast to short for the lookup. Its name is trimmed and
                // upper-cased, while the CUIT is only trimmed.
                IDE.NUMERO_ = (short)Tit.IDENTI_;
                IDE.Validar();
                ret = RIV.NOMBRE_ + ";" + IDE.NOMBRE_.Trim().ToUpper() + ";" + Tit.CUIT_.Trim() + ";" + Tit.OBSERV_;
            }
            else
            {
                RIV.NUMERO_ = Cta.REGIVA_;
                RIV.Validar();
                IDE.NUMERO_ = (short)Cta.IDENTI_;
                IDE.Validar();
                ret = RIV.NOMBRE_ + ";" + IDE.NOMBRE_.Trim().ToUpper() + ";" + Cta.CUIT_.Trim() + ";" + Cta.OBSERV_;
            }

            return ret;
        }
        public string GetRIVACorto()
        {
            // Only the account's tax-regime name is returned. RIV is left pointing at the
            // account's regime.
            RIV.NUMERO_ = Cta.REGIVA_;
            RIV.Validar();
            return RIV.NOMBRE_;
        }
        public bool DiscrIVA()
        {
            // The result is true when the holder's regime number is 1 or that regime's DISIVA_
            // flag is 1. RIV is left loaded with the holder's regime.
            RIV.NUMERO_ = Tit.REGIVA_;
            RIV.Validar();
            return ((Tit.REGIVA_ == 1) || (FuncionesComunes.NNInt16(RIV.DISIVA_) == 1));
        }
        public string GetLetra()
        {
            string ret;

            // A letter configured on the voucher type wins. Otherwise the letter is derived from
            // the two tax regimes.
            if (string.IsNullOrEmpty(Com.LETRA_.Trim()))
            {
                if (EsVentas || EsRetPago)
                {
                    // For sales and payment withholdings, the company is the issuer and the holder
                    // the receiver. For purchases and collection withholdings the arguments are
                    // swapped; any other type gets "X".
                    ret = GetLetraEmisora(EN.Empresa.REGIVA_, Tit.REGIVA_);
                }
                else
                {
                    if (EsCompras || EsRetCobro)
                    {
                        ret = GetLetraEmisora(Tit.REGIVA_, EN.Empresa.REGIVA_);
                    }
                    else
                    {
                        ret = "X";
                    }
                }
            }
            else
            {
                ret = Com.LETRA_.Trim();
            }
            return ret;
        }

        // funcion que devuelve el saldo del titular del comprobanrte fecha y numero
        //opcional una fecha maxima y un numero de caja a controls
        //No hace validacion fuerte si se le ingresa una fecha maxima y una caja, 
        //simplemente le agrega los parametros en los campos y la consulta devolvera lo correspondiente
        public decimal Saldo(DateTime fecha = default(DateTime), int nPre = -2)
        {
            // After the first computed result, every later call returns SaldoActual whatever the
            // arguments, until YaDevolviSaldo is cleared elsewhere.
            if (!YaDevolviSaldo)
            {
                // For the default debtor account the balance is 0, and the flag is not set, so
                // this test repeats on every call.
                if (ObtenerIDCtaxDef(Varios.CUENTA_DEUDORAS) == NroCtaCte)  // no calcula el saldo de esta cta , el saldo es lo que debe en general el cliente 
                {
                    return 0;
                }
                // The query is built by appending fragments. FECHAOBS is added when a date is
                // given, and NROCAJA when nPre is not -2 (the value meaning no cash-box filter).
                // The parameters below are added under the same conditions, so each fragment gets
                // its value.
                string cabeza = Varios.QRY_GETSALDOCTA + (!object.Equals(fecha, default(DateTime)) ? Varios.FECHAOBS : Varios.TEXTO_BLANCO).ToString() + (nPre != -2 ? Varios.NROCAJA : Varios.TEXTO_BLANCO).ToString();
                // The balance is taken for the header's CTACTE_, which may already be the parent
                // account set during validation.
                EN.DB.AddParameter(Varios.NUMEROMOVIMIENTO, Cab.CTACTE_);
                if (!object.Equals(fecha, default(DateTime)))
                {
                    EN.DB.AddParameter(Varios.FEC, fecha);
                }
                if (nPre != -2)
                {
                    EN.DB.AddParameter(Varios.CODIGOA, nPre);
                }
                SaldoActual = EN.DB.GetDecimal(cabeza);
                YaDevolviSaldo = true;
            }
            return SaldoActual;
        }

        public decimal ChequesPendientes(int NumDias = 2, int NumEst = 0, int NumPre = -2, int NumTer = -2)
        {
            // The result is cached like Saldo: after the first query, later calls return
            // SaldoActualCheques whatever the arguments.
            if (!YaDevolviSaldoCheques)
            {
                // The cash-box and third-party filters are appended only when their argument is
                // not -2. With the defaults, neither filter is present.
                string cabeza = Varios.SQL_SUM_IMPORTE + FuncionesComunes.NNString(NumPre != -2 ? Varios.AND_CAJAPRECON : Varios.TEXTO_BLANCO) 
                    + Varios.SQL_CHEQ + FuncionesComunes.NNString(NumTer == -2 ? Varios.TEXTO_BLANCO : Varios.AND_CHEKTER);
        
                // Pending parameters are cleared first so values left by other queries cannot
                // reach this one. All five parameters are then added even when a filter fragment
                // is absent.
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(Varios.CUENTA, Cta.NUMINT_);
                EN.DB.AddParameter(Varios.DIAS, NumDias);
                EN.DB.AddParameter(Varios.ESTADO, NumEst);
                EN.DB.AddParameter(Varios.CL_CAJAPRECONCI, NumPre);
                EN.DB.AddParameter(Varios.CL_CAJATERCEROS, NumTer);
                SaldoActualCheques = EN.DB.GetDecimal(cabeza);
                YaDevolviSaldoCheques = true;
            }
            return SaldoActualCheques;
        }
    }
}
