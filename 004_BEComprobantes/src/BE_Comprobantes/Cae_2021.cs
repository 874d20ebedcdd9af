/*
 * Builds settlement requests for the AFIP livestock settlement service (WSLSP) from the accounting
 * entry held in CCon and sends them, in a poultry shape fed by products grouped by cut and a
 * general shape fed by products per article. Both send methods read the header CCon.Cab and the
 * account CCon.Cta, add one item per product row, and send with the token and sign the object
 * already holds. On success they write the returned CAE, its expiry and its barcode number back
 * into the header and persist it. On rejection they pack the service errors into NROCAE_ and
 * throw. The SePuedeAjustar methods only inspect _respLsp or _respLspAvicola, so whatever fills
 * those must run first, while the WSREMCARNE methods query a meat remito into a text report and a
 * caller's DataTable.
 */
using BE_Contabilidad;
using BE_Queries;
using SylaVel;
using BE_Stock;
using BE_Tesoreria;
using BE_Ventas;
using BE_Ws_Afip;
using Comunes;
using Dapper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        /// <summary>
        /// Sends the poultry settlement for CCon's current entry and returns whatever saving the
        /// header returns, or true right after writing the request XML when soloXml is set. A
        /// service rejection never yields false; it is logged and thrown as an exception.
        /// </summary>
        public bool WSLSP_SendCAERequestAvicola(bool soloXml = false)
        {
            MOVCONTABLES CAB = CCon.Cab;
            CUENTAS CTA = CCon.Cta;
            // CUE and ART are fresh objects over the same EN context; ART only carries the product
            // DataTable that is filled further down.
            IDENTIFICADORES CUE = new IDENTIFICADORES(EN);
            DETMOVCONTABLES ART = new DETMOVCONTABLES(EN);
            try
            {
                short codOp;
                short codCarAse, codCarAsn;
                // These defaults hold unless the parameter lookups below succeed: codCat becomes
                // each item's tipoLiquidacion, codigoTri the fallback poultry meat type and IdCat
                // each item's category.
                short codCat = 7, codigoTri = 6, tipVto = 202, motCte = 203;
                long IdCat = 1;
                // Each override applies only when Setear returns true for its key. The first and
                // third lookups read the same key, taking codCat from NUMER2_ and IdCat from
                // NUMER1_, while the second key supplies codigoTri from NUMER1_.
                if (EN.PH.Setear("WSAFIP_CODOPE_CARNE_AVICOLA_VTA_LIQ_PROP") && EN.PH != null)
                    codCat = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER2_);
                if (EN.PH.Setear("WSAFIP_CARNE_AVICOLA_CAR_VTA_LIQ_PROP") && EN.PH != null)
                    codigoTri = Comunes.FuncionesComunes.NNInt16(EN.PH.NUMER1_);
                if (EN.PH.Setear("WSAFIP_CODOPE_CARNE_AVICOLA_VTA_LIQ_PROP") && EN.PH != null)
                    IdCat = Comunes.FuncionesComunes.NNInt64(EN.PH.NUMER1_);

                // The operation, the emitter character and the receipt type are fixed on this path
                // and no parameter changes them.
                codOp = 203;
                codCarAse = 157;

                codCarAsn = 206;
                WSLSP.GenerarLiquidacionAvicolaSolicitud datosRequest = new WSLSP.GenerarLiquidacionAvicolaSolicitud
                {
                    codOperacion = codOp
                };

                // Sends one remito per row using its NRO_REMITO. When the entry has no linked
                // remitos, a single remito numbered "1" is sent so the array is never empty.
                DataTable tRem = CCon.ObtenerRemitosLiq();
                var lstRemito = new List<WSLSP.RemitoSolicitud>();
                if (tRem != null && tRem.Rows.Count > 0)
                    lstRemito.AddRange(tRem.Rows.Cast<DataRow>().Select(rd => new WSLSP.RemitoSolicitud { nroRemito = Comunes.FuncionesComunes.NNString(rd["NRO_REMITO"]) }));
                else
                    lstRemito.Add(new WSLSP.RemitoSolicitud { nroRemito = "1" });

                datosRequest.remito = lstRemito.ToArray();

                // The poultry request always carries one expense line with code 16, built from
                // DESCUE_ rounded to three decimals, even when that amount is zero; the
                // per-article method skips it in that case.
                datosRequest.gasto = new WSLSP.GastoSolicitud[] { new WSLSP.GastoSolicitud
                    {
                        alicuotaIVA = CAB.ALICU1_,
                        alicuotaIVASpecified= true,
                        codGasto = 16,
                        importe = Math.Round(CAB.DESCUE_, 3),
                        alicuotaSpecified= false,
                        baseImponibleSpecified= false,
                        importeSpecified= true
                    }
                };

                // Both the receipt date and the operation date come from the header date, and the
                // sale condition is a single entry with code 1.
                datosRequest.datosLiquidacion = new WSLSP.DatosLiquidacionAvicolaSolicitud
                {
                    codMotivo = motCte,
                    fechaComprobante = CAB.FECHA_,
                    fechaOperacion = CAB.FECHA_,
                    condicionVenta = new WSLSP.CondicionVentaSolicitud[]
                    {
                        new WSLSP.CondicionVentaSolicitud{ codigo = 1 }
                    }
                };
                datosRequest.emisor = new WSLSP.EmisorAvicolaSolicitud
                {
                    codCaracter = codCarAsn,
                    tipoComprobante = codCarAse,
                    puntoVenta = CCon.PtoVta,
                    nroComprobante = CCon.Numero,
                    nroRUCASpecified = false
                };

                // The RUCA number is sent only when _nroRuca is nonzero, and outside Produccion
                // mode a fixed test value replaces it.
                if (this._nroRuca != 0)
                {
                    datosRequest.emisor.nroRUCASpecified = true;
                    datosRequest.emisor.nroRUCA = Modo == ModosCAE.Produccion ? this._nroRuca : 333;
                }

                // In Testing mode the receiver gets fixed test RUCA and document values. Otherwise
                // the RUCA comes from the account's NUMER2_ and the document number from CUIT_
                // with its dashes stripped, so "20-12345678-9" becomes 20123456789. The emitter
                // switches on Produccion, but this block switches on Testing.
                datosRequest.receptor = new WSLSP.ReceptorAvicolaSolicitud
                {
                    codCaracter = tipVto,
                    nroRUCASpecified = true,
                    nroRUCA = Modo == ModosCAE.Testing ? 333 : (long)CTA.NUMER2_,
                    tipoDoc = 80,
                    nroDoc = Modo == ModosCAE.Testing ? 20190000037 :
                        (long)Comunes.FuncionesComunes.Val(CTA.CUIT_.Replace("-", ""))
                };

                // With ConDebug on, the entry being sent is logged to ArchLog and announced
                // through HayAviso before the items are added.
                if (ConDebug)
                {
                    Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                        "{0} GenAvicola: {1} {2}", DateTime.Now, CAB.COMPRO_, CAB.NROCOM_), 512);
                    HayAviso?.Invoke($"Req. GenAvicola", $"{CAB.COMPRO_}-{CAB.NROCOM_}");
                }
                Sistema SIS = new Sistema(this.EN);
                // Rows come grouped by cut for the entry's ASIENT_, and each row must have
                // UNIDADES, TOTAL and FAENA columns.
                ART.dt = SIS.GetProductosLiquidadosXCorte(CAB.ASIENT_);
                List<WSLSP.ItemDetalleLiquidacionAvicolaSolicitud> lil = new List<WSLSP.ItemDetalleLiquidacionAvicolaSolicitud>();
                foreach (DataRow dr in ART.dt.Rows)
                {
                    // TOTAL is sent as the unit price, rounded to three decimals, and every item
                    // uses the header's ALICU1_ as its IVA rate.
                    WSLSP.ItemDetalleLiquidacionAvicolaSolicitud idlas = new WSLSP.ItemDetalleLiquidacionAvicolaSolicitud
                    {
                        tipoLiquidacion = codCat,
                        alicuotaIVA = CAB.ALICU1_,
                        alicuotaIVASpecified = true,
                        cantidad = Comunes.FuncionesComunes.NNInt32(dr["UNIDADES"]),
                        cuitClienteSpecified = false,
                        precioUnitario = Math.Round(Comunes.FuncionesComunes.NNDecimal(dr["TOTAL"]), 3),
                        codCategoriaSpecified = true,
                        codCategoria = IdCat
                    };
                    // A nonzero FAENA value in the row becomes the poultry meat type; a zero falls
                    // back to codigoTri.
                    var fa = Comunes.FuncionesComunes.NNInt16(dr["FAENA"]);
                    idlas.tipoCarneAviar = fa != 0 ? fa : codigoTri;
                    idlas.tipoCarneAviarSpecified = true;
                    lil.Add(idlas);
                }

                datosRequest.itemDetalleLiquidacion = lil.ToArray();
                CUE.NUMERO_ = CTA.IDENTI_;
                CUE.Validar();

                // A tax line is added only for a nonzero amount, rounded to two decimals: RETDGR_
                // goes out as code 5 and RETGAN_ as code 3. When neither applies, tributo is left
                // null rather than set to an empty array.
                var lstT = new List<WSLSP.TributoSolicitud>();
                if (CAB.RETDGR_ != decimal.Zero)
                {
                    WSLSP.TributoSolicitud t = new WSLSP.TributoSolicitud
                    {
                        codTributo = 5,
                        importe = Math.Round(CAB.RETDGR_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstT.Add(t);
                }
                if (CAB.RETGAN_ != decimal.Zero)
                {
                    WSLSP.TributoSolicitud t = new WSLSP.TributoSolicitud
                    {
                        codTributo = 3,
                        importe = Math.Round(CAB.RETGAN_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstT.Add(t);
                }
                datosRequest.tributo = lstT.Any() ?
                    lstT.ToArray() : null;

                // ServicePointManager's callback is process-wide, so this assignment affects every
                // later HTTPS connection in the process, not only this client.
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;

                // The client is built against UrlService, which takes the place of the address in
                // the endpoint configuration.
                var appService = new WSLSP.LspPortTypeClient(
                    WSLSP.LspPortTypeClient.EndpointConfiguration.serviceEPSEngine, UrlService);

                // Token and sign must already be valid from an earlier authentication, because
                // they are sent as they are.
                var authRequest = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = StrTokenAut,
                    sign = StrSignAut,
                };

                #region DetRequest
                // With soloXml set, the request is written to LOCAL_PATH and true is returned
                // without contacting the service. ConDebug writes the same file but then continues
                // with the call.
                if (ConDebug || soloXml)
                {
                    File.WriteAllText(FuncionesComunes.LOCAL_PATH + "GenAvicola.xml", ReturnSerializedXml(datosRequest));
                    if (soloXml)
                        return true;
                }
                #endregion

                // Blocks the calling thread until the asynchronous call completes; a fault
                // surfaces as an exception and is handled by the catch below.
                WSLSP.generarLiquidacionAvicolaResponse response = appService.generarLiquidacionAvicolaAsync(authRequest, datosRequest).GetAwaiter().GetResult();

                WSLSP.LiquidacionAvicolaDetalleRespuesta liquidacion = response.respuesta;
                #region DetResponsGenAvicol
                if (ConDebug)
                {
                    File.WriteAllText(FuncionesComunes.LOCAL_PATH + "DetResponsGenAvicol.xml", ReturnSerializedXml(response));
                }
                #endregion
                // A CAE counts as issued only when the response has a header and caeSpecified is
                // set. The barcode number is converted to int for CAE_ID_.
                if (liquidacion.cabecera != null && liquidacion.cabecera.caeSpecified)
                {
                    CCon.Cab.NROCAE_ = liquidacion.cabecera.cae.ToString();
                    CCon.Cab.FECCAE_ = liquidacion.cabecera.fechaVencimientoCae;
                    CCon.Cab.CAE_ID_ = Comunes.FuncionesComunes.NNInt32(liquidacion.cabecera.nroCodigoBarras);

                    if (ConDebug)
                        Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format("{0} GenAvicola: {1} {2} >> {3}",
                            DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, this.CCon.Cab.NROCAE_), 512);

                    // True here means the CAE was issued and the header was also saved
                    // successfully.
                    return this.CCon.Cab.Modificar();
                }
                else
                {
                    // On rejection, each error's code and description are appended to NROCAE_, so
                    // that header field carries the error text into the exception message.
                    // HayError is raised once for each error.
                    if (liquidacion.errores != null)
                    {
                        foreach (WSLSP.CodigoDescripcion item in liquidacion.errores)
                        {
                            CCon.Cab.NROCAE_ += "\n" + item.codigo + ": " + item.descripcion + "\n";
                            HayError?.Invoke(item.codigo, item.codigo + "-" + item.descripcion);
                        }
                    }
                    Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                        "{0} GenAvicola: Return: {1} {2} err {3}",
                        DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, CCon.Cab.NROCAE_), 512);
                    // The thrown exception is caught just below, logged a second time under the
                    // GenLiq.Excep label and rethrown.
                    throw new Exception("Error al Generar CAt: " + CAB.COMPRO_ + CAB.NROCOM_ + " >> "
                        + CCon.Cab.NROCAE_ + "\n");
                }
            }
            catch (Exception ex)
            {
                Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                    "{0} GenLiq.Excep: {1} {2} {3}",
                    DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, ex.Message), 512);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Sends the general settlement for CCon's entry, with one item per product row. Its return
        /// values and failure handling match the poultry method.
        /// </summary>
        public bool WSLSP_SendCAERequestXArt(bool soloXml = false)
        {
            MOVCONTABLES CAB = CCon.Cab;
            CUENTAS CTA = CCon.Cta;
            DETMOVCONTABLES ART = new DETMOVCONTABLES(EN);
            try
            {
                // The first article's CODMTX_ picks the code set: a value starting with "6" gives
                // operation 5 with characters 9 and 1, and any other value gives 105, 103 and 100.
                // A null CODMTX_ makes StartsWith throw, which the catch below logs and rethrows.
                ARTICULOS art = CCon.ObtenerElPrimerArticulo();
                short codPVC, codPVA, codOp;
                if (art.CODMTX_.StartsWith("6"))
                {
                    codOp = 5;
                    codPVC = 9;
                    codPVA = 1;
                }
                else
                {
                    codOp = 105;
                    codPVC = 103;
                    codPVA = 100;
                }
                // The receipt type comes from the entry's AFIP document code. codSI is the IVA
                // regime of the first article's unit; it becomes every item's tipoLiquidacion and
                // decides below whether head counts are sent.
                short codTipVal = CCon.GetCodComAFIP();
                UNIDADES UNI = new UNIDADES(EN) { NUMERO_ = art.UNIDAD_ };
                UNI.Validar();
                short codSI, codNO;
                codSI = UNI.REGIVA_;
                // codNO is 1 in every mode and is sent as the reason code.
                codNO = 1;

                if (Modo == ModosCAE.Testing)
                {
                    codNO = 1;
                }
                // The guide number is the entry's ASIENT_, and the DTE number is taken from the
                // header's OBSERV_ text, paired with the RENSPA held in the account's TEXTO2_.
                WSLSP.GenerarLiquidacionSolicitud datosRequest = new WSLSP.GenerarLiquidacionSolicitud
                {
                    codOperacion = codOp,
                    guia = new WSLSP.GuiaSolicitud[]
                    {
                        new WSLSP.GuiaSolicitud{
                            nroGuia = CAB.ASIENT_.ToString()
                        }
                    },
                    dte = new WSLSP.DTESolicitud[] {
                        new WSLSP.DTESolicitud{
                        nroDTE = CAB.OBSERV_,
                        nroRenspa = CTA.TEXTO2_
                        }
                    }
                };
                // The expense line is added only when DESCUE_ rounded to three decimals is
                // positive; for example, 0.0004 rounds to 0.000 and no expense is sent.
                if (Math.Round(CAB.DESCUE_, 3) > 0)
                    datosRequest.gasto = new WSLSP.GastoSolicitud[] { new WSLSP.GastoSolicitud
                    {
                        alicuotaIVA = CAB.ALICU1_,
                        alicuotaIVASpecified= true,
                        codGasto = 16,
                        importe = Math.Round(CAB.DESCUE_, 3),
                        alicuotaSpecified= false,
                        baseImponibleSpecified= false,
                        importeSpecified= true
                    } };

                // The receipt, operation and reception dates all use the header date, while the
                // slaughter date comes from FECVEN_.
                datosRequest.datosLiquidacion = new WSLSP.DatosLiquidacionSolicitud
                {
                    codMotivo = codNO,
                    fechaComprobante = CAB.FECHA_,
                    fechaOperacion = CAB.FECHA_,
                    fechaRecepcionSpecified = true,
                    fechaRecepcion = CAB.FECHA_,
                    fechaFaenaSpecified = true,
                    fechaFaena = CAB.FECVEN_
                };

                //EMISOR
                datosRequest.emisor = new WSLSP.EmisorSolicitud
                {
                    codCaracter = codPVC,
                    tipoComprobante = codTipVal,
                    puntoVenta = this.CCon.PtoVta,
                    nroComprobante = this.CCon.Numero,
                    nroRUCASpecified = false
                };
                // Follows the same RUCA rule as the poultry method, with 1011 as the value sent
                // outside Produccion.
                if (this._nroRuca != 0)
                {
                    datosRequest.emisor.nroRUCASpecified = true;
                    datosRequest.emisor.nroRUCA = Modo == ModosCAE.Produccion ? this._nroRuca : 1011;
                }

                //RECEPTOR
                datosRequest.receptor = new WSLSP.ReceptorSolicitud
                {
                    codCaracter = codPVA,
                    operador = new WSLSP.ReceptorOperadorSolicitud
                    {
                        cuit = Modo == ModosCAE.Testing ? 30160000011 :
                        (long)Comunes.FuncionesComunes.Val(CTA.CUIT_.Replace("-", "")),
                        nroRenspa = CTA.TEXTO2_
                    },
                };

                if (ConDebug)
                {
                    Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                        "{0} GenLiq: {1} {2}", DateTime.Now, CAB.COMPRO_, CAB.NROCOM_), 512);
                    HayAviso?.Invoke($"Req. GenLiq.", $"{CAB.COMPRO_}-{CAB.NROCOM_}");
                }
                Sistema SIS = new Sistema(this.EN);
                // Unlike the poultry method, this reads products per article; each row must have
                // TASA_IVA, UNIDADES, TOTAL, FAENA, CATEGO and ORDENA columns.
                ART.dt = SIS.GetProductosLiquidados(CAB.ASIENT_);
                List<WSLSP.ItemDetalleLiquidacionSolicitud> lil = new List<WSLSP.ItemDetalleLiquidacionSolicitud>();
                foreach (DataRow dr in ART.dt.Rows)
                {
                    // Each item takes its own IVA rate from TASA_IVA, its category from FAENA and
                    // its breed from CATEGO, with the troop number fixed at 1.
                    WSLSP.ItemDetalleLiquidacionSolicitud idlas = new WSLSP.ItemDetalleLiquidacionSolicitud
                    {
                        tipoLiquidacion = codSI,
                        codCorteSpecified = false,
                        alicuotaIVA = Comunes.FuncionesComunes.NNDecimal(dr["TASA_IVA"]),
                        alicuotaIVASpecified = true,
                        cantidad = Comunes.FuncionesComunes.NNInt32(dr["UNIDADES"]),
                        cuitClienteSpecified = false,
                        nroTropaSpecified = true,
                        nroTropa = 1,
                        precioRecuperoSpecified = false,
                        precioUnitario = Math.Round(Comunes.FuncionesComunes.NNDecimal(dr["TOTAL"]), 3),
                        codCategoria = Comunes.FuncionesComunes.NNInt64(dr["FAENA"]),
                        raza = new WSLSP.Raza
                        {
                            codRaza = Comunes.FuncionesComunes.NNInt16(dr["CATEGO"])
                        }
                    };
                    // Head counts from ORDENA are sent only when the unit's IVA regime is not 1.
                    if (codSI != 1)
                    {
                        idlas.cantidadCabezasSpecified = true;
                        idlas.cantidadCabezas = Comunes.FuncionesComunes.NNInt32(dr["ORDENA"]);
                    }
                    lil.Add(idlas);
                }
                datosRequest.itemDetalleLiquidacion = lil.ToArray();

                // Follows the same tax rules as the poultry method: only nonzero retentions,
                // rounded to two decimals, and null when there are none.
                var lstT = new List<WSLSP.TributoSolicitud>();
                if (CAB.RETDGR_ != decimal.Zero)
                {
                    WSLSP.TributoSolicitud t = new WSLSP.TributoSolicitud
                    {
                        codTributo = 5,
                        importe = Math.Round(CAB.RETDGR_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstT.Add(t);
                }
                if (CAB.RETGAN_ != decimal.Zero)
                {
                    WSLSP.TributoSolicitud t = new WSLSP.TributoSolicitud
                    {
                        codTributo = 3,
                        importe = Math.Round(CAB.RETGAN_, 2),
                        importeSpecified = true,
                        baseImponibleSpecified = false,
                        alicuotaSpecified = false
                    };
                    lstT.Add(t);
                }
                datosRequest.tributo = lstT.Any() ?
                    lstT.ToArray() : null;

                // Sets the same process-wide certificate callback as the poultry method.
                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;

                var appService = new WSLSP.LspPortTypeClient(
                    WSLSP.LspPortTypeClient.EndpointConfiguration.serviceEPSEngine, UrlService);

                var authRequest = new WSLSP.Auth
                {
                    cuit = CUIT,
                    token = StrTokenAut,
                    sign = StrSignAut,
                };

                #region DetRequest
                // With soloXml set, GenLiqXArt.xml is written and true is returned before any
                // service call is made.
                if (ConDebug || soloXml)
                {
                    File.WriteAllText(FuncionesComunes.LOCAL_PATH + "GenLiqXArt.xml", ReturnSerializedXml(datosRequest));
                    if (soloXml)
                        return true;
                }
                #endregion

                // Waits synchronously for the response, so the calling thread is held for the
                // whole round trip.
                WSLSP.generarLiquidacionResponse response = appService.generarLiquidacionAsync(authRequest, datosRequest).GetAwaiter().GetResult();

                WSLSP.LiquidacionDetalleRespuesta liquidacion = response.respuesta;
                #region DetResponsGenLiq
                if (ConDebug)
                {
                    File.WriteAllText(FuncionesComunes.LOCAL_PATH + "DetResponsGenLiqXArt.xml", ReturnSerializedXml(response));
                }
                #endregion
                // Uses the same success rule as the poultry method: a header with caeSpecified
                // set.
                if (liquidacion.cabecera != null && liquidacion.cabecera.caeSpecified)
                {
                    CCon.Cab.NROCAE_ = liquidacion.cabecera.cae.ToString();
                    CCon.Cab.FECCAE_ = liquidacion.cabecera.fechaVencimientoCae;
                    CCon.Cab.CAE_ID_ = Comunes.FuncionesComunes.NNInt32(liquidacion.cabecera.nroCodigoBarras);

                    if (ConDebug)
                        Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format("{0} GenLiq: {1} {2} >> {3}",
                            DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, this.CCon.Cab.NROCAE_), 512);

                    return this.CCon.Cab.Modificar();
                }
                else
                {
                    // Error text accumulates in NROCAE_ and a HayError event is raised for each
                    // error, as in the poultry method.
                    if (liquidacion.errores != null)
                    {
                        foreach (WSLSP.CodigoDescripcion item in liquidacion.errores)
                        {
                            CCon.Cab.NROCAE_ += "\n" + item.codigo + ": " + item.descripcion + "\n";
                            HayError?.Invoke(item.codigo, item.codigo + "-" + item.descripcion);
                        }
                    }
                    Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                        "{0} GenLiq: Return: {1} {2} err {3}",
                        DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, CCon.Cab.NROCAE_), 512);
                    // The exception is caught below, logged again and rethrown unchanged.
                    throw new Exception("Error al Generar CAt: " + CAB.COMPRO_ + CAB.NROCOM_ + " >> "
                        + CCon.Cab.NROCAE_ + "\n");
                }
            }
            catch (Exception ex)
            {
                Comunes.FuncionesComunes.AppendStrFile(ArchLog, string.Format(
                    "{0} GenLiq.Excep: {1} {2} {3}",
                    DateTime.Now, CAB.COMPRO_, CAB.NROCOM_, ex.Message), 512);
                throw;
            }
        }
        /// <summary>
        /// Convenience overload that discards the explanatory text.
        /// </summary>
        public bool SePuedeAjustarLSP()
        {
            string strErr = "";
            return SePuedeAjustarLSP(ref strErr);
        }

        /// <summary>
        /// Decides from the last stored settlement response in _respLsp whether an adjustment may
        /// be made, and writes the reason or a summary into text. When the response is absent,
        /// already has an adjustment or has a different CAE, the reason is appended to text. When
        /// the response has no header, text is replaced with "No se encontró la cabecera" followed
        /// by any service errors.
        /// </summary>
        public bool SePuedeAjustarLSP(ref string text)
        {
            StringBuilder sb = new StringBuilder();
            if (_respLsp == null)
            {
                text += "\nError de comunicación";
                return false;
            }
            if (_respLsp.ajuste != null)
            {
                text += "\nYa fué ajustada";
                return false;
            }
            if (_respLsp.cabecera == null)
            {
                sb.AppendLine("No se encontró la cabecera");
                if (_respLsp.errores != null)
                {
                    foreach (WSLSP.CodigoDescripcion item in _respLsp.errores)
                    {
                        sb.AppendLine(item.codigo + ")" + item.descripcion);
                    }
                }
                text = sb.ToString();
                return false;
            }
            // The CAE in the response must equal the header's NROCAE_ after both are trimmed. A
            // header whose NROCAE_ still holds appended error text cannot match.
            if (_respLsp.cabecera.cae.ToString().Trim() != this.CCon.Cab.NROCAE_.Trim())
            {
                text += "\nEl cae es distinto a la consulta: " + _respLsp.cabecera.cae.ToString().Trim();
                return false;
            }

            // On success, the point of sale, date, CAE, party names and totals are appended to
            // whatever text already held.
            text += string.Format("\n\rPtoVta Nro: {0} {1} ", _respLsp.emisor.puntoVenta, _respLsp.emisor.nroComprobante);
            text += "\n\rFecha: " + _respLsp.cabecera.fechaProcesoAFIP.ToShortDateString() + "\n";
            text += string.Format("\nCAE: {0}", _respLsp.cabecera.cae);
            text += "\nCliente Receptor: " + _respLsp.emisor.razonSocial + "\n";
            text += "\nCliente Titular: " + _respLsp.emisor.razonSocial + "\n";

            text += string.Format("\n\rTotal: $ {0}", _respLsp.resumenTotales.importeBruto);
            text += string.Format("\n\rTotal Gastos: $ {0}", _respLsp.resumenTotales.importeTotalGastos);
            text += string.Format("\n\rTotal Tributos: $ {0}", _respLsp.resumenTotales.importeTotalTributos);
            text += string.Format("\n\rTotal Neto: $ {0}", _respLsp.resumenTotales.importeTotalNeto);

            return true;
        }

        /// <summary>
        /// Convenience overload that discards the explanatory text.
        /// </summary>
        public bool SePuedeAjustarLSPAvicola()
        {
            string strErr = "";
            return SePuedeAjustarLSPAvicola(ref strErr);
        }

        /// <summary>
        /// Poultry counterpart that reads _respLspAvicola. It does not check for an existing
        /// adjustment, and when the header is absent it replaces text only if the service returned
        /// errors, otherwise leaving text unchanged.
        /// </summary>
        public bool SePuedeAjustarLSPAvicola(ref string text)
        {
            StringBuilder sb = new StringBuilder();
            if (_respLspAvicola == null)
            {
                text += "\nError de comunicación";
                return false;
            }
            if (_respLspAvicola.cabecera == null)
            {
                sb.AppendLine("No se encontró la cabecera");
                if (_respLspAvicola.errores != null)
                {
                    foreach (WSLSP.CodigoDescripcion item in _respLspAvicola.errores)
                    {
                        sb.AppendLine(item.codigo + ")" + item.descripcion);
                    }
                    text = sb.ToString();
                }
                return false;
            }
            if (_respLspAvicola.cabecera.cae.ToString().Trim() != this.CCon.Cab.NROCAE_.Trim())
            {
                text += "\nEl cae es distinto a la consulta: " + _respLspAvicola.cabecera.cae.ToString().Trim();
                return false;
            }

            text += string.Format("\n\rPtoVta Nro: {0} {1} ", _respLspAvicola.emisor.puntoVenta, _respLspAvicola.emisor.nroComprobante);
            text += "\n\rFecha: " + _respLspAvicola.cabecera.fechaProcesoAFIP.ToShortDateString() + "\n";
            text += string.Format("\nCAE: {0}", _respLspAvicola.cabecera.cae);
            text += "\nCliente Receptor: " + _respLspAvicola.emisor.razonSocial + "\n";
            text += "\nCliente Titular: " + _respLspAvicola.emisor.razonSocial + "\n";

            // This summary has no tax total, which the general version prints.
            text += string.Format("\n\rTotal: $ {0}", _respLspAvicola.resumenTotales.importeBruto);
            text += string.Format("\n\rTotal Gastos: $ {0}", _respLspAvicola.resumenTotales.importeTotalGastos);
            text += string.Format("\n\rTotal Neto: $ {0}", _respLspAvicola.resumenTotales.importeTotalNeto);

            return true;
        }

        /// <summary>
        /// Returns the fixed text "Error" without contacting the service.
        /// </summary>
        public string WSREMCARNE_ConsultaCompro(short ptoVta, int nro, short codCom)
        {
            return "Error";
        }

        /// <summary>
        /// Queries one meat remito by code, request id, emitter CUIT, document type, point of sale
        /// and number, and returns a readable report. Any exception is caught and its message
        /// becomes the return value, so callers can tell a failure from a report only by its
        /// content.
        /// </summary>
        public string WSREMCARNE_ConsultaCompro(short ptoVta, int nro, short codCom,
            long nCuitEmisor, DataTable dtArt, long idReq, long codRem)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("** Consultar Remito **");
                // The report starts with whatever text ConectoConsultas returns.
                sb.Append(ConectoConsultas());

                ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;

                var appService = new WSREMCARNE.RemCarneServicePortTypeClient(
                    WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort, UrlService);

                var authRequest = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                WSREMCARNE.consultarRemitoResponse rsp = appService.consultarRemitoAsync(authRequest,
                    codRem, idReq, nCuitEmisor, codCom, ptoVta, nro).GetAwaiter().GetResult();

                // The response is kept in _respNro and replaces any earlier one, whether or not a
                // remito came back.
                this._respNro = rsp.consultarRemitoReturn;

                #region Errores
                // Format errors, errors and observations are each rendered by AnalizarRespuesta
                // only when present, and always in that order.
                if (_respNro.arrayErroresFormato != null)
                {
                    sb.Append(AnalizarRespuesta(_respNro.arrayErroresFormato));
                }
                if (_respNro.arrayErrores != null)
                {
                    sb.Append(AnalizarRespuesta(_respNro.arrayErrores));
                }
                if (_respNro.arrayObsolmedornes != null)
                {
                    sb.Append(AnalizarRespuesta(_respNro.arrayObsolmedornes));
                }
                sb.AppendLine(string.Format("IdReq: {0}", _respNro.idReq));
                # endregion

                #region Remito
                // Without a remito, the report ends after the IdReq line and dtArt is left
                // untouched.
                if (_respNro.remito != null)
                {
                    sb.AppendLine("Remito OK ................................................");
                    // If datosEmision, viaje or vehiculo is absent, the resulting exception makes
                    // the whole call return only that exception's message.
                    sb.AppendLine(string.Format("   Remito {0} {1}", _respNro.remito.puntoEmision, _respNro.remito.datosEmision.nroRemito));
                    sb.AppendLine(string.Format("   CodRemito {0}", _respNro.remito.codRemito));
                    sb.AppendLine(string.Format("   Depositario {0}", _respNro.remito.cuitDepositario));
                    sb.AppendLine(string.Format("   Receptor {0}", _respNro.remito.cuitReceptor));
                    sb.AppendLine(string.Format("   Titular {0}", _respNro.remito.cuitTitularMercaderia));
                    sb.AppendLine(string.Format("   CAET {0}", _respNro.remito.datosEmision.codAutorizacion));
                    sb.AppendLine("   Vto.Cet " + _respNro.remito.datosEmision.fechaVencimiento.ToShortDateString());

                    sb.AppendLine("   Estado " + _respNro.remito.estado);
                    sb.AppendLine(string.Format("   Tipo Comprobante {0}", _respNro.remito.tipoComprobante));
                    sb.AppendLine(string.Format("   Tipo Movimiento {0}", _respNro.remito.tipoMovimiento));
                    sb.AppendLine(string.Format("   Tipo receptor {0}", _respNro.remito.tipoReceptor));
                    sb.AppendLine("   Viaje ...............................");
                    sb.AppendLine(string.Format("   CUIT conductor {0}", _respNro.remito.viaje.cuitConductor));
                    sb.AppendLine(string.Format("   CUIT transportista {0}", _respNro.remito.viaje.cuitTransportista));
                    sb.AppendLine("   Dominio tractor/acoplado " + _respNro.remito.viaje.vehiculo.dominioVehiculo +
                        "/" + _respNro.remito.viaje.vehiculo.dominioAcoplado);
                    sb.AppendLine(string.Format("   Distancia  Km {0}", _respNro.remito.viaje.distanciaKm));
                    sb.AppendLine("   Inicio viaje " + _respNro.remito.viaje.fechaInicioViaje.ToShortDateString());
                    sb.AppendLine("   Mercaderías............");

                    // A table passed in is Reset, which drops its earlier rows and columns, and
                    // then gets the schema below. For a null argument a new table is created, but
                    // the caller never receives it because the parameter is passed by value.
                    if (dtArt == null)
                    {
                        dtArt = new DataTable();
                    }
                    else
                    {
                        dtArt.Reset();
                    }
                    dtArt.Columns.Add("IDREQ", typeof(long));
                    dtArt.Columns.Add("PTOVTA", typeof(short));
                    dtArt.Columns.Add("NRO_REMITO", typeof(int));
                    dtArt.Columns.Add("CODREMI", typeof(long));
                    dtArt.Columns.Add("COD_CORTE", typeof(string));
                    dtArt.Columns.Add("DESCRI", typeof(string));
                    dtArt.Columns.Add("UNIDADES", typeof(decimal));
                    dtArt.Columns.Add("KILOS", typeof(decimal));

                    // Adds one row per goods item; the description comes from the local cut table
                    // for the product code, falling back to "Otro" when Validar fails.
                    foreach (WSREMCARNE.MercaderiaType item in _respNro.remito.arrayMercaderias)
                    {
                        sb.AppendLine(string.Format("      {0} u.{1} kl{2}",
                            item.codTipoProd, item.unidades, item.kilos));
                        DataRow dr = dtArt.NewRow();
                        AFIP_CORTES_REMITOS CRM = new AFIP_CORTES_REMITOS(this.EN) { CODIGO_ = item.codTipoProd };
                        dr["IDREQ"] = _respNro.idReq;
                        dr["PTOVTA"] = _respNro.remito.puntoEmision;
                        dr["NRO_REMITO"] = _respNro.remito.datosEmision.nroRemito;
                        dr["CODREMI"] = _respNro.remito.codRemito;
                        dr["COD_CORTE"] = item.codTipoProd;
                        dr["DESCRI"] = CRM.Validar() ? CRM.DESCRI_ : "Otro";
                        dr["UNIDADES"] = item.unidades;
                        dr["KILOS"] = item.kilos;
                        dtArt.Rows.Add(dr);
                    }
                }
                #endregion
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Forwards to the full overload with a null final argument.
        /// </summary>
        public string WSREMCARNE_ConsultaEmitidos(short ptoVta, short codCom, DateTime desde, DateTime hasta, int nroPag, string estado)
        {
            return WSREMCARNE_ConsultaEmitidos(ptoVta, codCom, desde, hasta, nroPag, estado, null);
        }
        /// <summary>
        /// Defaults estado to "Anulado" and passes null as the final argument.
        /// </summary>
        public string WSREMCARNE_ConsultaEmitidos(short ptoVta, short codCom, DateTime desde, DateTime hasta, int nroPag)
        {
            return WSREMCARNE_ConsultaEmitidos(ptoVta, codCom, desde, hasta, nroPag, "Anulado", null);
        }
        /// <summary>
        /// Defaults to page 1 with estado "Anulado" and a null final argument.
        /// </summary>
        public string WSREMCARNE_ConsultaEmitidos(short ptoVta, short codCom, DateTime desde, DateTime hasta)
        {
            return WSREMCARNE_ConsultaEmitidos(ptoVta, codCom, desde, hasta, 1, "Anulado", null);
        }
    }
}
