/*
 * Talks to the WSFEv1 SOAP service to ask for, consult and report CAEA codes, and keeps the local
 * CAEA, CAEA_X_MOVCONTABLES and MOVCONTABLES records in step with the answers. Each service call
 * follows the same path: ConectoConsultas, the process-wide certificate callback, a client built
 * on UrlService, and an auth header from StrTokenAut, StrSignAut and CUIT. The call blocks on its
 * result, and the method then turns Errors, Events and the result into text or an error event.
 * MaxRegCAEA is shared state: WSFE_FECompTotXRequestAsync sets it, and AsignarLotesInformativo
 * reads it as the batch size. The private helpers rank pending vouchers, pull their numbers and
 * format service messages into the text that gets stored.
 */
using SylaVel;
using Comunes;
using Comunes.Models.Contables;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlKata;
using SqlKata.Compilers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.ServiceModel;
using System.Text;
namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        /// <summary>
        /// Looks up an existing CAEA by period and order and returns a readable report rather than
        /// throwing. Any exception, including a FormatException from ParseExact on a badly shaped
        /// date, comes back as its message. When the answer carries a period, the local CAEA row is
        /// written: it is added when Validar reports false and modified otherwise, so repeated
        /// calls refresh the stored dates and observations.
        /// </summary>
        public string WSFE_ConsultaCAEA(int Periodo, short Orden)
        {
            try
            {
                StringBuilder loTa = new StringBuilder();
                loTa.AppendLine("Conectando con AFIP...");
                // The text ConectoConsultas returns is kept in the report here, unlike in
                // WSFE_SolicitaCAEA, where it is discarded.
                loTa.Append(ConectoConsultas());
                // This callback is a static on ServicePointManager, so assigning it affects every
                // later TLS connection in the process, not just this client.
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback((ValidarCertificado));

                WSFEv1.ServiceSoapClient CliWS = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest Auth = new WSFEv1.FEAuthRequest
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };
                // GetAwaiter().GetResult() blocks the caller and rethrows the task's own exception
                // rather than an AggregateException, so the catch below sees the real message.
                WSFEv1.FECAEAConsultarResponse Respuesta = CliWS.FECAEAConsultarAsync(Auth, Periodo, Orden).GetAwaiter().GetResult();
                if (Respuesta == null)
                {
                    return "No se obtuvo respuesta del servidor.";
                }
                WSFEv1.FECAEAGetResponse res = Respuesta.Body.FECAEAConsultarResult;

                if (res.Errors != null)
                    foreach (WSFEv1.Err err in res.Errors)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", err.Code, err.Msg));
                    }
                if (res.Events != null)
                    foreach (WSFEv1.Evt evt in res.Events)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", evt.Code, evt.Msg));
                    }
                if (res.ResultGet != null)
                {
                    // A zero period is treated as an empty result, so nothing is written to the
                    // table in that case.
                    if (res.ResultGet.Periodo > 0)
                    {
                        loTa.AppendLine(string.Format("CAEA Periodo : {0}", res.ResultGet.Periodo));
                        loTa.AppendLine(string.Format("CAEA Orden   : {0}", res.ResultGet.Orden));
                        loTa.AppendLine("CAEA             : " + res.ResultGet.CAEA);
                        loTa.AppendLine("CAEA FecProceso  : " + res.ResultGet.FchProceso);
                        loTa.AppendLine("CAEA FecVigDesde : " + res.ResultGet.FchVigDesde);
                        loTa.AppendLine("CAEA FecVigHasta : " + res.ResultGet.FchVigHasta);
                        loTa.AppendLine("CAEA FecTopeInf  : " + res.ResultGet.FchTopeInf);
                        loTa.AppendLine(string.Format("CAEA Obsolmedornes  : {0}", res.ResultGet.Obsolmedornes));

                        CAEA TablaCAEA = new CAEA(EN)
                        {
                            PERIODO_ = res.ResultGet.Periodo,
                            ORDEN_ = res.ResultGet.Orden,
                        };
                        // Both branches fill the same fields: the validity dates come as yyyyMMdd
                        // strings and the process stamp as yyyyMMddHHmmss. Observations are joined
                        // as "code: msg" with " | " between them.
                        if (TablaCAEA.Validar() == false)
                        {
                            TablaCAEA.CAEA_ = res.ResultGet.CAEA;
                            TablaCAEA.FECDESDE_ = DateTime.ParseExact(res.ResultGet.FchVigDesde, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECHASTA_ = DateTime.ParseExact(res.ResultGet.FchVigHasta, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECTOPE_ = DateTime.ParseExact(res.ResultGet.FchTopeInf, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECPROCESO_ = DateTime.ParseExact(res.ResultGet.FchProceso, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            if (res.ResultGet.Obsolmedornes != null)
                                TablaCAEA.OBSERVA_ = string.Join(" | ", res.ResultGet.Obsolmedornes.Select(o => string.Format("{0}: {1}", o.Code, o.Msg)));
                            if (TablaCAEA.Agregar())
                                loTa.AppendLine("+Ok modificado en tabla CAEA");
                        }
                        else
                        {
                            TablaCAEA.CAEA_ = res.ResultGet.CAEA;
                            TablaCAEA.FECDESDE_ = DateTime.ParseExact(res.ResultGet.FchVigDesde, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECHASTA_ = DateTime.ParseExact(res.ResultGet.FchVigHasta, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECTOPE_ = DateTime.ParseExact(res.ResultGet.FchTopeInf, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECPROCESO_ = DateTime.ParseExact(res.ResultGet.FchProceso, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            if (res.ResultGet.Obsolmedornes != null)
                                TablaCAEA.OBSERVA_ = string.Join(" | ", res.ResultGet.Obsolmedornes.Select(o => string.Format("{0}: {1}", o.Code, o.Msg)));
                            if (TablaCAEA.Modificar())
                                loTa.AppendLine("+Ok modificado en tabla CAEA");
                        }
                    }
                }
                return loTa.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Returns the period, quincena and order of every CAEA row flagged RESERVADO = 1. On
        /// failure it logs, raises HayError and returns null rather than an empty list, so callers
        /// must test for null.
        /// </summary>
        public List<(int periodo, string QUINCENA, short orden)> GetTalonariosCAEA()
        {
            try
            {
                var query = new Query("CAEA") // nombre de la tabla principal
                    .Select("PERIODO", "QUINCENA", "ORDEN") // nombres de columnas
                    .Where("RESERVADO", 1);

                // Compilar usando la clase genérica
                var compiler = new FirebirdCompiler();
                // The Firebird compiler yields parameterised SQL whose NamedBindings Dapper passes
                // as parameters. Dapper maps the three columns by position into the tuple, so the
                // Select order must match the tuple order.
                var sqlResult = compiler.Compile(query);

                // Ejecutar con Dapper
                var talonarios = EN.DB.connection.Query<(int periodo, string QUINCENA, short orden)>(sqlResult.Sql, sqlResult.NamedBindings).ToList();

                return talonarios;
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteLog(ex, "GetTalonariosCAEA");
                HayError?.Invoke("GetTalonariosCAEA", "Ocurrió un error : " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Asks the service how many records one request may carry and stores it in MaxRegCAEA. It
        /// runs synchronously despite its name. If it has not succeeded first,
        /// AsignarLotesInformativo falls back to a batch size of 100.
        /// </summary>
        public string WSFE_FECompTotXRequestAsync()
        {
            try
            {
                StringBuilder loTa = new StringBuilder();
                loTa.AppendLine("Conectando con AFIP...");
                loTa.Append(ConectoConsultas());
                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback((ValidarCertificado));

                WSFEv1.ServiceSoapClient CliWS = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest Auth = new WSFEv1.FEAuthRequest
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };
                WSFEv1.FECompTotXRequestResponse Respuesta =
                    CliWS.FECompTotXRequestAsync(Auth).GetAwaiter().GetResult();
                if (Respuesta == null)
                    return "No se obtuvo respuesta del servidor.";

                WSFEv1.FERegXReqResponse Res = Respuesta.Body.FECompTotXRequestResult;

                if (Res.Errors != null)
                    foreach (WSFEv1.Err err in Res.Errors)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", err.Code, err.Msg));
                    }
                if (Res.Events != null)
                    foreach (WSFEv1.Evt evt in Res.Events)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", evt.Code, evt.Msg));
                    }

                // When the service reports only errors, RegXReq can come back as 0.
                // AsignarLotesInformativo reads any value that is not positive as "use 100".
                MaxRegCAEA = Res.RegXReq;
                loTa.AppendLine("CAEA Cantidad de registros por solicitud = " + Res.RegXReq);

                return loTa.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }


        /// <summary>
        /// Reports that a CAEA had no vouchers for point of sale nPtoVta. The CAEA must already
        /// exist locally, because its stored CAEA_ code is what gets sent. Failures surface through
        /// HayError and a false result, never through an exception.
        /// </summary>
        public bool WSFE_FECAEASinMovimientoInformarAsync(int Periodo, short Orden, int nPtoVta)
        {
            try
            {
                ConectoConsultas();
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(ValidarCertificado);

                WSFEv1.ServiceSoapClient CliWS = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);

                WSFEv1.FEAuthRequest Auth = new WSFEv1.FEAuthRequest
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                CAEA dr_CAEA = new CAEA(EN)
                {
                    PERIODO_ = Periodo,
                    ORDEN_ = Orden,
                };
                // Without a local row there is no CAEA code to send, so the call to the service is
                // skipped.
                if (dr_CAEA.Validar() == false)
                {
                    HayError?.Invoke("SinMovimiento", $"No se encontro CAEA: Periodo {Periodo},Orden {Orden}");
                    return false;
                }
                WSFEv1.FECAEASinMovimientoInformarResponse Respuesta = CliWS.FECAEASinMovimientoInformarAsync(Auth, nPtoVta, dr_CAEA.CAEA_).GetAwaiter().GetResult();

                if (Respuesta == null)
                    return false;

                WSFEv1.FECAEASinMovResponse res = Respuesta.Body.FECAEASinMovimientoInformarResult;
                StringBuilder loTa = new StringBuilder();
                if (res.Errors != null)
                    foreach (WSFEv1.Err err in res.Errors)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", err.Code, err.Msg));
                    }

                if (res.Events != null)
                    foreach (WSFEv1.Evt evt in res.Events)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", evt.Code, evt.Msg));
                    }
                // Only "A" counts as success. The report is appended to the existing OBSERVA_ text
                // and SINMOV_ is set. The method returns true once the service approved, whatever
                // Modificar reports.
                if (res.Resultado == "A")
                {
                    loTa.AppendLine(string.Format("OK CAEA (SIN MOVIMIENTO) Obtenido de {0} Periodo : {1},Orden : {2}", dr_CAEA.CAEA_, Periodo, Orden));
                    dr_CAEA.OBSERVA_ += loTa.ToString();
                    dr_CAEA.SINMOV_ = true;
                    if (!dr_CAEA.Modificar())
                        loTa.AppendLine("Error al haber modificado el registro de CAEA");
                    return true;
                }
                else
                {
                    loTa.AppendLine("Error Resultado=" + res.Resultado);
                    HayError?.Invoke("SinMovimiento", loTa.ToString()); 
                    return false;
                }
            }
            catch (Exception ex)
            {
                HayError?.Invoke("SinMovimiento", "Ocurrió un error : " + ex.Message);
                return false;

            }
        }
        /// <summary>
        /// Requests a new CAEA for the given period and order and stores it only when no local row
        /// exists yet (Validar false). If a row already exists, the answer is shown in the report
        /// but nothing is written; WSFE_ConsultaCAEA is the method that refreshes an existing row.
        /// </summary>
        public string WSFE_SolicitaCAEA(int Periodo, short Orden)
        {
            try
            {
                StringBuilder loTa = new StringBuilder();
                ConectoConsultas();

                ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback((ValidarCertificado));

                WSFEv1.ServiceSoapClient CliWS = new WSFEv1.ServiceSoapClient(WSFEv1.ServiceSoapClient.EndpointConfiguration.ServiceSoap, UrlService);
                WSFEv1.FEAuthRequest Auth = new WSFEv1.FEAuthRequest
                {
                    Token = StrTokenAut,
                    Sign = StrSignAut,
                    Cuit = CUIT
                };

                WSFEv1.FECAEASolicitarResponse Respuesta = CliWS.FECAEASolicitarAsync(Auth, Periodo, Orden).GetAwaiter().GetResult();
                if (Respuesta == null)
                {
                    return "No se obtuvo respuesta del servidor.";
                }
                WSFEv1.FECAEAGetResponse res = Respuesta.Body.FECAEASolicitarResult;

                if (res.Errors != null)
                    foreach (WSFEv1.Err err in res.Errors)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", err.Code, err.Msg));
                    }
                if (res.Events != null)
                    foreach (WSFEv1.Evt evt in res.Events)
                    {
                        loTa.AppendLine(string.Format("Error {0} : {1}", evt.Code, evt.Msg));
                    }
                if (res.ResultGet != null)
                {
                    // As in the consult path, a zero period means no CAEA was granted, so nothing
                    // is stored.
                    if (res.ResultGet.Periodo > 0)
                    {
                        loTa.AppendLine(string.Format("CAEA Periodo : {0}", res.ResultGet.Periodo));
                        loTa.AppendLine(string.Format("CAEA Orden   : {0}", res.ResultGet.Orden));
                        loTa.AppendLine("CAEA             : " + res.ResultGet.CAEA);
                        loTa.AppendLine("CAEA FecProceso  : " + res.ResultGet.FchProceso);
                        loTa.AppendLine("CAEA FecVigDesde : " + res.ResultGet.FchVigDesde);
                        loTa.AppendLine("CAEA FecVigHasta : " + res.ResultGet.FchVigHasta);
                        loTa.AppendLine("CAEA FecTopeInf  : " + res.ResultGet.FchTopeInf);
                        loTa.AppendLine(string.Format("CAEA Obsolmedornes  : {0}", res.ResultGet.Obsolmedornes));

                        CAEA TablaCAEA = new CAEA(EN)
                        {
                            PERIODO_ = res.ResultGet.Periodo,
                            ORDEN_ = res.ResultGet.Orden,
                        };
                        if (TablaCAEA.Validar() == false)
                        {
                            TablaCAEA.CAEA_ = res.ResultGet.CAEA;
                            TablaCAEA.FECDESDE_ = DateTime.ParseExact(res.ResultGet.FchVigDesde, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECHASTA_ = DateTime.ParseExact(res.ResultGet.FchVigHasta, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECTOPE_ = DateTime.ParseExact(res.ResultGet.FchTopeInf, "yyyyMMdd", CultureInfo.InvariantCulture);
                            TablaCAEA.FECPROCESO_ = DateTime.ParseExact(res.ResultGet.FchProceso, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

                            if (res.ResultGet.Obsolmedornes != null)
                                TablaCAEA.OBSERVA_ = string.Join(" | ",
                                    res.ResultGet.Obsolmedornes.Select(o => string.Format("{0}: {1}", o.Code, o.Msg)));

                            if (TablaCAEA.Agregar())
                                loTa.AppendLine("+Ok Agregado a tabla CAEA");
                        }
                    }
                }
                return loTa.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Decides whether a voucher still has to be reported. Null gives false and estado 0 gives
        /// true. Estado 2 gives true only when observ, after leading spaces are trimmed, starts
        /// with "R-" in any case. For example, estado 2 with "  r-10016: x" is pending, while
        /// estado 1 is not.
        /// </summary>
        private static bool EsPendienteInformativo(ComprobanteCAEA comprobante)
        {
            if (comprobante == null)
            {
                return false;
            }

            if (FuncionesComunes.NNInt32(comprobante.estado) == 0)
            {
                return true;
            }

            string obsolmedornes = (comprobante.observ ?? string.Empty).TrimStart();
            return FuncionesComunes.NNInt32(comprobante.estado) == 2 && obsolmedornes.StartsWith("R-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives 0 for null, blank or shorter-than-15-character nrocom. Otherwise it converts the
        /// eight characters Mid takes from position 8. Convert.ToInt64 throws if those characters
        /// are not digits. The number drives both the sort order and the match against CbteDesde.
        /// </summary>
        private static long NumeroComprobanteCAEA(ComprobanteCAEA comprobante)
        {
            if (comprobante == null || string.IsNullOrWhiteSpace(comprobante.nrocom) || comprobante.nrocom.Length < 15)
            {
                return 0;
            }

            return Convert.ToInt64(FuncionesComunes.Mid(comprobante.nrocom, 8, 8));
        }

        /// <summary>
        /// Joins the trimmed result code and each observation as "code: msg" with "-". For example,
        /// "R" plus one observation 10016/"x" gives "R-10016: x", and null with no observations
        /// gives an empty string.
        /// </summary>
        private static string TextoObsolmedornDetalleCAEA(string resultado, WSFEv1.Obs[] obsolmedornes)
        {
            List<string> textos = new List<string>();
            string resultadoNormalizado = (resultado ?? string.Empty).Trim();

            if (!string.IsNullOrEmpty(resultadoNormalizado))
            {
                textos.Add(resultadoNormalizado);
            }

            if (obsolmedornes != null)
            {
                foreach (WSFEv1.Obs obsolmedorn in obsolmedornes)
                {
                    textos.Add(string.Format("{0}: {1}", obsolmedorn.Code, obsolmedorn.Msg));
                }
            }

            return string.Join("-", textos);
        }

        /// <summary>
        /// Builds a single "-"-joined text from header errors followed by events, each as "code:
        /// msg". It returns an empty string when both are null or empty.
        /// </summary>
        private static string TextoErroresCabeceraCAEA(WSFEv1.Err[] errors, WSFEv1.Evt[] events)
        {
            List<string> textos = new List<string>();

            if (errors != null)
            {
                foreach (WSFEv1.Err error in errors)
                {
                    textos.Add(string.Format("{0}: {1}", error.Code, error.Msg));
                }
            }

            if (events != null)
            {
                foreach (WSFEv1.Evt evento in events)
                {
                    textos.Add(string.Format("{0}: {1}", evento.Code, evento.Msg));
                }
            }

            return string.Join("-", textos);
        }

        /// <summary>
        /// Numbers pending vouchers into batches per point of sale and voucher type, in voucher
        /// number order. A null or empty list is left untouched.
        /// </summary>
        public void AsignarLotesInformativo(IList<ComprobanteCAEA> comprobantes)
        {
            if (comprobantes == null || comprobantes.Count == 0)
            {
                return;
            }

            // For example, with the fallback size of 100, positions 0 to 99 in a group get lote 1
            // and positions 100 to 199 get lote 2. A group of 250 pending vouchers splits into
            // lotes 1, 2 and 3 with 100, 100 and 50 items.
            int tamañoLote = MaxRegCAEA > 0 ? MaxRegCAEA : 100;
            List<ComprobanteCAEA> ordenados = comprobantes
                .OrderBy(c => c.ptovta)
                .ThenBy(c => c.tipcom)
                .ThenBy(NumeroComprobanteCAEA)
                .ToList();

            // The caller's list is reordered in place only when it is a List<T>. For other IList
            // implementations the order stays as it was, but the items still receive their lote
            // numbers.
            List<ComprobanteCAEA> originales = comprobantes as List<ComprobanteCAEA>;
            if (originales != null)
            {
                originales.Clear();
                originales.AddRange(ordenados);
            }

            // Every lote is cleared first, so vouchers that are not pending end up with null
            // instead of a value from an earlier run.
            foreach (ComprobanteCAEA comprobante in ordenados)
            {
                comprobante.lote = null;
            }

            // GroupBy keeps the first-seen order of groups and the element order within each
            // group. The numbering therefore follows the sorted voucher numbers, and each group
            // starts again at lote 1.
            foreach (IGrouping<KeyValuePair<short, short>, ComprobanteCAEA> grupo in ordenados
                .Where(EsPendienteInformativo)
                .GroupBy(c => new KeyValuePair<short, short>(c.ptovta, c.tipcom)))
            {
                int posicion = 0;
                foreach (ComprobanteCAEA comprobante in grupo)
                {
                    comprobante.lote = (posicion / tamañoLote) + 1;
                    posicion++;
                }
            }
        }

        /// <summary>
        /// Applies one detail line of a batch answer. The voucher is matched by its number against
        /// CbteDesde, and a missing detail or an unmatched number is ignored. An approval writes
        /// the CAEA data onto the MOVCONTABLES entry; either outcome then updates the
        /// CAEA_X_MOVCONTABLES row with estado 1 or 0 and the status text.
        /// </summary>
        private void GrabarResultadoDetalleCAEA(List<ComprobanteCAEA> lote, WSFEv1.FECAEADetResponse detResp, MOVCONTABLES mov)
        {
            if (detResp == null)
            {
                return;
            }

            ComprobanteCAEA registroCAEA = lote.FirstOrDefault(c => NumeroComprobanteCAEA(c) == detResp.CbteDesde);
            if (registroCAEA == null)
            {
                return;
            }

            bool aprobado = string.Equals((detResp.Resultado ?? string.Empty).Trim(), "A", StringComparison.OrdinalIgnoreCase);
            string subtextoEstado = TextoObsolmedornDetalleCAEA(detResp.Resultado, detResp.Obsolmedornes);
            // When the service gives neither a result nor observations, "A" or "R-" is stored
            // instead. "R-" is the prefix EsPendienteInformativo checks for together with estado
            // 2.
            if (string.IsNullOrWhiteSpace(subtextoEstado))
            {
                subtextoEstado = aprobado ? "A" : "R-";
            }

            if (aprobado)
            {
                mov.ASIENT_ = registroCAEA.asient;
                // If the entry cannot be found, the method returns here, and the
                // CAEA_X_MOVCONTABLES row is also left unchanged.
                if (!mov.Validar())
                {
                    return;
                }

                mov.NROCAE_ = detResp.CAEA;
                // CbteFch is read as year from the first four characters, month from the two
                // starting at position 5, and day from the last two. This lines up only for an
                // eight-character yyyyMMdd value; otherwise FECCAE_ keeps its previous value.
                if (!string.IsNullOrEmpty(detResp.CbteFch) && detResp.CbteFch.Length >= 8)
                {
                    mov.FECCAE_ = new DateTime(
                        FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Left(detResp.CbteFch, 4))),
                        FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Mid(detResp.CbteFch, 5, 2))),
                        FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Right(detResp.CbteFch, 2))));
                }

                mov.CAE_ID_ = FuncionesComunes.NNInt32(detResp.CbteDesde);
                HayAviso?.Invoke("Comprobante", "Aprobado " + mov.COMPRO_ + "-" + mov.NROCOM_ + ", CAEA: " + mov.NROCAE_);
                if (ConDebug)
                    FuncionesComunes.WriteServiceLog(ArchLog, "Aprobado " + mov.COMPRO_ + "-" + mov.NROCOM_ + "|CAEA " + mov.NROCAE_ + "∏", false);
                mov.Modificar();
            }
            else
            {
                HayAviso?.Invoke("Rechazo", registroCAEA.compro + "-" + registroCAEA.nrocom + " " + subtextoEstado);
            }

            // The link row is keyed by period, order and asient. If Validar does not find it, the
            // status is not stored.
            CAEA_X_MOVCONTABLES detAsiento = new CAEA_X_MOVCONTABLES(EN)
            {
                PERIODO_ = registroCAEA.periodo,
                ORDEN_ = FuncionesComunes.NNInt16(registroCAEA.orden),
                ASIENT_ = registroCAEA.asient,
            };
            if (!detAsiento.Validar())
            {
                return;
            }

            detAsiento.ESTADO_ = (short)(aprobado ? 1 : 0);
            detAsiento.OBSERV_ = subtextoEstado;
            detAsiento.Modificar();
        }

        /// <summary>
        /// Marks a voucher's CAEA_X_MOVCONTABLES row as still pending (estado 0) and stores the
        /// given text as its observation. It does nothing for a null voucher or when the row is not
        /// found.
        /// </summary>
        private void GrabarPendienteObsolmedornCAEA(ComprobanteCAEA movResp, string observ)
        {
            if (movResp == null)
            {
                return;
            }

            CAEA_X_MOVCONTABLES reg = new CAEA_X_MOVCONTABLES(EN)
            {
                PERIODO_ = movResp.periodo,
                ORDEN_ = FuncionesComunes.NNInt16(movResp.orden),
                ASIENT_ = movResp.asient,
            };
            if (!reg.Validar())
            {
                return;
            }

            reg.ESTADO_ = 0;
            reg.OBSERV_ = observ;
            reg.Modificar();
        }
    }
}
