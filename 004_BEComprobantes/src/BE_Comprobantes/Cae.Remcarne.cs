/*
 * Runs the remito operations of a remote web service and turns their replies into log text, table
 * rows or saved records. Each query method follows the same path: it starts a StringBuilder log,
 * appends the result of ConectoConsultas, sets the process-wide certificate callback, builds a
 * client for UrlService and sends an AuthRequestType made from StrTokenAut, StrSignAut and CUIT.
 * Each waits on its async call with GetAwaiter().GetResult() and returns the log, or only the
 * exception message if anything throws. WSREMCARNE_GenerarRemito instead builds a full RemitoType
 * from the current document in CNoC and sends it. If the remito is approved it writes the
 * authorization back to CNoC.Cab and saves it; otherwise it raises HayError, logs and throws.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using System.IO;
using static Comunes.FuncionesComunes;

namespace BE_Comprobantes
{
    public partial class Cae : ICAE
    {
        /// <summary>
        /// Rutina que se encarga de listar los REMITOS CARNE EMITIDOS
        /// </summary>
        public string WSREMCARNE_ConsultaEmitidos(short ptoVta, short codCom, DateTime desde, DateTime hasta, int nroPag, string estado, DataTable dtRem)
        {
            // Any failure inside, whether network, narrowing or a null reply, comes back as just
            // ex.Message, so the log built so far is lost, and a table passed in may be left reset
            // or partly filled.
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine("Consultar Remitos Emitidos.");

                // ConectoConsultas runs before the client and credentials are built below, and its
                // returned text becomes the second part of the log.
                msgLog.Append(ConectoConsultas());

                // ServerCertificateValidationCallback is a static property, so this assignment
                // applies to every connection in the process that uses ServicePointManager, not
                // only this client; every method in this file sets it again before connecting.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                // A new client is built on each call, using the RemCarneServicePort configuration
                // with its address replaced by UrlService.
                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                // The same three credentials go with every operation in this file;
                // cuitRepresentada is always the CUIT property, whatever CUIT is being queried.
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };
                // desde and hasta are sent unchanged, including any time-of-day part they carry.
                var fechas = new WSREMCARNE.RangoFechasType
                {
                    fechaDesde = desde,
                    fechaHasta = hasta
                };
                // nroPag is narrowed with Convert.ToInt16, which throws OverflowException above
                // 32767 or below -32768; the catch then returns that message. estado goes through
                // as the raw string.
                var r = ws.consultarRemitosEmisorAsync(authReq, fechas, ptoVta, codCom, estado, Convert.ToInt16(nroPag)).GetAwaiter().GetResult();
                var respuesta = r.consultarRemitosReturn;

                // Format errors and service errors are only logged; they do not stop processing,
                // so a reply that carries both errors and remitos still fills the table.
                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayErrores != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErrores));
                }

                // Reset clears the caller's rows, columns and constraints so the schema can be
                // rebuilt from scratch. A null argument gets a new local table that the caller
                // never sees, because dtRem is passed by value.
                if (dtRem == null)
                    dtRem = new DataTable();
                else
                    dtRem.Reset();

                // Eight columns are created with types long, short, int, long, string, short, long
                // and DateTime, in that order; the DataRow indexer converts each value later
                // assigned to the column's type and throws if it cannot.
                dtRem.Columns.Add(b.dl.꾆꿠(), typeof(long));
                dtRem.Columns.Add(b.dl.꾆꾕(), typeof(short));
                dtRem.Columns.Add(b.dl.꾔꾬(), typeof(int));
                dtRem.Columns.Add(b.dl.꾆꾥(), typeof(long));
                dtRem.Columns.Add(b.dl.꾆꾿(), typeof(string));
                dtRem.Columns.Add(b.dl.꾆꾁(), typeof(short));
                dtRem.Columns.Add(b.dl.꾆꿊(), typeof(long));
                dtRem.Columns.Add(b.dl.꿏꽼(), typeof(DateTime));

                // A null arrayRemitos leaves the table with its columns but no rows, and the log
                // says there is no data.
                if (respuesta.arrayRemitos != null)
                {
                    // Example: for three remitos the log gets the count line and a separator, then
                    // eight lines for each remito, each block ending in its own separator.
                    msgLog.AppendLine(string.Format("Cantidad de registros = {0}", respuesta.arrayRemitos.Length));
                    msgLog.AppendLine("------------- ");

                    foreach (var remito in respuesta.arrayRemitos)
                    {
                        msgLog.AppendLine(string.Format("Id Origen = {0}", remito.idReq));
                        msgLog.AppendLine(string.Format("Pto Venta = {0} Nro = {1}", remito.puntoEmision, remito.nroRemito));
                        msgLog.AppendLine(string.Format("Codigo = {0}", remito.codRemito));
                        msgLog.AppendLine("Estado Remito = " + remito.estadoActual);
                        msgLog.AppendLine(string.Format("Tipo Comprobante= {0}", remito.tipoComprobante));
                        msgLog.AppendLine(string.Format("Cuit Emisor = {0}", remito.cuitEmisor));
                        // ToShortDateString follows the current culture, so the date format in the
                        // log depends on the machine's settings.
                        msgLog.AppendLine("Fecha = " + remito.fechaOper.ToShortDateString());
                        msgLog.AppendLine("------------- ");

                        // Each remito becomes one row. The indexers look columns up by name, so a
                        // name that is not among the columns added above throws ArgumentException.
                        var row = dtRem.NewRow();
                        row[b.dl.꾆꾲()] = remito.idReq;
                        row[b.dl.꾆꾼()] = remito.puntoEmision;
                        row[b.dl.꾢꿜()] = remito.nroRemito;
                        row[b.dl.꾆꽨()] = remito.codRemito;
                        row[b.dl.꾆꽽()] = remito.estadoActual;
                        row[b.dl.꽫꿂()] = remito.tipoComprobante;
                        row[b.dl.꾆꾜()] = remito.cuitEmisor;
                        row[b.dl.꾉꾫()] = remito.fechaOper;
                        // Rows keep the order the service sent. No key is set, so repeated idReq
                        // values stay as separate rows.
                        dtRem.Rows.Add(row);
                    }
                }
                else
                {
                    msgLog.AppendLine("No existen datos.");
                }
                // Only the readable log is returned; the data reaches the caller through dtRem,
                // and only when a table was passed in.
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de listar los REMITOS RECIBIDOS
        /// </summary>
        public string WSREMCARNE_ConsultaRecibidos(long cuitEmisor, DateTime desde, DateTime hasta, int nroPag, int estado)
        {
            // Null for the table means the rows are built and thrown away, and only the log comes
            // back.
            return WSREMCARNE_ConsultaRecibidos(cuitEmisor, desde, hasta, nroPag, estado, null);
        }

        public string WSREMCARNE_ConsultaRecibidos(long cuitEmisor, DateTime desde, DateTime hasta, int nroPag)
        {
            // estado defaults to 3, which the full overload casts to EstadoRecepcionSimpleType.
            return WSREMCARNE_ConsultaRecibidos(cuitEmisor, desde, hasta, nroPag, 3, null);
        }

        public string WSREMCARNE_ConsultaRecibidos(long cuitEmisor, DateTime desde, DateTime hasta)
        {
            // Queries the first page with estado 3 and no table.
            return WSREMCARNE_ConsultaRecibidos(cuitEmisor, desde, hasta, 1, 3, null);
        }

        /// <summary>
        /// Rutina que se encarga de listar los REMITOS RECIBIDOS
        /// </summary>
        public string WSREMCARNE_ConsultaRecibidos(long cuitEmisor, DateTime desde, DateTime hasta, int nroPag, int estado, DataTable dtRem)
        {
            // As in the emitted query, any exception collapses to its message, and the partial log
            // is dropped.
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine("Consultar Remitos Recibidos.");
                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };
                var fechas = new WSREMCARNE.RangoFechasType
                {
                    fechaDesde = desde,
                    fechaHasta = hasta
                };
                // The int estado is cast straight to EstadoRecepcionSimpleType, and C# permits
                // that cast for any int with no check here that it names a member. cuitEmisor
                // filters by sender, and nroPag is narrowed to short as before.
                var r = ws.consultarRemitosReceptorAsync(authReq, (WSREMCARNE.EstadoRecepcionSimpleType)estado, cuitEmisor, fechas, Convert.ToInt16(nroPag)).GetAwaiter().GetResult();
                var respuesta = r.consultarRemitosReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayErrores != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErrores));
                }

                // The schema matches the emitted query column for column, so both tables can be
                // read the same way.
                if (dtRem == null)
                    dtRem = new DataTable();
                else
                    dtRem.Reset();
                dtRem.Columns.Add(b.dl.꾆꿠(), typeof(long));
                dtRem.Columns.Add(b.dl.꾆꾕(), typeof(short));
                dtRem.Columns.Add(b.dl.꾔꾬(), typeof(int));
                dtRem.Columns.Add(b.dl.꾆꾥(), typeof(long));
                dtRem.Columns.Add(b.dl.꾆꾿(), typeof(string));
                dtRem.Columns.Add(b.dl.꾆꾁(), typeof(short));
                dtRem.Columns.Add(b.dl.꾆꿊(), typeof(long));
                dtRem.Columns.Add(b.dl.꿏꽼(), typeof(DateTime));

                if (respuesta.arrayRemitos != null)
                {
                    msgLog.AppendLine(string.Format("Cantidad de registros = {0}", respuesta.arrayRemitos.Length));
                    msgLog.AppendLine("------------- ");

                    foreach (var remito in respuesta.arrayRemitos)
                    {
                        msgLog.AppendLine(string.Format("Id Origen = {0}", remito.idReq));
                        msgLog.AppendLine(string.Format("Pto Venta = {0} Nro = {1}", remito.puntoEmision, remito.nroRemito));
                        msgLog.AppendLine(string.Format("Codigo = {0}", remito.codRemito));
                        msgLog.AppendLine("Estado Remito = " + remito.estadoActual);
                        msgLog.AppendLine(string.Format("Tipo Comprobante= {0}", remito.tipoComprobante));
                        msgLog.AppendLine(string.Format("Cuit Emisor = {0}", remito.cuitEmisor));
                        msgLog.AppendLine("Fecha = " + remito.fechaOper.ToShortDateString());
                        msgLog.AppendLine("------------- ");

                        var row = dtRem.NewRow();
                        row[b.dl.꾆꾲()] = remito.idReq;
                        // These assignments come in a different order from the emitted query; the
                        // order has no effect because each one is made by column name.
                        row[b.dl.꽫꿂()] = remito.tipoComprobante;
                        row[b.dl.꾆꾼()] = remito.puntoEmision;
                        row[b.dl.꾢꿜()] = remito.nroRemito;
                        row[b.dl.꾆꽨()] = remito.codRemito;
                        row[b.dl.꾆꽽()] = remito.estadoActual;
                        row[b.dl.꾆꾜()] = remito.cuitEmisor;
                        row[b.dl.꾉꾫()] = remito.fechaOper;
                        dtRem.Rows.Add(row);
                    }
                }
                else
                {
                    msgLog.AppendLine("No existen datos");
                }

                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Fetches the last remito emitted for a point of sale and document code and logs it. The
        /// reply is kept in the field _respNro, so it outlives the call, and the number is placed
        /// in UltimoNroConsultado.
        /// </summary>
        public string WSREMCARNE_ConsultarUltimo(int ptovta, short codcom)
        {
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(b.dl.꿄꾄());

                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };
                // Zero means "use the current document": codcom falls back to CNoC.GetCodComAFIP()
                // and ptovta to CNoC.PtoVta. Each is checked on its own, so
                // WSREMCARNE_ConsultarUltimo(0, 91) queries point of sale CNoC.PtoVta with code
                // 91.
                if (codcom == 0)
                    codcom = CNoC.GetCodComAFIP();
                if (ptovta == 0)
                    ptovta = (int)CNoC.PtoVta;

                var respSrv = ws.consultarUltimoRemitoEmitidoAsync(authReq, codcom, ptovta).GetAwaiter().GetResult();
                // The reply overwrites _respNro even when it carries only errors.
                _respNro = respSrv.consultarUltimoRemitoReturn;

                if (_respNro.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(_respNro.arrayErroresFormato));
                }

                if (_respNro.arrayErrores != null)
                {
                    msgLog.Append(AnalizarRespuesta(_respNro.arrayErrores));
                }

                // This reply also carries arrayObsolmedornes, which is logged the same way as the
                // two error lists.
                if (_respNro.arrayObsolmedornes != null)
                {
                    msgLog.Append(AnalizarRespuesta(_respNro.arrayObsolmedornes));
                }

                msgLog.AppendLine(string.Format("Id Origen = {0}", _respNro.idReq));
                // UltimoNroConsultado changes only when a remito comes back. With no remito it
                // keeps its earlier value, while any exception sets it to 0.
                if (_respNro.remito != null)
                {
                    msgLog.AppendLine(string.Format("Cod Autorizacion = {0}", _respNro.remito.codRemito));
                    // datosEmision is read without a null check. If it is null, the exception goes
                    // to the catch, which zeroes UltimoNroConsultado.
                    msgLog.AppendLine(string.Format("Pto Venta = {0} - Nro. Comprobante = {1}", _respNro.remito.puntoEmision, _respNro.remito.datosEmision.nroRemito));
                    UltimoNroConsultado = _respNro.remito.datosEmision.nroRemito;
                }
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                // Zeroing here means that after a failed call, readers of UltimoNroConsultado see
                // 0 rather than a stale number.
                UltimoNroConsultado = 0;
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de generar el REMITO CARNE
        /// </summary>
        public bool WSREMCARNE_GenerarRemito()
        {
            // On approval the method returns the result of CNoC.Cab.Modificar(). Every other
            // outcome throws after HayError and the log file have been fed, so callers must catch.
            try
            {
                // The transport, driver and vehicle are loaded by the numbers on CNoC.MovTran.
                // Each must pass Validar, or the remito is refused before any request is built or
                // sent.
                var TRA_ = new TRANSPORTES(EN) { CUENTA_ = CNoC.MovTran.NUMTRA_ };
                var CHO_ = new CHOFERES(EN) { NUMERO_ = CNoC.MovTran.NUMCHO_ };
                var VEH_ = new VEHICULOS(EN) { NUMERO_ = CNoC.MovTran.NUMVEH_ };

                if (!TRA_.Validar()) throw new Exception(b.dl.꿄꾾());
                if (!CHO_.Validar()) throw new Exception(b.dl.꿄꿆());
                if (!VEH_.Validar()) throw new Exception(b.dl.꿄꽪());

                var remitoType = new WSREMCARNE.RemitoType
                {
                    tipoComprobante = CNoC.GetCodComAFIP(),
                };

                // The transport name is upper-cased and searched for a fixed substring. A match
                // marks the movement as TERCEROS and replaces the transport's CUIT with the
                // customer's, and that CUIT later becomes cuitTransportista.
                if (TRA_.NOMBRE_.ToUpper().Contains(b.dl.꿄꽦()))
                {
                    remitoType.tipoMovimiento = WSREMCARNE.TipoMovimientoSimpleType.TERCEROS;
                    TRA_.CUIT_ = CNoC.Cuenta.CUIT_;
                }
                else
                {
                    remitoType.tipoMovimiento = WSREMCARNE.TipoMovimientoSimpleType.PROPIOS;
                }

                // Both categories come from the EN.PH record keyed by a fixed text joined with
                // CNoC.Codigo: if Setear finds it, NUMER1_ and NUMER2_ are used, otherwise 5 and
                // 9. Each Specified flag must be true, or the XML serializer leaves the optional
                // value out.
                remitoType.categoriaEmisor = EN.PH.Setear(b.dl.꿄꾶() + CNoC.Codigo) ? NNInt16(EN.PH.NUMER1_) : (short)5;
                remitoType.categoriaEmisorSpecified = true; remitoType.puntoEmision = (int)CNoC.PtoVta;
                remitoType.puntoEmisionSpecified = true; remitoType.categoriaReceptor = EN.PH.Setear(b.dl.꿄꾶() + CNoC.Codigo) ? NNInt16(EN.PH.NUMER2_) : (short)9;
                remitoType.categoriaReceptorSpecified = true;

                // If the customer's CUIT differs from the company's, the receiver is typed CUIT
                // and its number is sent after Replace strips a separator and NNInt64 parses it.
                // The test compares raw strings, so one CUIT written with and without separators
                // counts as different.
                if (CNoC.Cuenta.CUIT_ != EN.Empresa.CUIT_)
                {
                    remitoType.tipoReceptor = WSREMCARNE.TipoReceptorSimpleType.CUIT;
                    remitoType.cuitReceptor = NNInt64(CNoC.Cuenta.CUIT_.Replace(b.dl.꾌(), b.dl.꽻()));
                    remitoType.cuitReceptorSpecified = true;
                }
                else
                {
                    remitoType.tipoReceptor = WSREMCARNE.TipoReceptorSimpleType.PROPIO;
                }
                remitoType.tipoReceptorSpecified = true;

                // Only PROPIOS movements send a destination: the CODAFI_ of the movement's
                // domicile, or 0 when there is none or it fails Validar. TERCEROS clears the flag,
                // so codDomDestino is left out.
                if (remitoType.tipoMovimiento == WSREMCARNE.TipoMovimientoSimpleType.PROPIOS)
                {
                    short nDom = 0;
                    if (CNoC.MovDomicilio.DOMICI_ > 0)
                    {
                        var dom = new DOMICILIOS(EN) { NUMERO_ = CNoC.MovDomicilio.DOMICI_ };
                        if (dom.Validar())
                            nDom = dom.CODAFI_;
                    }
                    remitoType.codDomDestino = nDom;
                    remitoType.codDomDestinoSpecified = true;
                }
                else
                {
                    remitoType.codDomDestinoSpecified = false;
                }

                // The variable names cross their types: viaje holds the VehiculoType with the
                // tractor and trailer plates, and vehiculo holds the ViajeType.
                var viaje = new WSREMCARNE.VehiculoType
                {
                    dominioVehiculo = VEH_.PATCHA_,
                    dominioAcoplado = VEH_.PATALO_
                };

                // The driver's DNI fills cuitConductor through the same strip-and-parse step.
                // distanciaKm is always 1, and the trip start is CNoC.Cab.FECHA_.
                var vehiculo = new WSREMCARNE.ViajeType
                {
                    cuitTransportista = NNInt64(TRA_.CUIT_.Replace(b.dl.꾌(), b.dl.꽻())),
                    cuitConductor = NNInt64(CHO_.DNI_.Replace(b.dl.꾌(), b.dl.꽻())),
                    fechaInicioViaje = CNoC.Cab.FECHA_,
                    vehiculo = viaje,
                    distanciaKm = 1
                };
                remitoType.viaje = vehiculo;

                // Products are read by CNoC.Cab.NUMINT_. The array is sized to the row count, so
                // index i - 1 fills it exactly, and an empty table sends an empty array.
                var dt = new Sistema(EN).GetProductosRemitados(CNoC.Cab.NUMINT_);
                var ArrayMercaderias = new WSREMCARNE.MercaderiaType[dt.Rows.Count];

                // TipProd is TEXTO1_ of the same EN.PH record when that record exists and the text
                // is not empty; otherwise it is a fixed default list.
                var TipProd = EN.PH.Setear(b.dl.꿄꾶() + CNoC.Codigo) && !string.IsNullOrEmpty(EN.PH.TEXTO1_) ? EN.PH.TEXTO1_ : b.dl.꿄꿇();

                // i starts at 1 because it serves both as the item order sent to the service and
                // as the position shown in error messages.
                int i = 1;
                foreach (DataRow dr in dt.Rows)
                {
                    var prod = new WSREMCARNE.MercaderiaType();
                    // Each product code must contain a fixed substring, or the whole remito fails
                    // with an exception that names the code and its 1-based position; nothing is
                    // sent.
                    var cod = NNString(dr[b.dl.꿄꾠()]);
                    if (!cod.Contains(b.dl.꾢꿉()))
                        throw new Exception(string.Format(b.dl.꿄꾽(), cod, i));

                    prod.orden = i;
                    prod.codTipoProd = cod;

                    // The type number is the text before the first dot, parsed with NNInt32; for
                    // code 12.345, t is 12.
                    var t = NNInt32(cod.Split('.')[0]);

                    // The match compares whole numbers in the configured list. Matching types
                    // report kilos with a fixed tropa of 1, and all others report units.
                    if (Array.Exists(System.Text.RegularExpressions.Regex.Split(TipProd, @"\D+"), s => s.Length > 0 && NNInt32(s) == t))
                    {
                        // Example: TipProd "3, 12;40" splits on runs of non-digits into 3, 12 and
                        // 40, so t = 12 takes this branch and t = 1 does not; the empty piece
                        // produced by a leading separator is skipped by the Length test.
                        prod.tropa = 1;
                        prod.tropaSpecified = true;
                        // The same quantity column feeds either kilos or unidades, never both, and
                        // the Specified flags decide which one is serialized.
                        prod.kilos = NNDecimal(dr[b.dl.꾢꿀()]);
                        prod.kilosSpecified = true;
                    }
                    else
                    {
                        prod.unidades = NNDecimal(dr[b.dl.꾢꿀()]);
                        prod.unidadesSpecified = true;
                    }
                    ArrayMercaderias[i - 1] = prod;
                    i++;
                }
                remitoType.arrayMercaderias = ArrayMercaderias;

                // This method does not call ConectoConsultas; it only sets the callback again and
                // builds its own client.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                if (ConDebug) //siá esta en modo debug geneará un log de lo que le envía y lo que le devuelve
                {
                    // The inspector is attached before the first call, and the request is written
                    // to a file under LOCAL_PATH before sending, so it is on disk even if the call
                    // fails.
                    ws.Endpoint.EndpointBehaviors.Add(new MessageInspector());
                    File.WriteAllText(LOCAL_PATH + b.dl.꽳꽧(), ReturnSerializedXml(remitoType));
                }

                // CNoC.Cab.NUMINT_ is passed as the second argument, the same value used above to
                // read the products.
                var respuesta = ws.generarRemitoAsync(authReq, CNoC.Cab.NUMINT_, remitoType).GetAwaiter().GetResult();
                var Remitoret = respuesta.generarRemitoReturn;

                // The reply file is written only when the call returned; an exception skips it.
                if (ConDebug)
                    File.WriteAllText(LOCAL_PATH + b.dl.꽳꿎(), ReturnSerializedXml(respuesta));

                //SEGUN EL RESULTADO DEL PEDIDO SERÁ SI DEVUELVE O NO LOS VALORES NECESARIOS EN OTRO CASO GENERARÁ UNA EXCEPCION
                if (Remitoret.resultado == WSREMCARNE.ResultadoSimpleType.A)
                {
                    // On approval the authorization code goes to NRODES_ and the expiry date to
                    // FECVEN_, and OBSERV_ keeps its old text followed by the remito number and
                    // code. Then the QR is attached with argument 3, and the saved header's result
                    // becomes the return value.
                    CNoC.Cab.NRODES_ = Remitoret.datosEmision.codAutorizacion.ToString();
                    CNoC.Cab.FECVEN_ = Remitoret.datosEmision.fechaVencimiento;
                    CNoC.Cab.OBSERV_ = string.Format("{0}, REMITO {1} - CAE= {2}", CNoC.Cab.OBSERV_, Remitoret.datosEmision.nroRemito, Remitoret.codRemito);

                    if (ConDebug)
                    {
                        // The line ends in CRLF and formats DateTime.Now with the current culture;
                        // 512 is passed to AppendStrFile as given.
                        FuncionesComunes.AppendStrFile(ArchLog, string.Format("{0}: {1}-{2}-{3}\r\n", DateTime.Now, CNoC.Cab.COMPRO_, CNoC.Cab.NROCOM_, CNoC.Cab.NRODES_), 512);
                    }

                    CNoC.AgregarImagen(Remitoret.qr, 3);

                    return CNoC.Cab.Modificar();
                }
                else
                {
                    // On rejection all three lists are folded into NRODES_, with each entry added
                    // after the existing text, and each entry also raises HayError. Format errors
                    // pass codigo as it is, while the other two pass codigo.ToString().
                    if (Remitoret.arrayErroresFormato != null)
                    {
                        foreach (var err in Remitoret.arrayErroresFormato)
                        {
                            CNoC.Cab.NRODES_ = string.Concat(CNoC.Cab.NRODES_, b.dl.꿄꾈(), err.codigo, b.dl.꿄꾝(), err.descripcion, b.dl.꾊꾇());
                            HayError?.Invoke(err.codigo, string.Concat(err.codigo, b.dl.꾌(), err.descripcion));
                        }
                    }

                    if (Remitoret.arrayErrores != null)
                    {
                        foreach (var err in Remitoret.arrayErrores)
                        {
                            CNoC.Cab.NRODES_ = string.Format(b.dl.꿄꿓(), CNoC.Cab.NRODES_, err.codigo, err.descripcion);
                            HayError?.Invoke(err.codigo.ToString(), string.Format(b.dl.꿃꾨(), err.codigo, err.descripcion));
                        }
                    }

                    if (Remitoret.arrayObsolmedornes != null)
                    {
                        foreach (var err in Remitoret.arrayObsolmedornes)
                        {
                            CNoC.Cab.NRODES_ = string.Format(b.dl.꿄꿓(), CNoC.Cab.NRODES_, err.codigo, err.descripcion);
                            HayError?.Invoke(err.codigo.ToString(), string.Format(b.dl.꿃꾨(), err.codigo, err.descripcion));
                        }
                    }

                    // After the lists, one log line records the whole NRODES_, and the thrown
                    // message carries the document type, number and the same text; the catch below
                    // logs and raises HayError once more, so a rejection is logged twice.
                    FuncionesComunes.AppendStrFile(ArchLog, string.Format("{0}: {1}-{2}: {3}", DateTime.Now, CNoC.Cab.COMPRO_, CNoC.Cab.NROCOM_, CNoC.Cab.NRODES_), 512);
                    throw new Exception(b.dl.꽳꿚() + CNoC.Cab.COMPRO_ + CNoC.Cab.NROCOM_ + b.dl.꽳꾺() + CNoC.Cab.NRODES_ + b.dl.꾊꾇());
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, including the rejection thrown above: HayError gets a
                // fixed code and the message, a line is logged, and throw rethrows the same
                // exception with its stack trace.
                HayError?.Invoke(b.dl.꽳꿜(), ex.Message);
                FuncionesComunes.AppendStrFile(ArchLog, string.Format(b.dl.꿄꽯(), DateTime.Now, CNoC.Cab.COMPRO_, CNoC.Cab.NROCOM_, ex.Message), 512);
                throw;
            }
        }

        /// <summary>
        /// Lists the emitter categories; only the format errors and the category list are passed to
        /// AnalizarRespuesta, and the method has no arrayErrores check.
        /// </summary>
        public string WSREMCARNE_GetCategoriaEmisor()
        {
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(b.dl.꿄꾨());

                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                // The reply field is named consultarCategoriasEmisorReturn although the operation
                // is consultarTiposCategoriaEmisor; both names are used as the client exposes
                // them.
                var r = ws.consultarTiposCategoriaEmisorAsync(authReq).GetAwaiter().GetResult();
                var respuesta = r.consultarCategoriasEmisorReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                // A null category list adds nothing, so an empty reply returns just the heading
                // and the ConectoConsultas text.
                if (respuesta.arrayCategoriasEmisor != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayCategoriasEmisor));
                }
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de listar las CATEGORIAS DE RECEPTOR
        /// </summary>
        public string WSREMCARNE_GetCategoriaReceptor()
        {
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(b.dl.꿄꿖());
                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                // The same pattern as the emitter categories, but against the receiver operation,
                // with the same two checks.
                var r = ws.consultarTiposCategoriaReceptorAsync(authReq).GetAwaiter().GetResult();
                var respuesta = r.consultarCategoriasReceptorReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayCategoriasReceptor != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayCategoriasReceptor));
                }
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de listar todos los DOMICILIOS
        /// que posee la empresa. Estos datos que devuelve la AFIP es necesario
        /// para generar un REMITO CARNE especificando el domicilio de entrega.
        /// </summary>
        public string WSREMCARNE_GetDomicilios(long nCuit = 0)
        {
            try
            {
                // A zero nCuit means the represented CUIT, so the default argument queries the
                // company's own domiciles. Any other value asks about that CUIT while still
                // authenticating as CUIT.
                if (nCuit == 0) nCuit = CUIT;
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(string.Format(b.dl.꿄꾧(), nCuit));

                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                // Unlike the category and state queries, this reply also has arrayErrores, which
                // is logged between the format errors and the domiciles.
                var r = ws.consultarCodigosDomicilioAsync(authReq, nCuit).GetAwaiter().GetResult();
                var respuesta = r.consultarCodigosDomicilioReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayErrores != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErrores));
                }

                if (respuesta.arrayDomicilios != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayDomicilios));
                }

                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de listar todos los ESTADOS de un remito
        /// que se puede consultar en los servicios
        /// </summary>
        public string WSREMCARNE_GetEstados()
        {
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(b.dl.꿄꽴());

                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                var r = ws.consultarTiposEstadoAsync(authReq).GetAwaiter().GetResult();
                var respuesta = r.consultarTiposEstadoReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayTiposEstado != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayTiposEstado));
                }
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Rutina que se encarga de listar todos los GRUPOS que tiene el carne
        /// </summary>
        public string WSREMCARNE_GetGruposCarne()
        {
            try
            {
                var msgLog = new System.Text.StringBuilder();
                msgLog.AppendLine(b.dl.꿄꽰());

                msgLog.Append(ConectoConsultas());

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    ValidarCertificado;

                var ws = new WSREMCARNE.RemCarneServicePortTypeClient(WSREMCARNE.RemCarneServicePortTypeClient.EndpointConfiguration.RemCarneServicePort,
                    UrlService);
                var authReq = new WSREMCARNE.AuthRequestType
                {
                    token = StrTokenAut,
                    sign = StrSignAut,
                    cuitRepresentada = CUIT
                };

                // For each group one more call fetches its types, so a reply of n groups makes n +
                // 1 calls on the same client and credentials.
                var r = ws.consultarGruposCarneAsync(authReq).GetAwaiter().GetResult();
                var respuesta = r.consultarGruposCarneReturn;

                if (respuesta.arrayErroresFormato != null)
                {
                    msgLog.Append(AnalizarRespuesta(respuesta.arrayErroresFormato));
                }

                if (respuesta.arrayGruposCarne != null)
                {
                    foreach (var gc in respuesta.arrayGruposCarne)
                    {
                        msgLog.AppendLine(gc.codigo + b.dl.꾌() + gc.descripcion);
                        // These nested errors are written line by line here instead of through
                        // AnalizarRespuesta, so their layout differs from the top-level errors.
                        var r2 = ws.consultarTiposCarneAsync(authReq, gc.codigo).GetAwaiter().GetResult();
                        var respuesta2 = r2.consultarTiposCarneReturn;
                        if (respuesta2.arrayErroresFormato != null)
                        {
                            foreach (var err in respuesta2.arrayErroresFormato)
                            {
                                msgLog.AppendLine(b.dl.꿄꾚() + err.codigo + b.dl.꾌() + err.descripcion);
                            }
                        }

                        if (respuesta2.arrayErrores != null)
                        {
                            foreach (var err in respuesta2.arrayErrores)
                            {
                                msgLog.AppendLine(string.Format(b.dl.꿄꿘(), err.codigo, err.descripcion));
                            }
                        }

                        if (respuesta2.arrayTiposCarne != null)
                        {
                            foreach (var tipo in respuesta2.arrayTiposCarne)
                            {
                                msgLog.AppendLine(b.dl.꿄꾚() + tipo.codigo + b.dl.꾌() + tipo.descripcion);
                                // Each type is upserted into AFIP_CORTES_REMITOS by code: Validar
                                // chooses between Modificar and Agregar, and in both cases only
                                // DESCRI_ is set from the service. The results of Modificar and
                                // Agregar are not checked.
                                var acm = new AFIP_CORTES_REMITOS(EN) { CODIGO_ = tipo.codigo };
                                if (acm.Validar())
                                {
                                    acm.DESCRI_ = tipo.descripcion;
                                    acm.Modificar();
                                }
                                else
                                {
                                    acm.DESCRI_ = tipo.descripcion;
                                    acm.Agregar();
                                }
                            }
                        }
                    }
                }
                // Types saved before a failure stay saved, but the catch returns only the message,
                // and the log built up to that point is lost.
                return msgLog.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
