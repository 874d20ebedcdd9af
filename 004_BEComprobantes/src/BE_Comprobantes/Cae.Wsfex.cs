/*
 * Talks to the WSFEv1 and WSFEXv1 SOAP services for the Cae class. Several methods build
 * plain-text reports of parameter tables and last authorized numbers, and two check one voucher or
 * read a last number. WSFEX_SendCAERequest_V1 builds an export authorization request from an
 * accounting movement, sends it and saves the returned code. Every call builds a fresh client on
 * UrlService and an auth object from the shared StrTokenAut, StrSignAut and CUIT fields, so those
 * must hold usable values when a call is made. Report methods call ConectoConsultas first and put
 * its text at the top; problems reach callers through returned text, the HayError and HayAviso
 * events and the ArchLog service log.
 */
using Comunes;
using Serilog;
using System;
using System.Data;
using System.ComponentModel.Design;
using System.IO;
using System.Dynamic;
using System.Text;
using System.Security.Policy;
using System.Linq;
using System.Net;
using System.Net.Security;

namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        /// <summary>
        /// Reports voucher types in a fixed order: a leading empty line, whatever ConectoConsultas
        /// returns, one "Code: Msg" line per error and then per event, and one "Id=Desc" line per
        /// type. Any exception replaces the whole report with just its message, so the returned
        /// string is either the full report or the exception text.
        /// </summary>
        public string WSFE_ConsultaTiposCbte()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                // ConectoConsultas runs before the auth object below reads StrTokenAut, StrSignAut
                // and CUIT, and its returned text becomes the report header.
                strResult.Append(ConectoConsultas());

                // ServicePointManager is static, so this callback applies to every later HTTPS
                // connection in the process, not just this client.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient wsfe = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest FEAut = new WSFEv1.FEAuthRequest()
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };
                // GetAwaiter().GetResult() blocks until the SOAP reply arrives and rethrows a
                // failure as its original exception rather than an AggregateException; the catch
                // below turns it into the returned text.
                var resultado = wsfe.FEParamGetTiposCbteAsync(FEAut).GetAwaiter().GetResult();
                WSFEv1.CbteTipoResponse objResult = resultado.Body.FEParamGetTiposCbteResult;
                // Errors, Events and ResultGet are each checked for null separately; a null list
                // simply adds no lines.
                if (objResult.Errors != null)
                {
                    foreach (var err in objResult.Errors)
                    {
                        strResult.AppendLine(string.Format("{0}: {1}", err.Code, err.Msg));
                    }
                }
                if (objResult.Events != null)
                {
                    foreach (var evt in objResult.Events)
                    {
                        strResult.AppendLine(String.Format("{0}: {1}", evt.Code, evt.Msg));
                    }

                }
                if (objResult.ResultGet != null)
                {
                    foreach (var tipo in objResult.ResultGet)
                    {
                        strResult.AppendLine(String.Format("{0}={1}", tipo.Id, tipo.Desc));
                    }
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }

        /// <summary>
        /// Same report shape as WSFE_ConsultaTiposCbte, listing tribute types as "Id=Desc" lines
        /// after any errors and events.
        /// </summary>
        public string WSFE_ConsultaTrubutos()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                strResult.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient wsfe = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                WSFEv1.FEAuthRequest FEAut = new WSFEv1.FEAuthRequest()
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                WSFEv1.FETributoResponse objResult = wsfe.FEParamGetTiposTributosAsync(FEAut).GetAwaiter().GetResult().Body.FEParamGetTiposTributosResult;

                if (objResult.Errors != null)
                {
                    foreach (var err in objResult.Errors)
                    {
                        strResult.AppendLine(string.Format("{0}: {1}", err.Code, err.Msg));
                    }
                }
                if (objResult.Events != null)
                {
                    foreach (var evt in objResult.Events)
                    {
                        strResult.AppendLine(String.Format("{0}: {1}", evt.Code, evt.Msg));
                    }

                }
                if (objResult.ResultGet != null)
                {
                    foreach (var tipo in objResult.ResultGet)
                    {
                        strResult.AppendLine(String.Format("{0}={1}", tipo.Id, tipo.Desc));
                    }
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }

        /// <summary>
        /// Reports the last authorized number for each row that ObtenerComprobantesConCAE(0, 1, "")
        /// returns, one service request per row. Each row adds "TIPCOM (P.Vta. Prod.)=number"
        /// followed by that reply's errors and events. In Testing mode a second request for point
        /// of sale 1 with the same type adds a "PVENTA - TIPCOM (P.Vta. Test.)=number" line.
        /// </summary>
        public string WSFE_ConsultaUltimo()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                strResult.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEv1.ServiceSoapClient wsfe = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest FEAut = new WSFEv1.FEAuthRequest()
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                // The rows must carry PVENTA, TIPO and TIPCOM columns; the first two are read
                // through NNInt32 as the point of sale and type sent below.
                var ultComprobantes = ObtenerComprobantesConCAE(0, 1, "");
                foreach (DataRow orow in ultComprobantes.Rows)
                {
                    var pventa = FuncionesComunes.NNInt32(orow["PVENTA"]);
                    var tipo = FuncionesComunes.NNInt32(orow["TIPO"]);
                    var resultado = wsfe.FECompUltimoAutorizadoAsync (FEAut, pventa, tipo).GetAwaiter().GetResult();
                    WSFEv1.FERecuperaLastCbteResponse objResult = resultado.Body.FECompUltimoAutorizadoResult;
                    strResult.AppendLine(FuncionesComunes.NNString(orow["TIPCOM"]?.ToString() + String.Format(" (P.Vta. Prod.)={0}", objResult.CbteNro)));
                    if (objResult.Errors != null)
                    {
                        foreach (var err in objResult.Errors)
                        {
                            strResult.AppendLine(string.Format("{0}: {1}", err.Code, err.Msg));
                        }
                    }
                    if (objResult.Events != null)
                    {
                        foreach (var evt in objResult.Events)
                        {
                            strResult.AppendLine(String.Format("{0}: {1}", evt.Code, evt.Msg));
                        }

                    }

                    // resultado and objResult are reused for the test point-of-sale query, so the
                    // production reply is fully written out before this block.
                    if (Modo == ModosCAE.Testing)
                    {
                        resultado = wsfe.FECompUltimoAutorizadoAsync(FEAut, 1, tipo).GetAwaiter().GetResult();
                        objResult = resultado.Body.FECompUltimoAutorizadoResult;
                        strResult.AppendLine(FuncionesComunes.NNString(orow["PVENTA"]) + " - " + FuncionesComunes.NNString(orow["TIPCOM"]?.ToString() + String.Format(" (P.Vta. Test.)={0}", objResult.CbteNro)));
                        if (objResult.Errors != null)
                        {
                            foreach (var err in objResult.Errors)
                            {
                                strResult.AppendLine(string.Format("{0}: {1}", err.Code, err.Msg));
                            }
                        }
                        if (objResult.Events != null)
                        {
                            foreach (var evt in objResult.Events)
                            {
                                strResult.AppendLine(String.Format("{0}: {1}", evt.Code, evt.Msg));
                            }

                        }
                    }
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }

        /// <summary>
        /// Asks WSFEv1 about one voucher by number, type and point of sale. It returns true only
        /// when the reply has a result whose ImpIVA equals mov.IVA1_ plus mov.IVA2_ compared as
        /// doubles. On a match it copies the authorization code and expiry date into mov, which the
        /// caller receives through ref and must save itself; otherwise it logs the reply's errors
        /// and raises them through HayError, and does the same for events through HayAviso.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public bool WSFE_TieneCAE(ref MOVCONTABLES mov, int numero, short codCom, int ptoVta)
        {
            try
            {

                bool tiene = false;

                WSFEv1.ServiceSoapClient wsfe = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest FEAut = new WSFEv1.FEAuthRequest()
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                WSFEv1.FECompConsultaReq cnsComp = new WSFEv1.FECompConsultaReq()
                {
                    CbteNro = numero,
                    CbteTipo = codCom,
                    PtoVta = ptoVta
                };

                var resultado = wsfe.FECompConsultarAsync(FEAut, cnsComp).GetAwaiter().GetResult();
                WSFEv1.FECompConsultaResponse compCons = resultado.Body.FECompConsultarResult;

                if (compCons != null)
                {
                    // The IVA total is the only check tying the stored voucher to the movement. If
                    // ResultGet is present but the amount differs, control goes to the else
                    // branch, which adds nothing when the reply has no errors or events.
                    if (compCons.ResultGet != null && (double)(mov.IVA1_ + mov.IVA2_) == compCons.ResultGet.ImpIVA)
                    {
                        mov.NROCAE_ = compCons.ResultGet.CodAutorizacion;
                        // FchVto is read as yyyyMMdd: the first four characters give the year,
                        // characters 5 and 6 the month and the last two the day.
                        mov.FECCAE_ = new DateTime(FuncionesComunes.NNInt16(FuncionesComunes.Left(compCons.ResultGet.FchVto, 4)), FuncionesComunes.NNInt16(FuncionesComunes.Mid(compCons.ResultGet.FchVto, 5, 2)), FuncionesComunes.NNInt16(FuncionesComunes.Right(compCons.ResultGet.FchVto, 2)));
                        tiene = true;
                    }
                    else
                    {
                        if (compCons.Errors != null)
                        {
                            foreach (var err in compCons.Errors)
                            {
                                FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Error: " + FuncionesComunes.NNString(err.Code) + ": " + FuncionesComunes.NNString(err.Msg) + FuncionesComunes.vbCrLf, false);
                                HayError?.Invoke(err.Code.ToString(), "Error: " + FuncionesComunes.NNString(err.Code) + ": " + FuncionesComunes.NNString(err.Msg));
                            }
                        }
                        if (compCons.Events != null)
                        {
                            foreach (var evt in compCons.Events)
                            {
                                FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Aviso: " + FuncionesComunes.NNString(evt.Code) + ": " + FuncionesComunes.NNString(evt.Msg) + FuncionesComunes.vbCrLf, false);
                                HayAviso?.Invoke(evt.Code.ToString(), "CAE --- Aviso: " + FuncionesComunes.NNString(evt.Code) + ": " + FuncionesComunes.NNString(evt.Msg));
                            }

                        }
                    }
                }
                else
                {
                    FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- No se obtuvieron datos del comprobante.", false);
                }
                // A null reply only writes a log line and returns false, without raising HayError.
                return tiene;
            }
            catch (Exception err)
            {
                FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Error: " + err.Message + FuncionesComunes.vbCrLf, false);
                throw;
            }
        }

        /// <summary>
        /// Returns the last number WSFEv1 authorized for the given type and point of sale, or -1
        /// when the reply object is null. A non-null reply returns CbteNro even when errors are
        /// present, so a returned number does not by itself mean the reply was free of errors.
        /// </summary>
        public int WSFE_UltimoNumero(short codCom, int ptoVta)
        {
            try
            {
                int retorno = -1;
                WSFEv1.ServiceSoapClient wsfe = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest FEAut = new WSFEv1.FEAuthRequest()
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                var resultado = wsfe.FECompUltimoAutorizadoAsync(FEAut, ptoVta, codCom ).GetAwaiter().GetResult();
                WSFEv1.FERecuperaLastCbteResponse ComprobUltimo = resultado.Body.FECompUltimoAutorizadoResult;

                if (ComprobUltimo != null)
                {
                    retorno = ComprobUltimo.CbteNro;
                    // In debug mode this reports the service's last number next to
                    // CCon.NroComMostrar, which the message labels as the number about to be used.
                    if (ConDebug)
                        HayAviso?.Invoke("?", string.Format("Ultimo comprobante permitido: {0}, voy a usar: {1}", ComprobUltimo.CbteNro, CCon.NroComMostrar));

                    if (ComprobUltimo.Errors != null)
                    {
                        foreach (var err in ComprobUltimo.Errors)
                        {
                            FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Error: " + FuncionesComunes.NNString(err.Code) + ": " + FuncionesComunes.NNString(err.Msg) + FuncionesComunes.vbCrLf, false);
                            HayError?.Invoke(err.Code.ToString(), "Error: " + FuncionesComunes.NNString(err.Code) + ": " + FuncionesComunes.NNString(err.Msg));
                        }
                    }

                    // Events get the same "Error" log text and go through HayError like errors
                    // here, whereas WSFE_TieneCAE sends them to HayAviso.
                    if (ComprobUltimo.Events != null)
                    {
                        foreach (var evt in ComprobUltimo.Events)
                        {
                            FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Error: " + FuncionesComunes.NNString(evt.Code) + ": " + FuncionesComunes.NNString(evt.Msg) + FuncionesComunes.vbCrLf, false);
                            HayError?.Invoke(evt.Code.ToString(), "Error: " + FuncionesComunes.NNString(evt.Code) + ": " + FuncionesComunes.NNString(evt.Msg));
                        }

                    }
                }
                return retorno;
            }
            catch (Exception err)
            {
                // The exception is logged and raised through HayError before being rethrown, so a
                // caller sees it both as an event and as the exception.
                FuncionesComunes.WriteServiceLog(ArchLog, "Error WSFE_UltimoNumero: " + err.Message, false);
                HayError?.Invoke("?", "Error WSFE_UltimoNumero: " + err.Message);
                throw;
            }
        }

        /// <summary>
        /// Delegates to SylaVel.Sistema with the current EN, passing the three filters through
        /// unchanged. The PVENTA, TIPO and TIPCOM columns read by the Consulta methods come from
        /// its result.
        /// </summary>
        public System.Data.DataTable ObtenerComprobantesConCAE(int ptoVta = 0, int tipo = 0, string letra = "")
        {
            SylaVel.Sistema sis = new SylaVel.Sistema(EN);
            return sis.ObtenerComprobantesConCAE(ptoVta, tipo, letra);
        }

        /// <summary>
        /// Builds a WSFEXv1 authorization request from the movement whose entry is CCon.Cab.ASIENT_
        /// and sends it; on success it stores the returned code and expiry in the movement and
        /// saves it. Returns true only when the service answered with a result and mc.Modificar
        /// succeeded, or under ConDebug with soloXml set, where it returns after writing the XML
        /// files without sending. Every exception, including those thrown on purpose below, is
        /// logged by the catch and becomes false. A movement that fails Validar returns false with
        /// nothing logged.
        /// </summary>
        public bool WSFEX_SendCAERequest_V1 (bool soloXml = false)
        {
            // The record objects are created before the try so the catch can still read mc.COMPRO_
            // and mc.NROCOM_ for its log line.
            var mc = new MOVCONTABLES(EN);
            COMPROBANTES comp = new COMPROBANTES(EN);
            CUENTAS cob = new CUENTAS(EN) ;
            LOCALIDADES loc = new LOCALIDADES(EN);
            PAISES pais = new PAISES(EN);
            TBL_COMPRO_IVA cpra = new TBL_COMPRO_IVA(EN);
            MONEDAS mon = new MONEDAS(EN);
            FORPAGOS fpag = new FORPAGOS(EN);
            DETMOVCONTABLES detmov = new DETMOVCONTABLES(EN);
            ARTICULOS art = new ARTICULOS(EN);
            UNIDADES unimed = new UNIDADES(EN);
            try
            {

                WSFEXv1.ClsFEXRequest reqFEXC = new WSFEXv1.ClsFEXRequest();
                mc.ASIENT_ = CCon.Cab.ASIENT_;
                // Each record is found by setting its key field and calling Validar, after which
                // its other fields are read; comp and cob are keyed from the movement's COMPRO_
                // and NUMTIT_.
                if (mc.Validar())
                {
                    comp.CODIGO_ = mc.COMPRO_;
                    comp.Validar();
                    cob.NUMINT_ = mc.NUMTIT_;
                    cob.Validar();

                    // A CAE_ID_ of zero means no request Id has been assigned yet. A new one comes
                    // from EN.Gen_ID on Tablas.fexID and is saved into the movement before
                    // sending, so a later call for the same movement finds it nonzero and sends
                    // the same Id again.
                    if (mc.CAE_ID_ == 0)
                    {
                        mc.CAE_ID_ = EN.Gen_ID(Tablas.fexID, 1);
                        if (mc.CAE_ID_ < 1)
                            throw new Exception("Error al obtener el nuevo ID.");
                        else
                        {
                            reqFEXC.Id = mc.CAE_ID_;
                            //Modifico el comprobante para grabar el ID asignado
                            if (!mc.Modificar())
                                throw new Exception("Error al grabar el comprobante con el ID asignado.");
                        }
                    }
                    else
                    {
                        reqFEXC.Id = mc.CAE_ID_;
                    }
                    // Comprobantes con CAE que pueden ser facturas o notas (de crédito o débito)
                    cpra.CODCOM_ = comp.CODIGO_;
                    // The letter is the last character of NROCOM_; together with COMPRO_ it
                    // selects the service voucher type from TBL_COMPRO_IVA, and no match stops the
                    // request.
                    cpra.LETRA_ = FuncionesComunes.Right(mc.NROCOM_, 1);
                    if (cpra.Validar())
                        reqFEXC.Cbte_Tipo = cpra.CODIGO_;
                    else
                        throw new Exception("No se encontró el código de comprobante para " + comp.CODIGO_ + "-" + FuncionesComunes.Right(mc.NROCOM_, 1));

                    // The voucher date is sent as yyyyMMdd text.
                    reqFEXC.Fecha_cbte = mc.FECHA_.ToString("yyyyMMdd");
                    // NROCOM_ is split by position into four characters of point of sale, then
                    // eight characters of number starting at position 5, then the final letter.
                    // For example, "000300000125E" gives Punto_vta 3, Cbte_nro 125 and letter E.
                    reqFEXC.Punto_vta = Convert.ToInt16(FuncionesComunes.Left(mc.NROCOM_, 4));
                    reqFEXC.Cbte_nro = Convert.ToInt64(FuncionesComunes.Mid(mc.NROCOM_, 5, 8));
                    if (ConDebug)
                        FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Pto. Vta. de compro:" + mc.COMPRO_ + "-" + mc.NROCOM_ + FuncionesComunes.vbCrLf, false);

                    //Obtener el primer tipo de producto
                    var sis = new SylaVel.Sistema(EN);
                    // Tipo_expo takes the value GetPrimerTipoProducto returns for this entry.
                    // Together with Cbte_Tipo it decides below whether permits, payment form and
                    // Incoterms are sent.
                    reqFEXC.Tipo_expo = sis.GetPrimerTipoProducto(mc.ASIENT_);

                    // The customer's locality leads to its country, and that country's CODAFI_
                    // becomes both the destination country and the destination of the permit.
                    loc.NUMERO_ = cob.LOCALI_;
                    loc.Validar();
                    pais.NUMERO_ = loc.PAIS_;
                    pais.Validar();

                    // Si es factura o nota de crédito o de débito, va el permiso en blanco.
                    if (reqFEXC.Cbte_Tipo == 20 || reqFEXC.Cbte_Tipo == 21 || (reqFEXC.Tipo_expo == 2 && reqFEXC.Cbte_Tipo == 19))
                        reqFEXC.Permiso_existente = "";
                    else
                    {
                        // For the remaining types, a TEXTO2_ longer than one character is sent as
                        // the single permit Id with Permiso_existente "S"; otherwise "N" is sent
                        // with no permits. Types 20 and 21, and type 19 with Tipo_expo 2, send an
                        // empty flag instead.
                        if (cob.TEXTO2_.Length > 1)
                        {
                            reqFEXC.Permiso_existente = "S";
                            WSFEXv1.Permiso[] permisos = new WSFEXv1.Permiso[] { new WSFEXv1.Permiso() { Id_permiso = cob.TEXTO2_, Dst_merc = (int)pais.CODAFI_} };
                            reqFEXC.Permisos = permisos;
                        }
                        else
                            reqFEXC.Permiso_existente = "N";
                    }
                    reqFEXC.Dst_cmp = (int)pais.CODAFI_;
                    reqFEXC.Cliente = cob.NOMBRE_;
                    // Hyphens are stripped so the customer id can be parsed as a 64-bit number
                    // through NNInt64.
                    reqFEXC.Cuit_pais_cliente = FuncionesComunes.NNInt64(cob.CUIT_.Replace("-", ""));
                    // Street, district, locality and country are each trimmed and joined with ", "
                    // into one address line.
                    reqFEXC.Domicilio_cliente = cob.DOMICI_.Trim() + ", " + cob.BARRIO_.Trim() + ", " + loc.NOMBRE_.Trim() + ", " + pais.NOMBRE_.Trim();
                    mon.NUMERO_ = mc.MONEDA_;
                    mon.Validar();
                    // The currency code sent is the MONEDAS record's CODIVA_, and the movement's
                    // TASA_ is sent as the exchange rate.
                    reqFEXC.Moneda_Id = mon.CODIVA_;
                    reqFEXC.Moneda_ctz = mc.TASA_;
                    // The total is converted by dividing by TASA_ and rounding to two decimals, so
                    // TOTAL_ 1000 at TASA_ 3 sends 333.33. TASA_ must be nonzero here and in the
                    // item prices below.
                    reqFEXC.Imp_total = Math.Round(mc.TOTAL_ / mc.TASA_, 2);

                    // The payment form name is sent only for voucher type 19. For that type, the
                    // account's TEXTO1_ also goes as Incoterms when Tipo_expo is 1.
                    if (reqFEXC.Cbte_Tipo == 19)
                    {
                        fpag.NUMERO_ = mc.FORPAG_;
                        fpag.Validar();
                        reqFEXC.Forma_pago = fpag.NOMBRE_;
                        if (reqFEXC.Tipo_expo == 1)
                            reqFEXC.Incoterms = cob.TEXTO1_;
                    }
                    reqFEXC.Idioma_cbte = 1;
                    WSFEXv1.Item[] item = null;
                    int i = 0;
                    // Consultar fills detmov.dt with the entry's lines using a filter built from
                    // ASIENT_; when no rows come back, Items is sent as null.
                    detmov.Consultar(detmov.dt, "ASIENT_ = " + mc.ASIENT_);
                    if (detmov.dt.Rows.Count > 0)
                    {
                        // The array is sized to the row count and filled in row order through i,
                        // one item per line.
                        item = new WSFEXv1.Item[detmov.dt.Rows.Count];
                        foreach (DataRow orow in detmov.dt.Rows)
                        {
                            // SetProperty copies the current row into detmov's fields, so the same
                            // object serves every line.
                            detmov.SetProperty(orow);
                            // The unit price applies DESCUE_ as a percentage discount, converts by
                            // TASA_ and keeps six decimals; the bonus is always sent as 0.
                            WSFEXv1.Item itm = new WSFEXv1.Item()
                            {
                                Pro_codigo = detmov.CODART_,
                                Pro_ds = detmov.DESCRI_,
                                Pro_precio_uni = Math.Round(detmov.PREUNI_ * (1 - (detmov.DESCUE_ / 100)) / mc.TASA_, 6),
                                Pro_qty = Math.Round(detmov.CANTID_, 6),
                                Pro_bonificacion = 0
                            };
                            // The line total multiplies the raw quantity by the already rounded
                            // unit price and rounds to two decimals; CANTID_ 3 at 45.5 gives
                            // 136.5.
                            itm.Pro_total_item = Math.Round((detmov.CANTID_ * itm.Pro_precio_uni), 2);
                            // The unit of measure is the REGIVA_ of the article's UNIDAD_ record;
                            // if either lookup fails, Pro_umed keeps the Item default.
                            art.CODIGO_ = detmov.CODART_;
                            if (art.Validar())
                            {
                                unimed.NUMERO_ = art.UNIDAD_;
                                if (unimed.Validar())
                                    itm.Pro_umed = (int)unimed.REGIVA_;
                            }

                            item[i] = itm;
                            i = i + 1;
                        }
                    }
                    reqFEXC.Items = item;

                    System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                    // The WSFEXv1 client is built on the same UrlService the WSFEv1 methods use.
                    WSFEXv1.ServiceSoapClient wsfe = new WSFEXv1.ServiceSoapClient(WSFEXv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                    WSFEXv1.ClsFEXAuthRequest FEXCAut = new WSFEXv1.ClsFEXAuthRequest()
                    {
                        Cuit = CUIT,
                        Token = StrTokenAut,
                        Sign = StrSignAut,
                    };

                    // Under ConDebug the request and auth objects are serialized to LOCAL_PATH
                    // before sending. soloXml only stops here under ConDebug; without it the
                    // request is sent anyway.
                    if (ConDebug)
                    {
                        File.WriteAllText(FuncionesComunes.LOCAL_PATH + "FEXRequest.xml", ReturnSerializedXml(reqFEXC));
                        File.WriteAllText(FuncionesComunes.LOCAL_PATH + "FEXAuth.xml", ReturnSerializedXml(FEXCAut));
                        if (soloXml)
                            return true;
                    }
                    // The awaited FEXAuthorizeAsync result is used directly as the response,
                    // unlike the WSFEv1 calls, which unwrap Body.
                    var resultado = wsfe.FEXAuthorizeAsync(FEXCAut, reqFEXC).GetAwaiter().GetResult();
                    WSFEXv1.FEXResponseAuthorize objFEXResult = resultado;
                    if (ConDebug)
                    {
                        File.WriteAllText(FuncionesComunes.LOCAL_PATH + "FEXResponseAuthorize.xml", ReturnSerializedXml(objFEXResult));
                    }
                    // A non-null FEXResultAuth is treated as authorized; any error or event sent
                    // alongside it is not read in this branch.
                    if (objFEXResult.FEXResultAuth != null)
                    {
                        var cmponAutorizado = objFEXResult.FEXResultAuth;
                        mc.NROCAE_ = cmponAutorizado.Cae;
                        // Fch_venc_Cae is read as yyyyMMdd, and each part goes through Val and
                        // NNInt32 before the expiry date is built.
                        mc.FECCAE_ = new DateTime(FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Left(cmponAutorizado.Fch_venc_Cae, 4))), FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Mid(cmponAutorizado.Fch_venc_Cae, 5, 2))), FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Right(cmponAutorizado.Fch_venc_Cae, 2))));
                        if (ConDebug)
                        {
                            FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Pto. Vta. de compro:" + mc.COMPRO_ + "-" + mc.NROCOM_ + ", Cae:" + mc.NROCAE_ + FuncionesComunes.vbCrLf, false);
                        }
                        // Observations do not stop the save; they are only written to the log.
                        if (cmponAutorizado.Motivos_Obs != null)
                        {
                            string strObs = cmponAutorizado.Motivos_Obs;
                            FuncionesComunes.WriteServiceLog(ArchLog, string.Format("CAE --- Pto. Vta. de compro:{0}-{1} -> {2}", mc.COMPRO_, mc.NROCOM_, strObs), false);
                        }
                        // The result of saving the movement is the method's result, so a failed
                        // save returns false even though the service authorized the voucher.
                        return mc.Modificar();
                    }
                    else
                    {
                        // NROCAE_ collects "Error:" plus the error text and then the event text,
                        // and that combined text is what the log line below reports. Both the
                        // error and the event are raised through HayError.
                        mc.NROCAE_ = "Error:";
                        if (objFEXResult.FEXErr != null)
                        {
                            mc.NROCAE_ = string.Format("{0} ErrorCode: {1} - ErrorMsg: {2} ", mc.NROCAE_, objFEXResult.FEXErr.ErrCode, objFEXResult.FEXErr.ErrMsg);
                            HayError?.Invoke(objFEXResult.FEXErr.ErrCode.ToString(), string.Format("CAE --- ErrorCode: {0} - ErrorMsg: {1} ", objFEXResult.FEXErr.ErrCode, objFEXResult.FEXErr.ErrMsg));
                        }
                        if (objFEXResult.FEXEvents != null)
                        {
                            mc.NROCAE_ = string.Format("{0} ErrorCode: {1} - ErrorMsg: {2} ", mc.NROCAE_, objFEXResult.FEXEvents.EventCode, objFEXResult.FEXEvents.EventMsg);
                            HayError?.Invoke(objFEXResult.FEXEvents.EventCode.ToString(), string.Format("CAE --- ErrorCode: {0} - ErrorMsg: {1} ", objFEXResult.FEXEvents.EventCode, objFEXResult.FEXEvents.EventMsg));
                        }
                        FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Pto. Vta. de compro:" + mc.COMPRO_ + mc.NROCOM_ + " - Respuesta NO AUTORIZADO: " + mc.NROCAE_ + FuncionesComunes.vbCrLf, false);
                    }
                }

            }
            catch (Exception err)
            {
                // The log line uses whatever COMPRO_ and NROCOM_ mc holds at the moment of
                // failure.
                FuncionesComunes.WriteServiceLog(ArchLog, "CAE --- Pto. Vta. de compro:" + mc.COMPRO_ + "-" + mc.NROCOM_ + ", Err:" + err.Message, false);
            }
            // Reached after an invalid movement, a reply without FEXResultAuth, or a caught
            // exception.
            return false;
        }

        /// <summary>
        /// Works like WSFE_ConsultaUltimo but against WSFEXv1, for rows from
        /// ObtenerComprobantesConCAE(0, 1, "E"). Each line also carries the last voucher date, and
        /// a reply's single error and single event add one line each.
        /// </summary>
        public string WSFEX_ConsultaUltimo()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                strResult.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEXv1.ServiceSoapClient wsfe = new WSFEXv1.ServiceSoapClient(WSFEXv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                // One ClsFEX_LastCMP carries both the credentials and the query keys; it is reused
                // across rows, with type and point of sale overwritten each time.
                WSFEXv1.ClsFEX_LastCMP cCMP = new WSFEXv1.ClsFEX_LastCMP()
                {
                    Cuit = CUIT,
                    Token = StrTokenAut,
                    Sign = StrSignAut
                };
                var dtComprobantes = ObtenerComprobantesConCAE(0, 1, "E");
                foreach (DataRow orow in dtComprobantes.Rows)
                {
                    cCMP.Cbte_Tipo = FuncionesComunes.NNInt16(orow["TIPO"]);
                    cCMP.Pto_venta = FuncionesComunes.NNInt32(orow["PVENTA"]);

                    var resultado = wsfe.FEXGetLast_CMPAsync(cCMP).GetAwaiter().GetResult();
                    WSFEXv1.FEXResponseLast_CMP FEXResp = resultado;

                    // FEXResult_LastCMP is read before FEXErr is checked; if it is null, the
                    // exception ends the whole report and only its message is returned.
                    strResult.AppendLine(String.Format("{0} (P.Vta. Prod.)={1}, Fecha={2}", FuncionesComunes.NNString(orow["TIPCOM"]), FEXResp.FEXResult_LastCMP.Cbte_nro, FEXResp.FEXResult_LastCMP.Cbte_fecha));
                    if (FEXResp.FEXErr != null)
                    {
                        strResult.AppendLine(string.Format("{0}: {1}", FEXResp.FEXErr.ErrCode, FEXResp.FEXErr.ErrMsg));
                    }
                    if (FEXResp.FEXEvents != null)
                    {
                        strResult.AppendLine(string.Format("{0}: {1}", FEXResp.FEXEvents.EventCode, FEXResp.FEXEvents.EventMsg));
                    }

                    if (Modo == ModosCAE.Testing)
                    {
                        // Setting Pto_venta to 1 changes the shared object, but the next row
                        // writes its own point of sale before querying.
                        cCMP.Pto_venta = 1;
                        FEXResp = wsfe.FEXGetLast_CMPAsync(cCMP).GetAwaiter().GetResult();
                        strResult.AppendLine(String.Format("{0} - {1} (P. Vta. Test.)={2}", FuncionesComunes.NNString(orow["TIPCOM"]), FuncionesComunes.NNString(orow["PVENTA"]), FEXResp.FEXResult_LastCMP.Cbte_nro));
                        if (FEXResp.FEXErr != null)
                        {
                            strResult.AppendLine(string.Format("{0}: {1}", FEXResp.FEXErr.ErrCode, FEXResp.FEXErr.ErrMsg));
                        }
                        if (FEXResp.FEXEvents != null)
                        {
                            strResult.AppendLine(string.Format("{0}: {1}", FEXResp.FEXEvents.EventCode, FEXResp.FEXEvents.EventMsg));
                        }
                    }
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }

        /// <summary>
        /// Lists WSFEXv1 voucher types as "Id=Description - Hasta: valid-until" lines, followed by
        /// the reply's error and event when present.
        /// </summary>
        public string WSFEX_ConsultaTiposCpbtes()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                strResult.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEXv1.ServiceSoapClient wsfe = new WSFEXv1.ServiceSoapClient(WSFEXv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                WSFEXv1.ClsFEXAuthRequest FEXCAut = new WSFEXv1.ClsFEXAuthRequest()
                {
                    Cuit = CUIT,
                    Token = StrTokenAut,
                    Sign = StrSignAut
                };

                var resultado = wsfe.FEXGetPARAM_Cbte_TipoAsync(FEXCAut).GetAwaiter().GetResult();
                WSFEXv1.FEXResponse_Cbte_Tipo FEXRespGetCbteTipo = resultado;

                // FEXResultGet is enumerated without a null check; a null list throws, and the
                // catch returns only the exception message.
                foreach (var cbte in FEXRespGetCbteTipo.FEXResultGet)
                {
                    strResult.AppendLine(String.Format("{0}={1} - Hasta: {2}", cbte.Cbte_Id, cbte.Cbte_Ds, cbte.Cbte_vig_hasta));
                }
                if (FEXRespGetCbteTipo.FEXErr != null)
                {
                    strResult.AppendLine(string.Format("{0}: {1}", FEXRespGetCbteTipo.FEXErr.ErrCode, FEXRespGetCbteTipo.FEXErr.ErrMsg));
                }
                if (FEXRespGetCbteTipo.FEXEvents != null)
                {
                    strResult.AppendLine(string.Format("{0}: {1}", FEXRespGetCbteTipo.FEXEvents.EventCode, FEXRespGetCbteTipo.FEXEvents.EventMsg));
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }

        /// <summary>
        /// Lists destination countries as "code=description" lines, then the reply's error and
        /// event.
        /// </summary>
        public string WSFEX_ConsultaPaises()
        {
            try
            {
                var strResult = new StringBuilder();
                strResult.AppendLine("");
                strResult.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSFEXv1.ServiceSoapClient wsfe = new WSFEXv1.ServiceSoapClient(WSFEXv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                WSFEXv1.ClsFEXAuthRequest FEXCAut = new WSFEXv1.ClsFEXAuthRequest()
                {
                    Cuit = CUIT,
                    Token = StrTokenAut,
                    Sign = StrSignAut
                };

                var resultado = wsfe.FEXGetPARAM_DST_paisAsync(FEXCAut).GetAwaiter().GetResult();
                WSFEXv1.FEXResponse_DST_pais FEXRespGetDST_pais = resultado;

                // Null entries in the list are skipped, but FEXResultGet itself must be non-null
                // for the enumeration to start.
                foreach (var pais in FEXRespGetDST_pais.FEXResultGet.Where(c => c != null))
                {
                    strResult.AppendLine(pais.DST_Codigo + "=" + pais.DST_Ds);
                }
                if (FEXRespGetDST_pais.FEXErr != null)
                {
                    strResult.AppendLine(string.Format("{0}: {1}", FEXRespGetDST_pais.FEXErr.ErrCode, FEXRespGetDST_pais.FEXErr.ErrMsg));
                }
                if (FEXRespGetDST_pais.FEXEvents != null)
                {
                    strResult.AppendLine(string.Format("{0}: {1}", FEXRespGetDST_pais.FEXEvents.EventCode, FEXRespGetDST_pais.FEXEvents.EventMsg));
                }
                return strResult.ToString();
            }
            catch (Exception err)
            {
                return err.Message;
            }
        }
    }
}
