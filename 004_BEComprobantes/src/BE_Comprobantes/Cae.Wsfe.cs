/*
 * Sends one electronic voucher authorization request to the AFIP WSFEv1 SOAP service for the
 * accounting entry in CCon.Cab, and runs read-only parameter queries against the same service.
 * WSFE_SendCAERequest_V1 loads the entry and its account, voucher type, identifier, currency and
 * VAT-regime records. It uses WSFE_UltimoNumero to check that the entry's number directly follows
 * the last one the service holds, converts the amounts into the voucher currency, and sends the
 * request; a granted CAE and its expiry are saved to the entry through M.Modificar. Each query
 * method sets the certificate callback, creates a client for UrlService, authenticates with CUIT,
 * StrTokenAut and StrSignAut, and returns a text report of errors, events and results. Every call
 * blocks on the async client, and exceptions become log lines, HayError events or returned text
 * instead of propagating.
 */
using SylaVel;
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        //Code for calling out to your SOAP service
        public bool WSFE_SendCAERequest_V1(bool soloXml = false)
        {
            // Returns true in three cases: the service grants a CAE and M.Modificar succeeds;
            // soloXml is set and the request files are written; or a non-correlative number is
            // found already authorized and saved. Every other path, including a missing entry, a
            // rejection or any exception, falls through to the final return false.
            MOVCONTABLES M = new MOVCONTABLES(EN);
            COMPROBANTES D = new COMPROBANTES(EN);
            CUENTAS C = new CUENTAS(EN);
            TBL_COMPRO_IVA TIPO_COM = new TBL_COMPRO_IVA(EN);
            IDENTIFICADORES IDE = new IDENTIFICADORES(EN);
            MONEDAS MON = new MONEDAS(EN);
            REGIVA IVA = new REGIVA(EN);
            // Any failure in the lookups, conversions or the SOAP call is caught below and logged
            // with the entry's voucher code and number.
            try
            {
                //BUSCA EL COMPROBANTE
                M.ASIENT_ = CCon.Cab.ASIENT_;
                // When the entry does not exist the method returns false with no log line or
                // event.
                if (M.Validar())
                {
                    D.CODIGO_ = M.COMPRO_;
                    D.Validar();
                    C.NUMINT_ = M.NUMTIT_;
                    C.Validar();
                    TIPO_COM.CODCOM_ = D.CODIGO_;
                    // NROCOM_ is read as four point-of-sale characters, eight number characters
                    // and a final letter. For "000100000123A" the letter is "A", and together with
                    // the internal voucher code it selects the tax-authority voucher type.
                    TIPO_COM.LETRA_ = FuncionesComunes.Right(M.NROCOM_, 1);
                    WSFEv1.FECAECabRequest FeCab = new WSFEv1.FECAECabRequest();
                    // Exactly one detail is placed in FeDetReq below, so the header count must
                    // stay 1.
                    FeCab.CantReg = 1;
                    if (TIPO_COM.Validar())
                    {
                        FeCab.CbteTipo = (Int32)TIPO_COM.CODIGO_;
                        // The first four characters become the point of sale, so "0001" gives 1.
                        // Non-numeric text throws here and is handled by the outer catch.
                        FeCab.PtoVta = Convert.ToInt16(FuncionesComunes.Left(M.NROCOM_, 4));
                        // The last authorized number for this voucher type and point of sale; -1
                        // is treated as a failed lookup.
                        Int32 Vuelta = WSFE_UltimoNumero(TIPO_COM.CODIGO_, FeCab.PtoVta);
                        // The request is sent only when the entry's number is exactly one above
                        // the service's last number. For example, CCon.Numero 124 is sent only if
                        // Vuelta is 123; any other value goes to the else branch.
                        if (Vuelta != -1 && Vuelta == (CCon.Numero - 1)) //EXISTE CODIGO DE COMPROBANTE Y EL ÚLTIMO NÚMERO EN AFIP ES CORRELATIVO AL DEL COMPROBANTE A ENVIAR
                        {
                            if (ConDebug)
                            {
                                FuncionesComunes.WriteServiceLog(ArchLog, b.dl.꽳꿙() + M.COMPRO_ + b.dl.꾌() + M.NROCOM_ + b.dl.꾊꾇(), false);
                                HayAviso?.Invoke(b.dl.꽳꾗(), b.dl.꽳꿙() + M.COMPRO_ + b.dl.꾌() + M.NROCOM_);
                            }
                            //Setear el detalle de respuesta
                            WSFEv1.FECAEDetRequest FeDet = new WSFEv1.FECAEDetRequest();
                            // From and to are the same number because a single voucher is
                            // authorized. The eight characters after the point of sale, such as
                            // "00000123", become 123.
                            FeDet.CbteDesde = System.Convert.ToInt64(FuncionesComunes.Mid(M.NROCOM_, 5, 8));
                            FeDet.CbteHasta = System.Convert.ToInt64(FuncionesComunes.Mid(M.NROCOM_, 5, 8));
                            FeDet.CbteFch = M.FECHA_.ToString(b.dl.꽲꿁()); //fecha de comprobante
                            // A concept of 0 from GetPrimerTipoProducto is replaced by 1 just
                            // below, so the service never receives 0.
                            FeDet.Concepto = (int)new Sistema(EN).GetPrimerTipoProducto(M.ASIENT_); // Concepto = Productos / Servicios / Mixto (1 = Prod, 2 = Serv, 3 = Ambos)
                            // D_Concepto refers to the same object as FeDet, so fields set through
                            // either name end up in the one detail that is sent.
                            WSFEv1.FECAEDetRequest D_Concepto = FeDet;
                            if (D_Concepto.Concepto == 0)
                                D_Concepto.Concepto = 1; //PONE PRODUCTOS POR DEFAULT.
                                                         //Documento del cliente
                            IDE.NUMERO_ = C.IDENTI_;
                            IDE.Validar();
                            D_Concepto.DocTipo = (int)IDE.CODIVA_;
                            // The customer's CUIT has the separator text removed before Val turns
                            // it into a number. The document type comes from the identifier record
                            // linked to the account.
                            D_Concepto.DocNro = (Int64)FuncionesComunes.Val(C.CUIT_.Replace(b.dl.꾌(), b.dl.꽻()));
                            // For services or mixed concepts, the service period runs from the
                            // entry date to its due date, and the due date is also the payment
                            // deadline.
                            if (D_Concepto.Concepto > 1)
                            {
                                //Fecha de vencimiento, period del servicio, etc. (Si concepto es 2 o 3
                                D_Concepto.FchVtoPago = M.FECVEN_.ToString(b.dl.꽲꿁());
                                D_Concepto.FchServDesde = M.FECHA_.ToString(b.dl.꽲꿁());
                                D_Concepto.FchServHasta = M.FECVEN_.ToString(b.dl.꽲꿁());
                            }

                            // The extra data depends on the voucher type code returned by
                            // TIPO_COM, not on the internal voucher code.
                            switch (FeCab.CbteTipo)
                            {
                                case 2: //NOTA DEBITO A
                                case 3: //NOTA CREDITO A
                                case 7: //NOTA DEBITO B
                                case 8: //NOTA CREDITO B
                                case 12: //NOTA DEBITO C
                                case 13: //NOTA CREDITO C
                                case 52: //NOTA CREDITO M A
                                case 53: //NOTA CREDITO M C
                                    {
                                        // Fecha de ínicio y fin del período facturado obligatorio para notas de crédito y débito.
                                        D_Concepto.PeriodoAsoc = new WSFEv1.Periodo();
                                        // Both ends of the associated period are the entry date,
                                        // so the period covers one day.
                                        D_Concepto.PeriodoAsoc.FchDesde = M.FECHA_.ToString(b.dl.꽲꿁());
                                        D_Concepto.PeriodoAsoc.FchHasta = M.FECHA_.ToString(b.dl.꽲꿁());
                                        break;
                                    }
                                case 201:
                                case 206:
                                case 211:
                                    {
                                        // This can overwrite the same due date already set for
                                        // concepts 2 and 3, which has no effect.
                                        D_Concepto.FchVtoPago = M.FECVEN_.ToString(b.dl.꽲꿁()); // (Límite de ingreso, si no se sabe se pondrá fecha comprobante + 5 días)
                                        break;
                                    }
                                case 202: //NOTAS DEBITO RECIBOS
                                case 203: //NOTA CREDITO RECIBOS
                                case 207:
                                case 208:
                                case 212:
                                case 213:
                                    {
                                        // Each row of vouchers applied to this entry becomes one
                                        // associated voucher, with the company's own CUIT as
                                        // issuer. When no rows come back, CbtesAsoc is never set.
                                        DataTable cbtesa = null;
                                        cbtesa = CCon.ObtenerContablesAplicadosAfip(CCon.Cab.ASIENT_);
                                        if (cbtesa != null && cbtesa.Rows.Count > 0)
                                        {
                                            List<WSFEv1.CbteAsoc> cbtes = new List<WSFEv1.CbteAsoc>();
                                            foreach (DataRow rw in cbtesa.Rows)
                                            {
                                                cbtes.Add(new WSFEv1.CbteAsoc()
                                                {
                                                    Tipo = FuncionesComunes.NNInt32(rw[b.dl.꿑꾦()]),
                                                    PtoVta = FuncionesComunes.NNInt32(rw[b.dl.꾆꾼()]),
                                                    Nro = FuncionesComunes.NNInt32(rw[b.dl.꾢꿜()]),
                                                    Cuit = EN.Empresa.CUIT_.Replace(b.dl.꾌(), b.dl.꽻()).Trim(),
                                                    CbteFch = FuncionesComunes.NNDate(rw[b.dl.꾉꾫()]).ToString(b.dl.꽲꿁()),

                                                });
                                            }
                                            FeDet.CbtesAsoc = cbtes.ToArray();

                                        }

                                        break;
                                    }
                            }
                            // Each parameter row defines an inclusive range of voucher types plus
                            // an optional Id and value. A row with bounds 201 and 213 applies to
                            // type 201 but not to type 6.
                            DataTable Parametros = EN.PH.GetParms(b.dl.꽳꾦());
                            if (Parametros != null && Parametros.Rows.Count > 0)
                            {
                                var op = new List<WSFEv1.Opcional>();
                                foreach (DataRow rw in Parametros.Rows)
                                    if (FeCab.CbteTipo >= FuncionesComunes.NNInt32(rw[b.dl.꿃꽨()]) && FeCab.CbteTipo <= FuncionesComunes.NNInt32(rw[b.dl.꿃꾲()]))
                                        op.Add(new WSFEv1.Opcional() { Id = FuncionesComunes.NNString(rw[b.dl.꽳꿝()]), Valor = FuncionesComunes.NNString(rw[b.dl.꽳꾣()]) });
                                // Opcionales stays unset when no row matches, so no empty array is
                                // sent.
                                if (op.Count > 0)
                                    FeDet.Opcionales = op.ToArray();
                            }
                            MON.NUMERO_ = M.MONEDA_;
                            MON.Validar();
                            // The currency record linked to M.MONEDA_ supplies the service's
                            // currency code.
                            FeDet.MonId = MON.CODIVA_; // Código de la moneda http://www.afip.gov.ar/afip/resolucion3067-Anexo-II-MONEDA.html
                            // When the code matches the compared value, the rate is fixed at 1.
                            // Otherwise M.TASA_ is used and CanMisMonExt is filled. All amounts
                            // below are divided by MonCotiz.
                            if (MON.CODIVA_ == b.dl.꽳꾪())
                                FeDet.MonCotiz = 1;
                            else
                            {
                                FeDet.MonCotiz = (Double)M.TASA_;
                                FeDet.CanMisMonExt = b.dl.꽳꿗();
                            }
                            IVA.NUMERO_ = C.REGIVA_;
                            IVA.Validar();
                            FeDet.CondicionIVAReceptorId = (Int32)IVA.CODIVA_;
                            // Each VAT amount is rounded on its own before summing, so ImpIVA
                            // equals the sum of the Importe values in the Iva array built below.
                            // For example, 21.004 and 10.504 at rate 1 give 21.00 + 10.50 = 31.50.
                            FeDet.ImpIVA = Math.Round(Math.Round((Double)M.IVA1_ / FeDet.MonCotiz, 2) + Math.Round((Double)M.IVA2_ / FeDet.MonCotiz, 2), 2); //Importes IVA 10.5 y 21
                            if (FuncionesComunes.Right(M.NROCOM_, 1) == b.dl.꽳꿌()) //NOTA D o C INTERNO, NO DISCRIMINA IVA NI HACE CÁLCULO, VA TODO EN UN SOLO GRAVADO
                            {
                                // Both nets and the non-taxed amount are combined into one taxed
                                // net, with nothing reported as non-taxed.
                                FeDet.ImpNeto = Math.Round((Double)(M.NETO1_ + M.NETO2_ + M.NOGRAB_) / FeDet.MonCotiz, 2);
                                FeDet.ImpTotConc = 0;
                            }
                            else
                            {
                                // Rounding each net separately keeps ImpNeto equal to the sum of
                                // the BaseImp values in the Iva array.
                                FeDet.ImpNeto = Math.Round(Math.Round((Double)M.NETO1_ / FeDet.MonCotiz, 2) + Math.Round((Double)M.NETO2_ / FeDet.MonCotiz, 2), 2);  // Neto Gravado (Nota: Debe coincidir con la suma de los netos de IVA discriminado)
                                FeDet.ImpTotConc = Math.Round((Double)M.NOGRAB_ / FeDet.MonCotiz, 2); // Importe neto no gravado (El total del comprobante DEBE ser igual a neto gravado + neto no gravado + imp. Operaciones exentas  + impuestos tributos + iva)
                            }
                            FeDet.ImpTrib = Math.Round((Double)(M.RETDGR_ + M.RETGAN_ + M.RETIVA_) / FeDet.MonCotiz, 2);  // Importe total de tributos
                            FeDet.ImpTotal = Math.Round((Double)M.TOTAL_ / FeDet.MonCotiz, 2);  // Total del comprobante
                            // For a non-unit rate, the total is replaced by the sum of its parts
                            // only when they differ by more than 0.01. For example, with TASA_ 3,
                            // NETO1_ 82.64, IVA1_ 17.36 and TOTAL_ 100, the parts 27.55 and 5.79
                            // add to 33.34 against a total of 33.33. The gap of 0.01 does not
                            // exceed the limit, so the total stays unchanged.
                            if ((M.TASA_ != 1) && (Math.Round(Math.Abs(FeDet.ImpTotal - (FeDet.ImpIVA + FeDet.ImpNeto + FeDet.ImpTrib + FeDet.ImpTotConc)), 2) > 0.01))
                                FeDet.ImpTotal = Math.Round(FeDet.ImpIVA + FeDet.ImpNeto + FeDet.ImpTrib + FeDet.ImpTotConc, 2);

                            // Iva stays null when both VAT amounts are zero. Otherwise only the
                            // non-zero amounts get an entry, and CodigoAfipIva maps each entry's
                            // rate (ALICU1_ or ALICU2_) to the service's id.
                            FeDet.Iva = null;
                            if (M.IVA1_ + M.IVA2_ != 0)
                            {
                                List<WSFEv1.AlicIva> lIva = new List<WSFEv1.AlicIva>();
                                if (M.IVA1_ != 0) //IVA 10.5
                                {
                                    var twi = new WSFEv1.AlicIva() { Id = (int)CodigoAfipIva(M.ALICU1_), Importe = Math.Round((Double)M.IVA1_ / FeDet.MonCotiz, 2), BaseImp = Math.Round((Double)M.NETO1_ / FeDet.MonCotiz, 2) };
                                    lIva.Add(twi);
                                    if (ConDebug) FuncionesComunes.WriteServiceLog(ArchLog, String.Format(b.dl.꽳꽿(), M.ALICU1_, twi.Id) + String.Format(b.dl.꽳꾌(), twi.Importe, twi.BaseImp), false);
                                }
                                if (M.IVA2_ != 0) //IVA 21
                                {
                                    var twi1 = new WSFEv1.AlicIva() { Id = (int)CodigoAfipIva(M.ALICU2_), Importe = Math.Round((Double)M.IVA2_ / FeDet.MonCotiz, 2), BaseImp = Math.Round((Double)M.NETO2_ / FeDet.MonCotiz, 2) };
                                    lIva.Add(twi1);
                                    if (ConDebug) FuncionesComunes.WriteServiceLog(ArchLog, String.Format(b.dl.꽳꽿(), M.ALICU2_, twi1.Id) + String.Format(b.dl.꽳꾌(), twi1.Importe, twi1.BaseImp), false);
                                }
                                FeDet.Iva = lIva.ToArray();
                            }
                            // There are up to three tributes, each added only when its amount is
                            // non-zero: id 2 from RETDGR_, id 3 from RETGAN_ and id 1 from
                            // RETIVA_. Each takes its base and rate from its own DED field pair,
                            // and a description is added only for voucher types above 200.
                            List<WSFEv1.Tributo> tributos = new List<WSFEv1.Tributo>();
                            if (M.RETDGR_ != 0)
                            {
                                WSFEv1.Tributo tr = new WSFEv1.Tributo() { Id = 2, BaseImp = Math.Round((Double)M.DEDNET_ / FeDet.MonCotiz, 2), Importe = Math.Round((Double)M.RETDGR_ / FeDet.MonCotiz, 2), Alic = (Double)M.DEDALI_ };
                                if (FeCab.CbteTipo > 200)
                                    tr.Desc = b.dl.꽳꿕();
                                tributos.Add(tr);
                            }
                            if (M.RETGAN_ != 0)
                            {
                                WSFEv1.Tributo tr = new WSFEv1.Tributo() { Id = 3, BaseImp = Math.Round((Double)M.DEDNE2_ / FeDet.MonCotiz, 2), Importe = Math.Round((Double)M.RETGAN_ / FeDet.MonCotiz, 2), Alic = (Double)M.DEDAL2_ };
                                if (FeCab.CbteTipo > 200)
                                    tr.Desc = b.dl.꽳꽵();
                                tributos.Add(tr);
                            }
                            if (M.RETIVA_ != 0)
                            {
                                WSFEv1.Tributo tr = new WSFEv1.Tributo() { Id = 1, BaseImp = Math.Round((Double)M.DEDNOG_ / FeDet.MonCotiz, 2), Importe = Math.Round((Double)M.RETIVA_ / FeDet.MonCotiz, 2), Alic = (Double)M.DEDPER_ };
                                if (FeCab.CbteTipo > 200)
                                    tr.Desc = b.dl.꾔꾂();
                                tributos.Add(tr);
                            }
                            // An empty list is sent as null rather than as an empty array.
                            FeDet.Tributos = tributos.Any() ? tributos.ToArray() : null;


                            if (ConDebug) FuncionesComunes.WriteServiceLog(ArchLog, b.dl.꽳꽱() + M.COMPRO_ + b.dl.꾌() + M.NROCOM_ + b.dl.꾊꾇() + String.Format(b.dl.꽳꽺(), FeDet.ImpIVA) + String.Format(b.dl.꽳꾝(), FeDet.ImpNeto) + String.Format(b.dl.꽳꾍(), FeDet.ImpTotConc) + String.Format(b.dl.꽳꽯(), FeDet.ImpTrib) + String.Format(b.dl.꽳꽩(), FeDet.ImpTotal), false);
                            //Creación del request completo
                            WSFEv1.FECAERequest FeCAEReq = new WSFEv1.FECAERequest();
                            FeCAEReq.FeCabReq = FeCab;
                            FeCAEReq.FeDetReq = new WSFEv1.FECAEDetRequest[] { FeDet };

                            // ServicePointManager.ServerCertificateValidationCallback is
                            // process-wide, so setting it here affects every HTTPS call in the
                            // process, not just this client.
                            ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                            WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                            var AuthRequest_ = new WSFEv1.FEAuthRequest();
                            AuthRequest_.Cuit = CUIT;
                            AuthRequest_.Token = StrTokenAut;
                            AuthRequest_.Sign = StrSignAut;

                            // Both flags are always evaluated. When soloXml is set, the request
                            // and authentication XML are written under LOCAL_PATH and the method
                            // returns true without contacting the service.
                            if (ConDebug | soloXml)
                            {
                                File.WriteAllText(FuncionesComunes.LOCAL_PATH + b.dl.꽳꽧(), ReturnSerializedXml(FeCAEReq));
                                File.WriteAllText(FuncionesComunes.LOCAL_PATH + b.dl.꽳꽥(), ReturnSerializedXml(AuthRequest_));
                                if (soloXml)
                                    return true;
                            }

                            // The async call is blocked on synchronously, so the calling thread
                            // waits for the service's reply.
                            var WSFEResponse_ = ws.FECAESolicitarAsync(AuthRequest_, FeCAEReq).GetAwaiter().GetResult();
                            var FECAEResult_ = WSFEResponse_.Body.FECAESolicitarResult;
                            if (ConDebug)
                                File.WriteAllText(FuncionesComunes.LOCAL_PATH + b.dl.꽳꿎(), ReturnSerializedXml(WSFEResponse_));

                            // Any Resultado other than the compared value is treated as approval,
                            // and only the first detail response is read.
                            if (FECAEResult_.FeCabResp != null && FECAEResult_.FeCabResp.Resultado != b.dl.꿔꿔())
                            {
                                M.NROCAE_ = FECAEResult_.FeDetResp[0].CAE;
                                // The CAE expiry text is split positionally: the first four
                                // characters are the year, characters five and six the month, and
                                // the last two the day.
                                M.FECCAE_ = new DateTime(FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Left(FECAEResult_.FeDetResp[0].CAEFchVto, 4))), FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Mid(FECAEResult_.FeDetResp[0].CAEFchVto, 5, 2))), FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Right(FECAEResult_.FeDetResp[0].CAEFchVto, 2))));
                                // CAE_ID_ records the voucher number the service reports as
                                // authorized.
                                M.CAE_ID_ = FuncionesComunes.NNInt32(FECAEResult_.FeDetResp[0].CbteDesde);
                                HayAviso?.Invoke(b.dl.꽳꾘(), b.dl.꽳꾏() + M.COMPRO_ + b.dl.꿀() + M.NROCOM_ + b.dl.꽳꿍() + M.NROCAE_);
                                if (ConDebug)
                                    FuncionesComunes.WriteServiceLog(ArchLog, b.dl.꽳꾏() + M.COMPRO_ + b.dl.꿀() + M.NROCOM_ + b.dl.꽳꾂() + M.NROCAE_ + b.dl.꾊꾇(), false);
                                // The entry is saved only here and in the already-authorized path,
                                // and the save result becomes the method's result.
                                return M.Modificar();
                            }
                            else
                            {
                                // NROCAE_ collects each observation, error and event as formatted
                                // code and message text for the log line below. This branch does
                                // not call M.Modificar, so the collected text is not saved.
                                M.NROCAE_ = b.dl.꽳꾅();
                                // Observations are read only from the first detail response, and
                                // each one is also raised through HayError.
                                if (FECAEResult_.FeDetResp != null && FECAEResult_.FeDetResp[0].Obsolmedornes != null)
                                    foreach (WSFEv1.Obs O in FECAEResult_.FeDetResp[0].Obsolmedornes)
                                    {
                                        M.NROCAE_ += String.Format(b.dl.꽳꾴(), O.Code, O.Msg);
                                        HayError?.Invoke(O.Code.ToString(), String.Format(b.dl.꽳꿈(), O.Code, O.Msg));
                                    }
                                if (FECAEResult_.Errors != null)
                                    foreach (WSFEv1.Err Er in FECAEResult_.Errors)
                                    {
                                        M.NROCAE_ += String.Format(b.dl.꽳꾴(), Er.Code, Er.Msg);
                                        HayError?.Invoke(Er.Code.ToString(), String.Format(b.dl.꽳꿈(), Er.Code, Er.Msg));
                                    }
                                if (FECAEResult_.Events != null)
                                    foreach (WSFEv1.Evt Ev in FECAEResult_.Events)
                                    {
                                        M.NROCAE_ += String.Format(b.dl.꽳꾴(), Ev.Code, Ev.Msg);
                                        HayError?.Invoke(Ev.Code.ToString(), String.Format(b.dl.꽳꿈(), Ev.Code, Ev.Msg));
                                    }
                                FuncionesComunes.WriteServiceLog(ArchLog, b.dl.꽳꿚() + M.COMPRO_ + M.NROCOM_ + b.dl.꽳꾺() + M.NROCAE_ + b.dl.꾊꾇(), false);
                            }
                        }
                        else
                        {
                            // The entry's number and the service's last number are logged and
                            // raised as a notice so the gap or overlap can be seen.
                            FuncionesComunes.WriteServiceLog(ArchLog, String.Format(b.dl.꽳꾙(), CCon.Numero, Vuelta), false);
                            HayAviso?.Invoke(b.dl.꽳꿡(), String.Format(b.dl.꽳꿠(), CCon.Numero, Vuelta));
                            //Si hay correlativa encima del CCon.Numero quiere decir que ya está tomado en AFIP
                            if (Vuelta >= CCon.Numero && WSFE_TieneCAE(ref M, CCon.Numero, TIPO_COM.CODIGO_, FeCab.PtoVta))
                                return M.Modificar();
                        }
                    }
                    else
                    {
                        // A voucher code and letter with no matching type record stops processing;
                        // the exception is caught below and reported like any other failure.
                        throw new Exception(b.dl.꽳꾭() + D.CODIGO_ + b.dl.꿀() + FuncionesComunes.Right(M.NROCOM_, 1));
                    }
                }

            }
            catch (Exception ex)
            {
                // The voucher code and number come from M, so they are empty if the failure
                // happened before the entry was loaded.
                FuncionesComunes.WriteServiceLog(ArchLog, b.dl.꽳꿁() + M.COMPRO_ + M.NROCOM_ + b.dl.꾢꿒() + ex.Message, false);
                HayError?.Invoke(b.dl.꾱(), b.dl.꽳꿁() + M.COMPRO_ + M.NROCOM_ + b.dl.꾢꿒() + ex.Message);

            }

            return false;
        }


        /// <summary>
        /// Builds a report of currency codes: a header line, the output of ConectoConsultas, then
        /// errors, events and one Id-plus-description line per currency. An exception returns only
        /// its message, which callers receive as if it were a report.
        /// </summary>
        public string WSFE_ConsultaMonedas()
        {
            try
            {
                StringBuilder RespuestaConsulta = new StringBuilder();
                RespuestaConsulta.AppendLine(b.dl.꽳꾁());
                RespuestaConsulta.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                var AuthRequest_ = new WSFEv1.FEAuthRequest();
                AuthRequest_.Token = StrTokenAut;
                AuthRequest_.Sign = StrSignAut;
                AuthRequest_.Cuit = CUIT;

                // Like every call in this class, the request is blocked on synchronously and
                // relies on the current token and sign.
                var WSFEResponse_ = ws.FEParamGetTiposMonedasAsync(AuthRequest_).GetAwaiter().GetResult();
                var Monedas = WSFEResponse_.Body.FEParamGetTiposMonedasResult;
                if (Monedas.Errors != null)
                    foreach (var E in Monedas.Errors)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), E.Code, E.Msg));

                if (Monedas.Events != null)
                    foreach (var Ev in Monedas.Events)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), Ev.Code, Ev.Msg));

                if (Monedas.ResultGet != null)
                    foreach (var r in Monedas.ResultGet)
                        RespuestaConsulta.AppendLine(r.Id + b.dl.꾌() + r.Desc);

                return RespuestaConsulta.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Lists the receiver VAT conditions in the same report format. The second service argument
        /// is passed as null.
        /// </summary>
        public string WSFE_ConsultaCondIVA()
        {
            try
            {
                StringBuilder RespuestaConsulta = new StringBuilder();
                RespuestaConsulta.AppendLine(b.dl.꽳꾕());
                RespuestaConsulta.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                var AuthRequest_ = new WSFEv1.FEAuthRequest();
                AuthRequest_.Token = StrTokenAut;
                AuthRequest_.Sign = StrSignAut;
                AuthRequest_.Cuit = CUIT;

                // Errors and events are written before any results, so a partial reply still shows
                // why it is incomplete.
                var WSFEResponse_ = ws.FEParamGetCondicionIvaReceptorAsync(AuthRequest_, null).GetAwaiter().GetResult();
                var CondicionIva = WSFEResponse_.Body.FEParamGetCondicionIvaReceptorResult;
                if (CondicionIva.Errors != null)
                    foreach (var E in CondicionIva.Errors)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), E.Code, E.Msg));

                if (CondicionIva.Events != null)
                    foreach (var Ev in CondicionIva.Events)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), Ev.Code, Ev.Msg));

                if (CondicionIva.ResultGet != null)
                    foreach (var r in CondicionIva.ResultGet)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), r.Id, r.Desc));

                return RespuestaConsulta.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Requests the exchange rate for the given currency and date, passing both strings to the
        /// service unchanged. Only MonCotiz is appended from the result.
        /// </summary>
        public string WSFE_ConsultaCotizaciones(string moneda, string fecha)
        {
            try
            {
                StringBuilder RespuestaConsulta = new StringBuilder();
                RespuestaConsulta.AppendLine(b.dl.꽳꾥());
                RespuestaConsulta.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                var AuthRequest_ = new WSFEv1.FEAuthRequest();
                AuthRequest_.Token = StrTokenAut;
                AuthRequest_.Sign = StrSignAut;
                AuthRequest_.Cuit = CUIT;

                var WSFEResponse_ = ws.FEParamGetCotizacionAsync(AuthRequest_, moneda, fecha).GetAwaiter().GetResult();
                var Cotizacion = WSFEResponse_.Body.FEParamGetCotizacionResult;
                if (Cotizacion.Errors != null)
                    foreach (var E in Cotizacion.Errors)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), E.Code, E.Msg));

                if (Cotizacion.Events != null)
                    foreach (var Ev in Cotizacion.Events)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), Ev.Code, Ev.Msg));

                // The rate line is added only when ResultGet is present; otherwise the report
                // holds just the header, connection text, errors and events.
                if (Cotizacion.ResultGet != null)
                    RespuestaConsulta.AppendLine(b.dl.꽳꾿() + Cotizacion.ResultGet.MonCotiz.ToString());
                return RespuestaConsulta.ToString();
            }
            catch (Exception ex)

            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Lists the points of sale. After a column heading there is one line per entry with its
        /// number, emission type, blocked flag and deregistration date.
        /// </summary>
        public string WSFE_ConsultaPtosVtas()
        {
            try
            {
                StringBuilder RespuestaConsulta = new StringBuilder();
                RespuestaConsulta.AppendLine(b.dl.꽳꿊());
                RespuestaConsulta.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                var AuthRequest_ = new WSFEv1.FEAuthRequest();
                AuthRequest_.Token = StrTokenAut;
                AuthRequest_.Sign = StrSignAut;
                AuthRequest_.Cuit = CUIT;

                var WSFEResponse_ = ws.FEParamGetPtosVentaAsync(AuthRequest_).GetAwaiter().GetResult();
                var Ptosventa = WSFEResponse_.Body.FEParamGetPtosVentaResult;
                if (Ptosventa.Errors != null)
                    foreach (var E in Ptosventa.Errors)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), E.Code, E.Msg));

                if (Ptosventa.Events != null)
                    foreach (var Ev in Ptosventa.Events)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), Ev.Code, Ev.Msg));

                // The column heading is written only when results exist, so an empty reply has no
                // heading.
                if (Ptosventa.ResultGet != null)
                {
                    RespuestaConsulta.AppendLine(b.dl.꽳꿟());
                    foreach (var r in Ptosventa.ResultGet)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꽳꿋(), r.Nro, r.EmisionTipo, r.Bloqueado, r.FchBaja));
                }
                return RespuestaConsulta.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Lists the optional-data types whose Ids can be set in the parameter rows that
        /// WSFE_SendCAERequest_V1 reads into Opcionales.
        /// </summary>
        public string WSFE_ConsultaOpcionales()
        {
            try
            {
                StringBuilder RespuestaConsulta = new StringBuilder();
                RespuestaConsulta.AppendLine(b.dl.꽳꾓());
                RespuestaConsulta.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient ws = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                var AuthRequest_ = new WSFEv1.FEAuthRequest();
                AuthRequest_.Token = StrTokenAut;
                AuthRequest_.Sign = StrSignAut;
                AuthRequest_.Cuit = CUIT;

                var WSFEResponse_ = ws.FEParamGetTiposOpcionalAsync(AuthRequest_).GetAwaiter().GetResult();
                var Opcionales = WSFEResponse_.Body.FEParamGetTiposOpcionalResult;
                if (Opcionales.Errors != null)
                    foreach (var E in Opcionales.Errors)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), E.Code, E.Msg));

                if (Opcionales.Events != null)
                    foreach (var Ev in Opcionales.Events)
                        RespuestaConsulta.AppendLine(String.Format(b.dl.꿃꾨(), Ev.Code, Ev.Msg));

                // Each type appears as its Id and description joined by the same separator used
                // for currencies.
                if (Opcionales.ResultGet != null)
                    foreach (var r in Opcionales.ResultGet)
                        RespuestaConsulta.AppendLine(r.Id + b.dl.꾌() + r.Desc);

                return RespuestaConsulta.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
