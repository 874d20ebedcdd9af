/*
 * Talks to the WSLSP SOAP service for the Cae class. It runs catalogue queries that come back as
 * text reports, sends a new settlement built from the current accounting record, and sends partial
 * credit adjustments built from a settlement queried earlier. Every call points the process-wide
 * certificate callback at ValidarCertificado. It then builds an LspPortTypeClient for UrlService,
 * signs with CUIT and the held token/sign pair, and blocks on the async operation. State is shared
 * through fields: WSLSP_ConsultaCompro fills _respLsp and WSLSP_ConsultaUltimo fills
 * UltimoNroConsultado, and the adjustment methods read both. So a settlement must be queried
 * before it is adjusted, and each adjustment refreshes the last number itself. Results are written
 * into CCon.Cab and saved through Modificar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        #region LSP
        /// <summary>
        /// Builds a text report with a title line, the text from ConectoConsultas, the response
        /// timestamp and server, each error as "codigo-descripcion", then each voucher type in the
        /// same form. Any exception is turned into its bare message and returned as the result. A
        /// caller therefore gets a string either way and must tell a report from a failure by its
        /// content.
        /// </summary>
        public string WSLSP_GetTiposComprobantes()
        {
            try
            {
                var s = new System.Text.StringBuilder();
                s.AppendLine("Tipos De Comprobantes");
                s.Append(ConectoConsultas());

                // ServerCertificateValidationCallback is a static property of ServicePointManager.
                // Assigning it affects every HTTPS connection in the process, not only this
                // client, so each method here sets it again right before its call.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                // The endpoint configuration picks the HTTPS binding, and UrlService overrides its
                // address. The Auth block takes CUIT and whatever StrTokenAut and StrSignAut hold
                // after ConectoConsultas. This method never requests a token itself.
                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };
                // GetAwaiter().GetResult() blocks the calling thread until the SOAP reply arrives.
                // A null respuesta makes the next line throw, and the catch below returns that
                // message.
                var resp = o.consultarTiposComprobanteAsync(auth).GetAwaiter().GetResult().respuesta;
                // Metadata, errors and the catalogue list are each optional in the reply. A null
                // section is skipped, so an empty reply still yields the title and the
                // ConectoConsultas text.
                if (resp.metadata != null)
                {
                    s.Append(resp.metadata.fechaHora.ToShortDateString() + @" " + resp.metadata.fechaHora.ToShortTimeString());
                    s.AppendLine(@"/r/n" + resp.metadata.servidor);
                }
                if (resp.errores != null)
                {
                    foreach (var a in resp.errores)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                if (resp.tipoComprobante != null)
                {
                    foreach (var a in resp.tipoComprobante)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                return s.ToString();
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Same report shape and error handling as WSLSP_GetTiposComprobantes, listing the
        /// tipoLiquidacion entries of the reply instead.
        /// </summary>
        public string WSLSP_GetTiposLiquidacion()
        {
            try
            {
                var s = new System.Text.StringBuilder();
                s.AppendLine("Tipos De Liquidaciones");
                s.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };
                var resp = o.consultarTiposLiquidacionAsync(auth).GetAwaiter().GetResult().respuesta;
                if (resp.metadata != null)
                {
                    s.Append(resp.metadata.fechaHora.ToShortDateString() + @" " + resp.metadata.fechaHora.ToShortTimeString());
                    s.AppendLine(@"/r/n" + resp.metadata.servidor);
                }
                if (resp.errores != null)
                {
                    foreach (var a in resp.errores)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                if (resp.tipoLiquidacion != null)
                {
                    foreach (var a in resp.tipoLiquidacion)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                return s.ToString();
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// One reply carries three tax lists: tributo, tributoPorcino and tributoAvicola. The two
        /// sub-headers are written even when their list is null, so the report always shows all
        /// three sections.
        /// </summary>
        public string WSLSP_GetTributos()
        {
            try
            {
                var s = new System.Text.StringBuilder();

                s.AppendLine("Tributos");
                s.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };
                var resp = o.consultarTributosAsync(auth).GetAwaiter().GetResult().respuesta;
                if (resp.metadata != null)
                {
                    s.Append(resp.metadata.fechaHora.ToShortDateString() + @" " + resp.metadata.fechaHora.ToShortTimeString());
                    s.AppendLine(@"/r/n" + resp.metadata.servidor);
                }
                if (resp.errores != null)
                {
                    foreach (var a in resp.errores)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                if (resp.tributo != null)
                {
                    foreach (var a in resp.tributo)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                // A blank line separates each section from the next heading.
                s.AppendLine();
                s.AppendLine("Tributos De Porcinos");
                if (resp.tributoPorcino != null)
                {
                    foreach (var a in resp.tributoPorcino)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                s.AppendLine();
                s.AppendLine("Tributos De Avicolas");
                if (resp.tributoAvicola != null)
                {
                    foreach (var a in resp.tributoAvicola)
                    {
                        s.AppendLine(a.codigo + @"-" + a.descripcion);
                    }
                }
                return s.ToString();
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns the taxes of a queried settlement into request items for an adjustment, dropping
        /// every entry whose importe is zero. The checked cast throws OverflowException for a
        /// codTributo above 32767 instead of wrapping to a negative code. For example, [{3,
        /// 120.50}, {5, 0}] gives one item, code 3 with importe 120.50.
        /// </summary>
        private static WSLSP.TributoSolicitud[] TributosAAjustar(WSLSP.TributoRespuesta[] tributos)
        {
            if (tributos == null) return null;
            var lista = tributos
                .Where(t => t.importe != 0)
                .Select(t => new WSLSP.TributoSolicitud
                {
                    codTributo        = checked((short)t.codTributo),
                    importe           = t.importe,
                    importeSpecified  = true,
                    baseImponibleSpecified = false,
                    alicuotaSpecified      = false
                })
                .ToArray();
            // Both a null input and an all-zero input return null, so the request's tributo is
            // null rather than an empty array.
            return lista.Length == 0 ? null : lista;
        }

        /// <summary>
        /// Sends a partial credit adjustment for the settlement that CCon.Numero, CCon.PtoVta and
        /// the voucher code point to. Its data comes from _respLsp, which WSLSP_ConsultaCompro must
        /// have filled for that same settlement first. A null _respLsp, or one without gasto or
        /// itemDetalleLiquidacion, throws before anything is sent. On success it returns the result
        /// of CCon.Cab.Modificar. Every other path throws, and the catch logs the exception before
        /// rethrowing it.
        /// </summary>
        public bool WSLSP_SendAjusteDeCredito()
        {
            try
            {
                var ptoVta = CCon.PtoVta;
                var tipoCbte = GetCodCompro(CCon.Codigo, CCon.Letra);

                // The checks run in a fixed order: adjustability, then the PFX certificate, then
                // the token. Each failure throws into the catch below, which logs it and rethrows.
                if (!SePuedeAjustarLSP()) throw new System.Exception("Nota de Credito LSP solo admitida para ");
                if (!CargoPFX()) throw new System.Exception("Error Al Cargar PFX");

                // Servicio is set to wslsp just before PidoTokenYSing runs. The token and sign
                // placed in Auth below come from that call.
                Servicio = ServiciosCAE.wslsp;
                if (!PidoTokenYSing())
                {
                    // HayError receives whatever StrTokenAut holds after the failed request, then
                    // the method throws.
                    HayError?.Invoke("Token Y Sign Recibido:", @"Token Y Sign Recibido: " + StrTokenAut);
                    throw new System.Exception("Error Al Consultar Token");
                }

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;

                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };

                // Only the side effect is used: UltimoNroConsultado. If the query throws, it is
                // set to 0, so the new number below becomes 1. If the service reports 41, the
                // adjustment is sent as 42. Inside checked, the cast throws when the value does
                // not fit an int, and so does adding 1 to int.MaxValue.
                WSLSP_ConsultaUltimo(ptoVta, tipoCbte);
                // The request uses the Parcial type with one expense, code 16, and points
                // comprobanteAAjustar at the original settlement by number, point of sale and
                // type. Each queried item is copied by its nroItem with its full cantidad as the
                // physical adjustment.
                var m = new WSLSP.GenerarAjusteSolicitud
                {
                    tipoAjuste = WSLSP.TipoAjuste.Parcial,
                    datosAdicionales = "NC por ajuste de Acopio",
                    ajusteFinanciero = new WSLSP.AjusteFinancieroSolicitud
                    {
                        gasto = new WSLSP.GastoSolicitud[]{
                            new WSLSP.GastoSolicitud{
                                // Only gasto[0] of the queried settlement is read, for both rate
                                // and amount. An empty gasto array throws IndexOutOfRangeException
                                // here.
                                alicuotaIVA       = Comunes.FuncionesComunes.NNDecimal(_respLsp.gasto[0].alicuotaIVA),
                                alicuotaIVASpecified = true,
                                codGasto          = 16,
                                importe           = Comunes.FuncionesComunes.NNDecimal(_respLsp.gasto[0].importe),
                                alicuotaSpecified = false,
                                baseImponibleSpecified = false,
                                importeSpecified  = true
                            }
                        },
                        tributo = TributosAAjustar(_respLsp.tributo)
                    },
                    emisor = new WSLSP.EmisorAjusteSolicitud
                    {
                        comprobanteAAjustar = new WSLSP.ComprobanteAAjustar
                        {
                            nroComprobante = CCon.Numero,
                            puntoVenta     = ptoVta,
                            tipoComprobante = tipoCbte
                        },
                        nroComprobante = checked((int)UltimoNroConsultado + 1),
                        puntoVenta     = ptoVta
                    },
                    fechaComprobante = DateTime.Now,
                    itemDetalleAjusteLiquidacion = _respLsp.itemDetalleLiquidacion
                        .Select(item => new WSLSP.ItemDetalleAjusteSolicitud
                        {
                            nroItemAjustar = Comunes.FuncionesComunes.NNInt16(item.nroItem),
                            ajusteFisico   = new WSLSP.AjusteFisicoSolicitud
                            {
                                cantidad = item.cantidad
                            }
                        })
                        .ToArray()
                };
                // Success is judged only by a cabecera with caeSpecified set. An answer with a
                // header but no CAE falls through to the error path.
                var resp = o.generarAjusteAsync(auth, m)
                             .GetAwaiter().GetResult().respuesta;
                if (resp.cabecera != null && resp.cabecera.caeSpecified)
                {
                    // The adjustment's CAE, its expiry and its barcode number go into the CAI
                    // fields. NROCAE_ and FECCAE_ of the original record stay as they were.
                    // FECANU_ is stamped with the local time.
                    CCon.Cab.NROCAI_ = resp.cabecera.cae.ToString();
                    CCon.Cab.FECCAI_ = resp.cabecera.fechaVencimientoCae;
                    CCon.Cab.CANTI1_ = Comunes.FuncionesComunes.NNInt32(resp.cabecera.nroCodigoBarras);
                    CCon.Cab.FECANU_ = DateTime.Now;
                    // The new reference is prepended with no separator. For point of sale 3,
                    // number 42 and OBSERV_ " abc ", the result is "LIQUIDACION: 3-42abc".
                    CCon.Cab.OBSERV_ = $"LIQUIDACION: {resp.emisor.puntoVenta}-{resp.emisor.nroComprobante}" + CCon.Cab.OBSERV_.Trim();
                    if (ConDebug)
                    {
                        Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                            $"{DateTime.Now} Liquidacion CAI OK {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {resp.emisor.puntoVenta} {resp.emisor.nroComprobante}");
                    }
                    // The PDF from the reply is kept on _respLsp so the caller can read it after
                    // return. The method's result is whatever Modificar returns.
                    _respLsp.pdf = resp.pdf;
                    return CCon.Cab.Modificar();
                }
                // Each error text is appended to NROCAE_ and raised through HayError. On this path
                // nothing calls Modificar, so the appended text stays in memory only.
                if (resp.errores != null)
                {
                    foreach (var a in resp.errores)
                    {
                        CCon.Cab.NROCAE_ += a.codigo + @"-" + a.descripcion + @"\r\n";
                        HayError?.Invoke(a.codigo, a.codigo + @"-" + a.descripcion);
                    }
                }
                // The failure is logged here with the error text, and again in the catch with the
                // exception message, so one failure writes two log lines.
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion CAI ERROR {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {CCon.Cab.NROCAE_}");
                throw new System.Exception("Liquidacion CAI ERROR " + CCon.Cab.COMPRO_ + CCon.Cab.NROCOM_ + @"-" + CCon.Cab.NROCAE_ + @"\r\n");

            }
            catch (System.Exception e)
            {
                // The bare throw keeps the original stack trace, so the caller sees the same
                // exception that was logged.
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion CAI ERROR {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {e.Message}");
                throw;
            }
        }
        #endregion
        #region LSP AVICOLA
        /// <summary>
        /// Same flow as WSLSP_SendAjusteDeCredito, but it checks SePuedeAjustarLSPAvicola and
        /// builds the avicola request and item types. It reads _respLspAvicola, which must already
        /// hold the queried settlement.
        /// </summary>
        public bool WSLSP_SendAjusteDeCreditoAvicola()
        {
            try
            {
                var ptoVta = CCon.PtoVta;
                var tipoCbte = GetCodCompro(CCon.Codigo, CCon.Letra);

                if (!SePuedeAjustarLSPAvicola()) throw new System.Exception("Nota de Credito LSP solo admitida para ");
                if (!CargoPFX()) throw new System.Exception("Error Al Cargar PFX");

                Servicio = ServiciosCAE.wslsp;
                if (!PidoTokenYSing())
                {
                    HayError?.Invoke("Token Y Sign Recibido:", @"Token Y Sign Recibido: " + StrTokenAut);
                    throw new System.Exception("Error Al Consultar Token");
                }

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;

                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };

                // Refreshes UltimoNroConsultado, which sets the next number below. A failed query
                // leaves it at 0, so the adjustment is sent as number 1.
                WSLSP_ConsultaUltimo(ptoVta, tipoCbte);
                var m = new WSLSP.GenerarAjusteAvicolaSolicitud
                {
                    tipoAjuste = WSLSP.TipoAjuste.Parcial,
                    datosAdicionales = "NC por ajuste de Acopio",
                    ajusteFinanciero = new WSLSP.AjusteFinancieroSolicitud
                    {
                        gasto = new WSLSP.GastoSolicitud[]{
                            new WSLSP.GastoSolicitud{
                                // Only gasto[0] of _respLspAvicola is used, and an empty array
                                // throws here.
                                alicuotaIVA       = Comunes.FuncionesComunes.NNDecimal(_respLspAvicola.gasto[0].alicuotaIVA),
                                alicuotaIVASpecified = true,
                                codGasto          = 16,
                                importe           = Comunes.FuncionesComunes.NNDecimal(_respLspAvicola.gasto[0].importe),
                                alicuotaSpecified = false,
                                baseImponibleSpecified = false,
                                importeSpecified  = true
                            }
                        },
                        tributo = TributosAAjustar(_respLspAvicola.tributo)
                    },
                    emisor = new WSLSP.EmisorAjusteSolicitud
                    {
                        comprobanteAAjustar = new WSLSP.ComprobanteAAjustar
                        {
                            nroComprobante = CCon.Numero,
                            puntoVenta = ptoVta,
                            tipoComprobante = tipoCbte
                        },
                        nroComprobante = checked((int)UltimoNroConsultado + 1),
                        puntoVenta = ptoVta
                    },
                    fechaComprobante = DateTime.Now,
                    itemDetalleAjusteLiquidacion = _respLspAvicola.itemDetalleLiquidacion
                        .Select(item => new WSLSP.ItemDetalleAjusteAvicolaSolicitud
                        {
                            nroItemAjustar = Comunes.FuncionesComunes.NNInt16(item.nroItem),
                            ajusteFisico = new WSLSP.AjusteAvicolaFisicoSolicitud
                            {
                                cantidad = item.cantidad
                            }
                        })
                        .ToArray()
                };
                // The reply goes through the same CAE check and field mapping as the non-avicola
                // adjustment.
                var resp = o.generarAjusteAvicolaAsync(auth, m)
                             .GetAwaiter().GetResult().respuesta;
                if (resp.cabecera != null && resp.cabecera.caeSpecified)
                {
                    // The CAE lands in the CAI fields, leaving the original NROCAE_ untouched.
                    CCon.Cab.NROCAI_ = resp.cabecera.cae.ToString();
                    CCon.Cab.FECCAI_ = resp.cabecera.fechaVencimientoCae;
                    CCon.Cab.CANTI1_ = Comunes.FuncionesComunes.NNInt32(resp.cabecera.nroCodigoBarras);
                    CCon.Cab.FECANU_ = DateTime.Now;
                    CCon.Cab.OBSERV_ = $"LIQUIDACION: {resp.emisor.puntoVenta}-{resp.emisor.nroComprobante}" + CCon.Cab.OBSERV_.Trim();
                    if (ConDebug)
                    {
                        Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                            $"{DateTime.Now} Liquidacion CAI OK {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {resp.emisor.puntoVenta} {resp.emisor.nroComprobante}");
                    }
                    // The PDF is stored on _respLspAvicola, not on _respLsp.
                    _respLspAvicola.pdf = resp.pdf;
                    return CCon.Cab.Modificar();
                }
                if (resp.errores != null)
                {
                    foreach (var a in resp.errores)
                    {
                        CCon.Cab.NROCAE_ += a.codigo + @"-" + a.descripcion + @"\r\n";
                        HayError?.Invoke(a.codigo, a.codigo + @"-" + a.descripcion);
                    }
                }
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion CAI ERROR {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {CCon.Cab.NROCAE_}");
                throw new System.Exception("Liquidacion CAI ERROR " + CCon.Cab.COMPRO_ + CCon.Cab.NROCOM_ + @"-" + CCon.Cab.NROCAE_ + @"\r\n");

            }
            catch (System.Exception e)
            {
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion CAI ERROR {CCon.Cab.COMPRO_} {CCon.Cab.NROCOM_} {e.Message}");
                throw;
            }
        }

        #endregion
        #region LSP
        /// <summary>
        /// Builds a new settlement from the current header CCon.Cab, the account CCon.Cta,
        /// parameter values, the linked remitos and the per-cut product rows, then asks WSLSP for a
        /// CAE. This method requests no token, so StrTokenAut and StrSignAut must already be valid.
        /// With soloXml set, it only writes the outgoing XML and returns true. cab and cta are
        /// captured before the try so the catch can log them.
        /// </summary>
        public bool WSLSP_SendCAERequest(bool soloXml = false)
        {
            MOVCONTABLES cab = CCon.Cab;
            CUENTAS cta = CCon.Cta;
            IDENTIFICADORES id = new IDENTIFICADORES(EN);
            DETMOVCONTABLES detCCon = new DETMOVCONTABLES(EN);
            try
            {
                // These are fixed defaults. Only clavor, through QTY_CORTE_VALOR, and obsIva,
                // through IVA_CODIGO, can be replaced from parameters. The others change only in
                // the branch below.
                short tipoComprobante = 180;
                short clavor = 6;
                if (EN.PH.Setear("QTY_CORTE_VALOR")) clavor = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER1_);
                short motivo = 5;
                short oper = 3;
                short car = 7;
                short tc = 4;
                long obsIva = 510208;
                if (EN.PH.Setear("IVA_CODIGO"))
                {
                    obsIva = Comunes.FuncionesComunes.NNInt64(EN.PH.NUMER1_);
                    Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER2_);
                }
                // For a CERDO settlement the operation, both character codes and the category are
                // replaced. This discards any IVA_CODIGO value read above. IVA_CODIGO_HPM can then
                // override the category again.
                if (CCon.EsLiquidacionDeCERDO)
                {
                    oper = 103;
                    car = 106;
                    tc = 102;
                    obsIva = 52030302;
                    if (EN.PH.Setear("IVA_CODIGO_HPM"))
                    {
                        obsIva = Comunes.FuncionesComunes.NNInt64(EN.PH.NUMER1_);
                        Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER2_);
                    }
                }
                // The plant number is 1 under Testing and 1970 in every other mode.
                short plt = Modo == ModosCAE.Testing ? (short)1 : (short)1970;//PRODUCCION   
                // Each remito row contributes its NRO_REMITO as a string. When the table is null
                // or empty, a single remito "1" is sent, so the array is never empty.
                var dtRemitos = CCon.ObtenerRemitosLiq();
                var lstRemitos = new List<WSLSP.RemitoSolicitud>();
                if (dtRemitos != null && dtRemitos.Rows.Count > 0)
                {
                    lstRemitos.AddRange(dtRemitos.Rows.Cast<DataRow>()
                        .Select(rd => new WSLSP.RemitoSolicitud
                        {
                            nroRemito = Comunes.FuncionesComunes.NNString(rd["NRO_REMITO"])
                        }));
                }
                else
                {
                    lstRemitos.Add(new WSLSP.RemitoSolicitud { nroRemito = "1" });
                }
                // The frigorifico CUIT comes from the account CUIT with dashes turned into dots,
                // parsed by Val and cast under checked, so an out-of-range value throws. The
                // receptor uses a fixed CUIT and RUCA under Testing, and the account CUIT and
                // NUMER2_ otherwise.
                var lr = new WSLSP.GenerarLiquidacionSolicitud
                {
                    codOperacion = oper,
                    remito = lstRemitos.ToArray(),
                    gasto = new WSLSP.GastoSolicitud[]{
                    new WSLSP.GastoSolicitud {
                        // DESCUE_ is rounded to three decimals with Math.Round's default to-even
                        // rule, so 12.34567 becomes 12.346.
                        alicuotaIVA = cab.ALICU1_,
                        alicuotaIVASpecified = true,
                        codGasto = 16,
                        importe = Math.Round(cab.DESCUE_, 3),
                        alicuotaSpecified = false,
                        baseImponibleSpecified = false,
                        importeSpecified = true
                    }
                    
                },
                    datosLiquidacion = new WSLSP.DatosLiquidacionSolicitud
                    {
                        codMotivo = motivo,
                        fechaComprobante = cab.FECHA_,
                        fechaOperacion = cab.FECHA_,
                        fechaRecepcionSpecified = false,
                        fechaFaenaSpecified = false,
                        frigorifico = new WSLSP.FrigorificoSolicitud
                        {
                            cuit = checked((long)Comunes.FuncionesComunes.Val(cta.CUIT_.Replace("-", "."))),
                            nroPlanta = plt
                        }
                    },
                    emisor = new WSLSP.EmisorSolicitud
                    {
                        codCaracter = car,
                        tipoComprobante = tipoComprobante,
                        puntoVenta = CCon.PtoVta,
                        nroComprobante = CCon.Numero,
                        nroRUCASpecified = false

                    },
                    receptor = new WSLSP.ReceptorSolicitud
                    {
                        codCaracter = tc,
                        operador = new WSLSP.ReceptorOperadorSolicitud
                        {
                            cuit = Modo == ModosCAE.Testing ? 30160000011 : checked((long)Comunes.FuncionesComunes.Val(cta.CUIT_.Replace("-", "."))),
                            nroRUCASpecified = true,
                            nroRUCA = (long)(Modo == ModosCAE.Testing ? 1011 : cta.NUMER2_)
                        }
                    }
                };
                // The emisor RUCA is sent only when _nroRuca is non-zero. This check compares
                // against Produccion while the ones above compare against Testing, so any mode
                // other than Produccion sends 1011 here.
                if (_nroRuca != 0)
                {
                    lr.emisor.nroRUCASpecified = true;
                    lr.emisor.nroRUCA = Modo == ModosCAE.Produccion ? _nroRuca : 1011;
                }
                // With debugging on, the send is logged and HayAviso fires before the product rows
                // are read.
                if (ConDebug)
                {
                    Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                        $"{DateTime.Now} Enviando {cab.COMPRO_} {cab.NROCOM_}");
                    HayAviso?.Invoke("CAE Solicitado", "Enviando " + cab.COMPRO_ + @"-" + cab.NROCOM_);
                }

                // The detail rows come from GetProductosLiquidadosXCorte for the header's ASIENT_.
                // detCCon.ENUMERO_ names the amount column in them.
                var sys = new SylaVel.Sistema(EN);
                detCCon.dt = sys.GetProductosLiquidadosXCorte(cab.ASIENT_);
                var lstItems = new List<WSLSP.ItemDetalleLiquidacionSolicitud>();
            foreach (DataRow _Row in detCCon.dt.Rows)
                {
                    // The filter rounds the amount to a whole number, but the price below keeps
                    // three decimals. A row with amount 0.4 rounds to 0 and is skipped, even
                    // though its price would have been 0.400.
                    var imp = Math.Round(Comunes.FuncionesComunes.NNDecimal(_Row[detCCon.ENUMERO_]));
                    var ctd = Comunes.FuncionesComunes.NNDecimal(_Row["QTY_KILO"]);
                    if (imp != 0 && ctd != 0)
                    {
                        var item = new WSLSP.ItemDetalleLiquidacionSolicitud
                        {
                            tipoLiquidacion = clavor,
                            codCorte = Comunes.FuncionesComunes.NNInt16(_Row["COD_CORTE"]),
                            codCorteSpecified = true,
                            alicuotaIVA = cab.ALICU1_,
                            alicuotaIVASpecified = true,
                            cantidad = Comunes.FuncionesComunes.NNInt32(_Row["QTY_KILO"]),
                            cantidadPorCorte = Comunes.FuncionesComunes.NNInt32(_Row["QTY_KILO"]),
                            cantidadPorCorteSpecified = true,
                            cuitClienteSpecified = false,
                            cantidadCabezasSpecified = false,
                            cantidadCabezas = 0,
                            cantidadKgVivo = 0,
                            cantidadKgVivoSpecified = false,
                            nroTropaSpecified = true,
                            nroTropa = 1,
                            precioRecuperoSpecified = false,
                            precioUnitario = Math.Round(Comunes.FuncionesComunes.NNDecimal(_Row[detCCon.ENUMERO_]), 3),
                            codCategoria = obsIva
                        };
                        lstItems.Add(item);
                    }
                }
                // If no row passes the filter, an empty item array is sent, unlike tributo, which
                // becomes null.
                lr.itemDetalleLiquidacion = lstItems.ToArray();
                id.NUMERO_ = cta.IDENTI_;
                id.Validar();
                // The provincial and Ganancias retentions are added only when non-zero, each
                // rounded to two decimals. For example, RETDGR_ 150.456 is sent as 150.46.
                var lstTributos = new List<WSLSP.TributoSolicitud>();
                if (cab.RETDGR_ != 0)
                {
                    var tb = new WSLSP.TributoSolicitud
                    {
                        codTributo = 5, //Impuesto Provincial
                        importe = Math.Round(cab.RETDGR_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstTributos.Add(tb);
                }
                if (cab.RETGAN_ != 0)
                {
                    var tb = new WSLSP.TributoSolicitud
                    {
                        codTributo = 3, //Ganancias
                        importe = Math.Round(cab.RETGAN_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstTributos.Add(tb);
                }
                // With no retentions, tributo is null rather than an empty array.
                lr.tributo = lstTributos.Any() ? lstTributos.ToArray() : null;

                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                WSLSP.LspPortTypeClient o = new WSLSP.LspPortTypeClient(
                    WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, UrlService);
                var auth = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = this.StrTokenAut,
                    sign = this.StrSignAut
                };
                // The single | evaluates both operands, which gives the same result as || here.
                // The inspector and both XML files are set up under either flag, and the files are
                // overwritten on each run.
                if (ConDebug | soloXml)
                {
                    o.Endpoint.EndpointBehaviors.Add(new MessageInspector());
                    System.IO.File.WriteAllText(
                        Comunes.FuncionesComunes.LOCAL_PATH + @"\mensaje_auth_saliente.xml",
                        ReturnSerializedXml(auth));
                    System.IO.File.WriteAllText(
                        Comunes.FuncionesComunes.LOCAL_PATH + @"\mensaje_lsp_saliente.xml",
                        ReturnSerializedXml(lr));
                    // In soloXml mode the method returns before any service call and before
                    // NROCAE_ is touched, so the record is left unchanged.
                    if (soloXml) return true;
                }
                // NROCAE_ is reset to "-" before the call, so error text appended below starts
                // from "-" instead of a previous CAE. For one error with code 101, it reads
                // "-R:101-" followed by the description.
                CCon.Cab.NROCAE_ = "-";
                var cabRr = o.generarLiquidacionAsync(auth, lr).GetAwaiter().GetResult().respuesta;
                // Under debugging, the raw reply is also written as XML next to the outgoing
                // files.
                if (ConDebug) System.IO.File.WriteAllText(
                    $@"{Comunes.FuncionesComunes.LOCAL_PATH}\resp_sol_lsp.xml",
                    ReturnSerializedXml(cabRr));
                // On success the CAE, its expiry and the barcode number go into NROCAE_, FECCAE_
                // and CAE_ID_. The record is then saved, and Modificar's result is returned.
                if (cabRr.cabecera != null && cabRr.cabecera.caeSpecified)
                {
                    CCon.Cab.NROCAE_ = cabRr.cabecera.cae.ToString();
                    CCon.Cab.FECCAE_ = cabRr.cabecera.fechaVencimientoCae;
                    CCon.Cab.CAE_ID_ = Comunes.FuncionesComunes.NNInt32(cabRr.cabecera.nroCodigoBarras);
                    if (ConDebug)
                    {
                        Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                            $"{DateTime.Now} Liquidacion {cab.COMPRO_} {cab.NROCOM_} CAE OK {CCon.Cab.NROCAE_}");
                    }
                    return CCon.Cab.Modificar();
                }
                // Errors are appended with an "R:" prefix and raised through HayError. No
                // Modificar call follows on this path, then the method logs and throws.
                if (cabRr.errores != null)
                {
                    foreach (var a in cabRr.errores)
                    {
                        CCon.Cab.NROCAE_ += @"R:" + a.codigo + @"-" + a.descripcion + @"\r\n";
                        HayError?.Invoke(a.codigo, a.codigo + @"-" + a.descripcion);
                    }
                }
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion {cab.COMPRO_} {cab.NROCOM_} CAE ERROR {CCon.Cab.NROCAE_}");
                throw new System.Exception("Liquidacion CAI ERROR " + cab.COMPRO_ + cab.NROCOM_ + @"-" + CCon.Cab.NROCAE_ + @"\r\n");
            }
            catch (System.Exception ex)
            {
                // Any exception, including the one thrown just above, is logged with the header's
                // COMPRO_ and NROCOM_ and rethrown unchanged.
                Comunes.FuncionesComunes.AppendStrFile(ArchLog,
                    $"{DateTime.Now} Liquidacion {cab.COMPRO_} {cab.NROCOM_} CAE ERROR {ex.Message}");
                throw;
            }
        }
        #endregion
            /// <summary>
        /// Asks WSLSP for the last settlement number of the point of sale and voucher type and
        /// leaves it in UltimoNroConsultado (0 when the query fails). Returns the report text.
        /// </summary>
        public string WSLSP_ConsultaUltimo(int ptoVta, short codCom)
        {
            // Errors from the service are appended to the returned text. Only an exception resets
            // UltimoNroConsultado to 0.
            try
            {
                var sb = new StringBuilder();
                sb.Append(ConectoConsultas());
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth { cuit = CUIT, token = this.StrTokenAut, sign = this.StrSignAut };
                var resp = o.consultarUltimoNroComprobantePorPtoVtaAsync(auth, new WSLSP.ConsultarUltNroComprobantePorPtoVtaSolicitud { puntoVenta = ptoVta, tipoComprobante = codCom })
                            .GetAwaiter().GetResult().respuesta;
                if (resp.errores != null)
                    foreach (var a in resp.errores)
                        sb.AppendLine(a.codigo + "-" + a.descripcion);
                // The number is taken from the reply even when errores is non-empty. An error
                // reply therefore sets whatever nroComprobante the reply carries.
                UltimoNroConsultado = resp.nroComprobante;
                sb.AppendLine($"Ultimo Nro: {UltimoNroConsultado}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                UltimoNroConsultado = 0;
                return ex.Message;
            }
        }

        /// <summary>
        /// Queries one settlement and keeps the answer in _respLsp, which the adjustment methods
        /// read afterwards. Errors come back as text starting with "_".
        /// </summary>
        public string WSLSP_ConsultaCompro(short ptoVta, int nro, short codCom)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(ConectoConsultas());
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
                var o = new WSLSP.LspPortTypeClient(WSLSP.LspPortTypeClient.EndpointConfiguration.LspHttpsPort, this.UrlService);
                var auth = new WSLSP.Auth { cuit = CUIT, token = this.StrTokenAut, sign = this.StrSignAut };
                // _respLsp is replaced by every reply, including error replies. If the call itself
                // throws, the assignment never runs and the previous _respLsp stays, so a caller
                // must check for the leading "_" before any adjustment uses _respLsp.
                _respLsp = o.consultarLiquidacionPorNroComprobanteAsync(auth, new WSLSP.ConsultarLiquidacionPorNroComprobanteSolicitud { puntoVenta = ptoVta, tipoComprobante = codCom, nroComprobante = nro })
                            .GetAwaiter().GetResult().respuesta;
                // Errors are joined with a real CRLF, because this string is not verbatim. Two
                // errors give "_" plus the first "codigo-descripcion", a line break, then the
                // second.
                if (_respLsp.errores != null && _respLsp.errores.Length > 0)
                    return "_" + string.Join("\r\n", _respLsp.errores.Select(a => a.codigo + "-" + a.descripcion));
                // The returned text shows the CAE only when the reply has a header. Otherwise it
                // is just the ConectoConsultas output.
                if (_respLsp.cabecera != null)
                    sb.AppendLine($"CAE: {_respLsp.cabecera.cae}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "_" + ex.Message;
            }
        }
    }
}
