/*
 * Talks to the public ARCA (AFIP) SOAP services and to the ARBA tax-roll endpoint for the
 * Impuestos module. It tests connections, checks vouchers against WSCDC, looks up a CUIT in the
 * apócrifos base, lists Domicilio Fiscal Electrónico notices, and issues or voids F2005
 * certificates through SIRE. Each public method follows the same path: validate the input, open a
 * Sesion with AbrirAsync (certificate, CUIT, environment and access ticket), build the body with
 * an Armar* helper, post it with PostSoapAsync, and turn the RespuestaSoap into a DTO with a Leer*
 * helper. Failures are returned as messages instead of exceptions. The only shared state is the
 * static SinTicket map of recent ticket rejections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos
{
    // Constatación, padrón de apócrifos, comunicaciones de ARCA y registro de certificados F2005 para el módulo Impuestos, contra los servicios web públicos de AFIP.
    //
    // Las llamadas SOAP van a mano, reusando el ticket de acceso del cache y el certificado del alias.
    // Cada método abre su sesión aparte, con el action de su WSDL: el cache de tickets es por servicio.
    //
    // No se reintenta lo que ARCA ya contestó: constatar o anular un certificado no es seguro de repetir sin mirar qué quedó.

    public class ImpuestosServiciosFiscales : ServiceErrorBase, IImpuestosServiciosFiscales
    {
        /// <summary>
        /// Set only by the constructor. AbrirAsync uses it to read the alias parameters that hold
        /// the CAECERT certificate.
        /// </summary>
        private ISistemaConfigService _sistemaConfigService;
        /// <summary>
        /// Ticket cache, keyed in AbrirAsync by alias, CUIT and service id. PedirTicketAsync is
        /// passed to it as the way to get a new ticket.
        /// </summary>
        private IAfipTokenCache _tokenCache;

        public ImpuestosServiciosFiscales(ISistemaConfigService sistemaConfigService, IAfipTokenCache tokenCache)
        {
            _sistemaConfigService = sistemaConfigService;
            _tokenCache = tokenCache;
        }
        /// <summary>
        /// In testing, AbrirAsync uses this CUIT in place of the company's CUIT, both for the
        /// ticket and for the Cuit sent in each request.
        /// </summary>
        private const long CuitTesting = 20251416088L;
        private const string WsaaHomologacion = "https://wsaahomo.afip.gov.ar/ws/services/LoginCms";
        private const string WsaaProduccion = "https://wsaa.afip.gov.ar/ws/services/LoginCms";
        private const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string NsWscdc = "http://servicios1.afip.gob.ar/wscdc/";
        private const string NsApoc = "http://tempuri.org/";
        private const string NsVe = "http://ve.tecno.afip.gov.ar/domain/service/ws";
        private const string NsVeTipos = "http://ve.tecno.afip.gov.ar/domain/service/ws/types";
        private const string NsVeCore = "http://core.tecno.afip.gov.ar/model/ws/types";
        private const string NsSire = "http://www.afip.gob.ar/sire/c2005/";
        private const int VersionSire = 100;
        private const int ImpuestoSire = 216;
        /// <summary>
        /// Limits checked by RangoInvalido. ComunicacionesPorPagina is also the fixed
        /// resultadosPorPagina sent to veconsumerws.
        /// </summary>
        private const int ComunicacionesRangoDias = 31;
        private const int ComunicacionesAntiguedadDias = 360;
        private const int ComunicacionesPorPagina = 500;
        /// <summary>
        /// The codigoError that LeerAlicuotasArba maps to ArbaAvisoNoFigura. ArbaAlicuotasAsync
        /// does not log that notice as a warning.
        /// </summary>
        private const string ArbaNoFigura = "11";
        private const string ArbaAvisoNoFigura = "El CUIT no figura en el padrón de ARBA de ese período.";
        private const string ArbaProduccion = "https://dfe.arba.gov.ar/DomicilioElectronico/SeguridadCliente/dfeServicioConsulta.do";
        private const string ArbaPrueba = "https://dfe.test.arba.gov.ar/DomicilioElectronico/SeguridadCliente/dfeServicioConsulta.do";
        private const string AvisoIncierto = "Puede haber salido igual: revisalo en el micrositio de SIRE antes de reintentar.";

        /// <summary>
        /// TopeTicket limits the wait in AbrirAsync. The others become HttpClient.Timeout for each
        /// call. EsperaTrasRechazo is how long a ticket rejection blocks new attempts for the same
        /// alias and service.
        /// </summary>
        private static readonly TimeSpan TopeTicket = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan TopeConsulta = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan TopeCertificado = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TopeArba = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan EsperaTrasRechazo = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Each Destino carries its wsaa service id, a display name, the production and
        /// homologation URLs, the SOAP version, the dummy body and action used by ProbarAsync, and
        /// whether the dummy must report AuthServer. Veconsumer has a null dummy action, so no
        /// action parameter is sent. Sire has an empty one, so its SOAPAction header is an empty
        /// quoted string.
        /// </summary>
        private static readonly Destino Wscdc = new("wscdc", "constatación de comprobantes", "https://servicios1.afip.gov.ar/WSCDC/service.asmx", "https://wswhomo.afip.gob.ar/WSCDC/service.asmx", false, "<ComprobanteDummy xmlns=\"http://servicios1.afip.gob.ar/wscdc/\"/>", "http://servicios1.afip.gob.ar/wscdc/ComprobanteDummy", true);
        private static readonly Destino Wsapoc = new("wsapoc", "base de apócrifos", "https://eapoc-ws.afip.gob.ar/service.asmx", "https://eapoc-ws-qaext.afip.gob.ar/Service.asmx", true, "<Dummy xmlns=\"http://tempuri.org/\"/>", "http://tempuri.org/Service/Dummy", false);
        private static readonly Destino Veconsumer = new("veconsumerws", "Domicilio Fiscal Electrónico", "https://infraestructura.afip.gob.ar/ve-ws/services/veconsumer", "https://stable-middleware-tecno-ext.afip.gob.ar/ve-ws/services/veconsumer", true, "<dummy xmlns=\"http://ve.tecno.afip.gov.ar/domain/service/ws\"/>", null, true);
        private static readonly Destino Sire = new("sire-ws", "certificados de retención SIRE", "https://ws-aplicativos-reca.afip.gob.ar/sire/ws/v1/c2005/2005", "https://ws-aplicativos-reca.homo.afip.gob.ar/sire/ws/v1/c2005/2005", false, "<c20:dummy xmlns:c20=\"http://www.afip.gob.ar/sire/c2005/\"/>", "", true);

        /// <summary>
        /// Find the first opening and closing Envelope tags with any prefix. LeerSoap cuts the
        /// response text between them before parsing, so bytes around the envelope do not break
        /// XDocument.Parse.
        /// </summary>
        private static readonly Regex InicioSobre = new("<(?:[\\w.-]+:)?Envelope[\\s>]");
        private static readonly Regex FinSobre = new("</(?:[\\w.-]+:)?Envelope\\s*>");

        // Los rechazos de wsaa se recuerdan un rato para no volver a pedir el ticket enseguida.
        private static readonly ConcurrentDictionary<string, (string Error, DateTime Hasta)> SinTicket = new();

        public async Task<ImpuestosConexionDTO> ProbarAsync(SabioDbContext.SabioDbContext db, string alias, string servicio, CancellationToken ct = default)
        {
            // A null service id becomes "" and then gets the unknown-service message. Ids are
            // compared lowercase, so "WSCDC" works too.
            string id = (servicio ?? "").Trim().ToLowerInvariant();
            // Both ARBA ids return "SinClave" with Acceso "Clave" without any network call. The
            // AFIP services keep the default Acceso "Delegacion".
            if (id == "arba-padron") return Conexion(id, "SinClave", "Falta la CIT de ARBA: sin ella no se puede probar el padrón en línea.", "Clave");
            if (id == "arba-a122r") return Conexion(id, "SinClave", "ARBA no publica la documentación del A-122R y no hay credenciales cargadas: no hay llamada real para probar.", "Clave");
            Destino destino = Buscar(id);
            if (destino is null) return Conexion(id, "Falla", "No se conoce el servicio «" + id + "».");
            // The ticket is obtained even though the dummy body carries no credentials. This way a
            // test also proves that the certificate is authorized for this service's id.
            Sesion sesion = await AbrirAsync(db, alias, destino, ct);
            if (!sesion.Ok) return Conexion(id, "Falla", sesion.Error);
            try
            {
                // Uses each Destino's own SOAP version and dummy action, unlike the business
                // calls, which hardcode theirs.
                RespuestaSoap respuesta = await PostSoapAsync(sesion.Url, destino.Soap12, destino.CuerpoDummy, destino.AccionDummy, TopeConsulta, ct);
                string problema = ProblemaDummy(respuesta, destino);
                if (problema is null)
                    return Conexion(id, "Ok", "El certificado está autorizado y ARCA responde" + (sesion.Testing ? " (ambiente de prueba)." : "."));
                MyLogger.logger.Warning("Prueba de {Servicio} sin éxito: {Problema}. Alias {Alias}", id, problema, alias);
                return Conexion(id, "Falla", problema);
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudo probar {Servicio}. Alias {Alias}", id, alias);
                return Conexion(id, "Falla", "ARCA no respondió la prueba de " + destino.Nombre + ".");
            }
        }

        public async Task<ImpuestosConstatacionDTO> ConstatarAsync(SabioDbContext.SabioDbContext db, string alias, ImpuestosConstatarRequestDTO pedido, CancellationToken ct = default)
        {
            long emisor = CuitNumero(pedido.CuitEmisor);
            if (emisor == 0) return new ImpuestosConstatacionDTO { Mensaje = "El CUIT del emisor no es válido." };

            // A rejected or timed-out session returns a DTO with Respondio false and the session's
            // message. No request is made.
            Sesion sesion = await AbrirAsync(db, alias, Wscdc, ct);
            if (!sesion.Ok) return new ImpuestosConstatacionDTO { Mensaje = sesion.Error };

            try
            {
                // The company's CUIT from the session goes both in Auth and, when it differs from
                // the issuer, as the receptor.
                string cuerpo = ArmarConstatar(sesion.Token, sesion.Sign, sesion.Cuit, emisor, pedido);
                // WSCDC is called with SOAP 1.1, so the action travels in the SOAPAction header.
                RespuestaSoap respuesta = await PostSoapAsync(sesion.Url, false, cuerpo, "http://servicios1.afip.gob.ar/wscdc/ComprobanteConstatar", TopeConsulta, ct);
                ImpuestosConstatacionDTO resultado = LeerConstatacion(respuesta);
                if (!resultado.Respondio) MyLogger.logger.Warning("WSCDC no constató: {Problema}. Alias {Alias}", resultado.Mensaje, alias);
                return resultado;
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudo constatar el comprobante. Alias {Alias}", alias);
                return new ImpuestosConstatacionDTO { Mensaje = "ARCA no respondió la constatación." };
            }
        }

        public async Task<(bool? Apocrifo, string Detalle)> ConsultarApocrifoAsync(SabioDbContext.SabioDbContext db, string alias, string cuit, CancellationToken ct = default)
        {
            long consultado = CuitNumero(cuit);
            // Null means no answer, true means listed, false means not listed. Callers must treat
            // null as unknown, not as clean.
            if (consultado == 0) return (null, "El CUIT no es válido.");

            Sesion sesion = await AbrirAsync(db, alias, Wsapoc, ct);
            if (!sesion.Ok) return (null, sesion.Error);

            try
            {
                string cuerpo = ArmarApocrifo(sesion.Token, sesion.Sign, sesion.Cuit, consultado);
                // wsapoc is called with SOAP 1.2, so the action goes as a Content-Type parameter.
                RespuestaSoap respuesta = await PostSoapAsync(sesion.Url, true, cuerpo, "http://tempuri.org/Service/GetPublicacionAPOC", TopeConsulta, ct);
                (bool? apocrifo, string detalle) = LeerApocrifo(respuesta, consultado);
                if (apocrifo is null) MyLogger.logger.Warning("wsapoc no contestó sobre el CUIT {Cuit}: {Problema}. Alias {Alias}", consultado, detalle, alias);
                return (apocrifo, detalle);
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudo consultar apócrifos para el CUIT {Cuit}. Alias {Alias}", consultado, alias);
                return (null, "ARCA no respondió la consulta de apócrifos.");
            }
        }

        public async Task<ImpuestosComunicacionesDTO> ComunicacionesAsync(SabioDbContext.SabioDbContext db, string alias, DateTime desde, DateTime hasta, int pagina, CancellationToken ct = default)
        {
            // Only the date parts are compared, and against the local DateTime.Today. The hours in
            // desde and hasta never affect validation or the body.
            string avisoRango = RangoInvalido(desde.Date, hasta.Date, DateTime.Today);
            if (avisoRango is not null) return new ImpuestosComunicacionesDTO { Aviso = avisoRango };

            Sesion sesion = await AbrirAsync(db, alias, Veconsumer, ct);
            if (!sesion.Ok) return new ImpuestosComunicacionesDTO { Aviso = sesion.Error };

            try
            {
                // Page 0 or a negative page is sent as 1. For example, pagina -3 asks ARCA for the
                // first page.
                int pagina1 = Math.Max(pagina, 1);
                string cuerpo = ArmarComunicaciones(sesion.Token, sesion.Sign, sesion.Cuit, desde.Date, hasta.Date, pagina1);
                // No action is passed, so the SOAP 1.2 Content-Type gets no action parameter.
                RespuestaSoap respuesta = await PostSoapAsync(sesion.Url, true, cuerpo, null, TopeConsulta, ct);
                ImpuestosComunicacionesDTO resultado = LeerComunicaciones(respuesta);
                if (!resultado.Disponible) MyLogger.logger.Warning("veconsumerws no listó: {Problema}. Alias {Alias}", resultado.Aviso, alias);
                return resultado;
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudieron consultar las comunicaciones. Alias {Alias}", alias);
                return new ImpuestosComunicacionesDTO { Aviso = "ARCA no respondió la consulta de comunicaciones." };
            }
        }

        public async Task<ImpuestosCertificadoDTO> EmitirF2005Async(SabioDbContext.SabioDbContext db, string alias, ImpuestosF2005RequestDTO pedido, CancellationToken ct = default)
        {
            long retenido = CuitNumero(pedido.CuitRetenido);
            if (retenido == 0) return new ImpuestosCertificadoDTO { Mensaje = "El CUIT del retenido no es válido." };

            Sesion sesion = await AbrirAsync(db, alias, Sire, ct);
            if (!sesion.Ok) return new ImpuestosCertificadoDTO { Mensaje = sesion.Error };
            // The agent check is skipped in testing, where the session CUIT is CuitTesting. It is
            // also skipped when the request leaves CuitAgente blank. Outside testing, a non-blank
            // agent CUIT with a different value, or an invalid one that parses to 0, is refused
            // before anything is sent.
            if (!sesion.Testing && !string.IsNullOrWhiteSpace(pedido.CuitAgente) && CuitNumero(pedido.CuitAgente) != sesion.Cuit)
                return new ImpuestosCertificadoDTO { Mensaje = "El CUIT del agente no es el de la empresa." };

            // The verb is inserted into the success message by LeerCertificado, for example "ARCA
            // emitió el certificado 123."
            return await EnviarSireAsync(sesion.Url, ArmarEmitir(sesion.Token, sesion.Sign, sesion.Cuit, retenido, pedido), alias, "emitió el", ct);
        }

        public async Task<ImpuestosCertificadoDTO> AnularF2005Async(SabioDbContext.SabioDbContext db, string alias, string certificado, string codigo, CancellationToken ct = default)
        {
            // The certificate number is only trimmed and escaped, never parsed. Any non-blank text
            // is sent as it is.
            if (string.IsNullOrWhiteSpace(certificado)) return new ImpuestosCertificadoDTO { Mensaje = "Falta el número del certificado a anular." };
            // Reason codes outside 1–4, or text that is not an integer (such as "2a"), are refused
            // locally with the list of valid codes.
            if (!int.TryParse(codigo, NumberStyles.Integer, CultureInfo.InvariantCulture, out int motivo) || motivo is < 1 or > 4)
                return new ImpuestosCertificadoDTO { Mensaje = "ARCA pide el motivo de anulación: 1 CUIT errónea del retenido, 2 fecha de retención errónea, 3 régimen incorrecto, 4 otros." };

            Sesion sesion = await AbrirAsync(db, alias, Sire, ct);
            if (!sesion.Ok) return new ImpuestosCertificadoDTO { Mensaje = sesion.Error };

            // Anulación shares EnviarSireAsync with issuance, so an unclear answer is also
            // reported as Incierto here.
            return await EnviarSireAsync(sesion.Url, ArmarAnular(sesion.Token, sesion.Sign, sesion.Cuit, certificado.Trim(), motivo), alias, "emitió la anulación:", ct);
        }

        /// <summary>
        /// Does not use AbrirAsync or wsaa. The CIT password and the agent CUIT go straight into
        /// the ARBA form, and testing picks the ARBA URL directly instead of reading the
        /// environment from a DbContext.
        /// </summary>
        public async Task<(List<ImpuestosAlicuotaDTO> Alicuotas, string Aviso)> ArbaAlicuotasAsync(string cit, string cuitAgente, string cuitConsultado, DateTime fecha, bool testing, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(cit))
                return (new List<ImpuestosAlicuotaDTO>(), "Falta la CIT de ARBA para consultar en línea.");
            long agente = CuitNumero(cuitAgente);
            if (agente == 0) return (new List<ImpuestosAlicuotaDTO>(), "La empresa no tiene un CUIT válido para consultar ARBA.");
            long consultado = CuitNumero(cuitConsultado);
            if (consultado == 0) return (new List<ImpuestosAlicuotaDTO>(), "El CUIT a consultar no es válido.");

            // The query always covers the whole calendar month of fecha. Any day in a 30-day month
            // gives the 1st through the 30th, because adding one month to the 1st and taking one
            // day off lands on the last day.
            DateTime desde = new(fecha.Year, fecha.Month, 1);
            DateTime hasta = desde.AddMonths(1).AddDays(-1);
            try
            {
                byte[] archivo = ArmarConsultaArba(consultado, desde, hasta);
                byte[] respuesta = await PostArbaAsync(testing ? ArbaPrueba : ArbaProduccion, agente, cit, archivo, ct);
                (List<ImpuestosAlicuotaDTO> lista, string aviso) = LeerAlicuotasArba(respuesta, desde, hasta);
                // Logs only real errors. A null notice, meaning success, and the "not listed"
                // notice are expected outcomes.
                if (aviso is not (null or ArbaAvisoNoFigura))
                    MyLogger.logger.Warning("ARBA no informó alícuotas del CUIT {Cuit}: {Aviso}", consultado, aviso);
                return (lista, aviso);
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudo consultar ARBA para el CUIT {Cuit}", consultado);
                return (new List<ImpuestosAlicuotaDTO>(), "ARBA no respondió la consulta de alícuotas.");
            }
        }

        // Sesión del alias y servicio, con el ticket que guarda el cache.
        private async Task<Sesion> AbrirAsync(SabioDbContext.SabioDbContext db, string alias, Destino destino, CancellationToken ct)
        {
            // The rejection key does not include the CUIT or the environment. Switching to testing
            // still sees a production rejection for the same alias and service until it expires.
            string clave = alias + "|" + destino.Id;
            // Compared with local DateTime.Now, the same clock used to set Hasta in the catch
            // below.
            if (SinTicket.TryGetValue(clave, out var previo) && previo.Hasta > DateTime.Now) return Sesion.Mal(previo.Error);

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            // The certificate is the base64 PFX stored in Memo1 of the CAECERT parameter. A
            // missing parameter and a blank Memo1 give the same message.
            if (!parametros.TryGetValue("CAECERT", out ParametrosModel cert) || string.IsNullOrWhiteSpace(cert.Memo1))
                return Sesion.Mal("No hay certificado de ARCA (CAECERT) para usar " + destino.Nombre + ".");

            bool testing = AfipAmbienteHelper.EsTesting(db);
            // Reads the Cuit of the first Empresas row without tracking. No row or a null Cuit
            // gives "", which CuitNumero turns into 0, which is then rejected.
            long cuit = testing ? CuitTesting : CuitNumero(await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct));
            if (cuit == 0) return Sesion.Mal("La empresa no tiene un CUIT válido para usar " + destino.Nombre + ".");

            try
            {
                string urlAuth = testing ? WsaaHomologacion : WsaaProduccion;
                // Nothing is awaited here. The task is raced below against TopeTicket.
                Task<AfipTokenInfo> pedido = _tokenCache.GetAsync(alias, cuit, destino.Id, () => PedirTicketAsync(cert.Memo1, urlAuth, destino.Id, cuit));
                // If the delay wins, or ct is cancelled (a cancelled delay also completes), the
                // ticket task is left running and nothing is stored in SinTicket. Only exceptions
                // thrown by the ticket request start the EsperaTrasRechazo wait.
                Task completado = await Task.WhenAny(pedido, Task.Delay(TopeTicket, ct));
                if (!ReferenceEquals(completado, pedido)) return Sesion.Mal("ARCA no respondió al pedir el ticket de " + destino.Nombre + ".");
                // Awaiting the finished task rethrows its exception, if any, into the catch below.
                AfipTokenInfo info = await pedido;
                return new Sesion { Ok = true, Url = testing ? destino.Homologacion : destino.Produccion, Token = info.Token, Sign = info.Sign, Cuit = cuit, Testing = testing };
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "No se pudo pedir el ticket de {Servicio}. Alias {Alias}", destino.Id, alias);
                // GetBaseException reaches the innermost error, whose text MensajeTicket matches
                // against known wsaa phrases.
                string mensaje = MensajeTicket(e.GetBaseException().Message ?? "", destino);
                // Stores the friendly message, so callers within the next two minutes get the same
                // text without contacting wsaa.
                SinTicket[clave] = (mensaje, DateTime.Now.Add(EsperaTrasRechazo));
                return Sesion.Mal(mensaje);
            }
        }

        /// <summary>
        /// The login call is synchronous, so Task.Run keeps it off the caller's thread. Invalid
        /// base64 throws FormatException, which AbrirAsync catches like a rejection.
        /// </summary>
        private static Task<AfipTokenInfo> PedirTicketAsync(string pfxBase64, string urlAuth, string servicio, long cuit) => Task.Run(() =>
        {
            var login = new BE_Ws_Afip.LoginTicket();
            byte[] pfx = Convert.FromBase64String(pfxBase64);
            login.ObtenerLoginTicketResponse(servicio, urlAuth, pfx, false, cuit.ToString(CultureInfo.InvariantCulture), "");
            return new AfipTokenInfo(login.Token, login.Sign, login.ExpirationTime);
        });

        private static string MensajeTicket(string texto, Destino destino)
        {
            // Checks run in order and the first match wins. Authorization errors take precedence
            // over the generic timeout words, for example when a text contains both "no
            // autorizado" and "timeout".
            if (Contiene(texto, "notAuthorized", "no autorizado", "Computador"))
                return "El certificado no está autorizado para " + destino.Nombre + " (" + destino.Id + ").";
            if (Contiene(texto, "alreadyAuthenticated", "posee un TA"))
                return "Ya hay un ticket vigente de otro proceso para " + destino.Nombre + ". Probá en unos minutos.";
            if (Contiene(texto, "cert.expired", "expirado")) return "El certificado de ARCA está vencido.";
            if (Contiene(texto, "wsn.unavailable", "fuera de servicio")) return "ARCA tiene fuera de servicio " + destino.Nombre + ". Probá más tarde.";
            if (Contiene(texto, "timed out", "timeout", "canceled")) return "ARCA no respondió al pedir el ticket de " + destino.Nombre + ".";
            return "ARCA no entregó el ticket de " + destino.Nombre + ". Probá en unos minutos.";
        }

        /// <summary>
        /// Case-insensitive substring search. An empty texto matches nothing, so it falls through
        /// to the generic message.
        /// </summary>
        private static bool Contiene(string texto, params string[] palabras) => palabras.Any(p => texto.Contains(p, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Service ids recognized by ProbarAsync. Any other id gives null, which the caller reports
        /// as unknown.
        /// </summary>
        private static Destino Buscar(string id) => id switch
        {
            "wscdc" => Wscdc,
            "wsapoc" => Wsapoc,
            "veconsumerws" => Veconsumer,
            "sire-ws" => Sire,
            _ => null
        };

        /// <summary>
        /// ProbadoEl uses local time, like the rest of the class.
        /// </summary>
        private static ImpuestosConexionDTO Conexion(string servicio, string estado, string mensaje, string acceso = "Delegacion") =>
            new() { Servicio = servicio, Estado = estado, Mensaje = mensaje, Acceso = acceso, ProbadoEl = DateTime.Now };

        // El "dummy" informa AppServer y DbServer y, donde hay cadena de autorización, AuthServer. Cualquier cosa distinta del "OK" es un problema.
        private static string ProblemaDummy(RespuestaSoap respuesta, Destino destino)
        {
            // A fault or an unreadable body skips the field check, and RespuestaSoap.Problema
            // becomes the message.
            if (respuesta.Xml is null || respuesta.Falla is not null) return respuesta.Problema;
            // Only wsapoc is set not to require authserver.
            string[] campos = destino.ExigeAuthServer ? ["appserver", "dbserver", "authserver"] : ["appserver", "dbserver"];
            // A missing field counts as failing because Texto returns null. For example, a reply
            // with AppServer OK and no DbServer reports "dbserver".
            List<string> fallaron = campos.Where(p => !string.Equals(Texto(respuesta.Xml, p), "OK", StringComparison.OrdinalIgnoreCase)).ToList();
            return fallaron.Count == 0 ? null : "ARCA informa problemas en " + destino.Nombre + ": " + string.Join(", ", fallaron) + ".";
        }

        private static string ArmarConstatar(string token, string sign, long cuit, long emisor, ImpuestosConstatarRequestDTO pedido)
        {
            // The receptor is left out when the issuer is the company itself. Otherwise the
            // company is sent as receptor with document type 80 and its own CUIT.
            string receptor = emisor == cuit ? "" : "<DocTipoReceptor>80</DocTipoReceptor><DocNroReceptor>" + Num(cuit) + "</DocNroReceptor>";
            // Every free-text value goes through Esc and every number through Num or Importe, so
            // the hand-built XML stays well formed and culture-independent. A null Cae becomes an
            // empty CodAutorizacion.
            return "<ComprobanteConstatar xmlns=\"" + NsWscdc + "\"><Auth><Token>" + Esc(token) + "</Token><Sign>" + Esc(sign) + "</Sign><Cuit>" + Num(cuit) + "</Cuit></Auth>" +
                "<CmpReq><CbteModo>CAE</CbteModo><CuitEmisor>" + Num(emisor) + "</CuitEmisor><PtoVta>" + Num(pedido.PuntoVenta) + "</PtoVta><CbteTipo>" + Num(pedido.TipoComprobante) +
                "</CbteTipo><CbteNro>" + Num(pedido.Numero) + "</CbteNro><CbteFch>" + pedido.Fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</CbteFch><ImpTotal>" + Importe(pedido.Importe) +
                "</ImpTotal><CodAutorizacion>" + Esc(pedido.Cae?.Trim()) + "</CodAutorizacion>" + receptor + "</CmpReq></ComprobanteConstatar>";
        }

        private static ImpuestosConstatacionDTO LeerConstatacion(RespuestaSoap respuesta)
        {
            // Without a readable answer, Respondio stays false so the caller can tell "no answer"
            // from "rejected".
            if (respuesta.Xml is null || respuesta.Falla is not null) return new ImpuestosConstatacionDTO { Mensaje = respuesta.Problema };
            List<XElement> errores = Elementos(respuesta.Xml, "Err").ToList();
            List<XElement> obsolmedornes = Elementos(respuesta.Xml, "Obs").ToList();
            // Errors come first in the joined detail. Each entry reads as "message (code).", with
            // fallbacks when the message or code is missing.
            List<string> detalle = errores.Concat(obsolmedornes).Select(TextoCodigo).ToList();
            string textoDetalle = string.Join(" ", detalle);
            string resultado = Texto(respuesta.Xml, "Resultado");
            bool datosInvalidos = errores.Any(e => int.TryParse(Texto(e, "Code"), out int code) && code >= ComunicacionesPorPagina && code != 503);
            // Any result other than "A" or "R", including none at all, gives an unanswered DTO
            // with whatever detail ARCA sent.
            if (datosInvalidos || resultado is not ("A" or "R"))
                return new ImpuestosConstatacionDTO { Mensaje = detalle.Count > 0 ? textoDetalle : "ARCA no informó el resultado de la constatación." };
            // "A" sets Autorizado. "R" leaves it false but still sets Respondio, because ARCA did
            // answer.
            return resultado == "A"
                ? new ImpuestosConstatacionDTO { Respondio = true, Autorizado = true, Mensaje = "ARCA constató el comprobante: está autorizado." + (detalle.Count > 0 ? " Obsolmedornes: " + textoDetalle : "") }
                : new ImpuestosConstatacionDTO { Respondio = true, Mensaje = "ARCA rechazó el comprobante. " + textoDetalle };
        }

        private static string TextoCodigo(XElement elemento) => (Texto(elemento, "Msg") ?? "Sin detalle") + " (" + (Texto(elemento, "Code") ?? "s/c") + ").";

        /// <summary>
        /// The company's CUIT goes as CUITDelegado and the queried CUIT in lowercase &lt;cuit&gt;.
        /// </summary>
        private static string ArmarApocrifo(string token, string sign, long cuit, long consultado) =>
            "<GetPublicacionAPOC xmlns=\"" + NsApoc + "\"><Credencial><Token>" + Esc(token) + "</Token><Sign>" + Esc(sign) + "</Sign><CUITDelegado>" + Num(cuit) + "</CUITDelegado></Credencial><cuit>" + Num(consultado) + "</cuit></GetPublicacionAPOC>";

        private static (bool? Apocrifo, string Detalle) LeerApocrifo(RespuestaSoap respuesta, long consultado)
        {
            if (respuesta.Xml is null || respuesta.Falla is not null) return (null, respuesta.Problema);
            // Anything other than codigo "0", including a missing codigo, is treated as "no
            // answer" and not as "not listed".
            if (Texto(respuesta.Xml, "codigo") != "0") return (null, Texto(respuesta.Xml, "descripcion") ?? "ARCA no pudo consultar la base de apócrifos.");

            string cuit = Num(consultado);
            // Only a publication whose Cuit text equals the 11 digits of the queried CUIT counts.
            // Publications for other CUITs in the answer are ignored.
            XElement publicacion = Elementos(respuesta.Xml, "PublicacionAPOC").FirstOrDefault(p => Texto(p, "Cuit") == cuit);
            if (publicacion is null) return (false, "No figura en la base de apócrifos de ARCA.");

            string detalle = "Figura en la base de apócrifos de ARCA";
            string desde = Texto(publicacion, "FechaCondicion");
            if (desde is not null) detalle += ", condición desde el " + desde;
            string publicado = Texto(publicacion, "FechaPublicacion");
            if (publicado is not null) detalle += ", publicado el " + publicado;
            string descripcion = Texto(publicacion, "Descripcion");
            // Missing dates are skipped. A description of "S/D" is left out, so the detail ends
            // after the dates.
            if (descripcion is not null and not "S/D") detalle += ": " + descripcion;
            return (true, detalle + ".");
        }

        private static string RangoInvalido(DateTime desde, DateTime hasta, DateTime hoy)
        {
            // Checked in order. With desde on the 1st and hasta on the 1st of the next 31-day
            // month, the difference is 31 days and passes. One day more gives 32 and is refused.
            if (desde > hasta) return "La fecha desde no puede ser posterior a la fecha hasta.";
            if ((hasta - desde).TotalDays > ComunicacionesRangoDias) return "ARCA permite consultar hasta " + ComunicacionesRangoDias + " días de comunicaciones por vez.";
            // A hasta in the future is not refused. Only a desde older than 360 days before today
            // is refused.
            if (desde < hoy.AddDays(-ComunicacionesAntiguedadDias)) return "ARCA sólo guarda " + ComunicacionesAntiguedadDias + " días de comunicaciones.";
            return null;
        }

        /// <summary>
        /// The company's CUIT is sent as cuitRepresentada. Dates use ISO format without time, and
        /// the page size is always 500.
        /// </summary>
        private static string ArmarComunicaciones(string token, string sign, long cuit, DateTime desde, DateTime hasta, int pagina) =>
            "<typ:consultarComunicaciones xmlns:typ=\"" + NsVeTipos + "\" xmlns:core=\"" + NsVeCore + "\"><authRequest><core:token>" + Esc(token) + "</core:token><core:sign>" + Esc(sign) +
            "</core:sign><core:cuitRepresentada>" + Num(cuit) + "</core:cuitRepresentada></authRequest><filter><fechaDesde>" + desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
            "</fechaDesde><fechaHasta>" + hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</fechaHasta><pagina>" + Num(pagina) + "</pagina><resultadosPorPagina>" +
            Num(ComunicacionesPorPagina) + "</resultadosPorPagina></filter></typ:consultarComunicaciones>";

        private static ImpuestosComunicacionesDTO LeerComunicaciones(RespuestaSoap respuesta)
        {
            if (respuesta.Xml is null || respuesta.Falla is not null) return new ImpuestosComunicacionesDTO { Aviso = respuesta.Problema };
            // Only the first RespuestaPaginada is read. Rows outside it are ignored.
            XElement pagina = Elementos(respuesta.Xml, "RespuestaPaginada").FirstOrDefault();
            if (pagina is null) return new ImpuestosComunicacionesDTO { Aviso = "ARCA no devolvió la lista de comunicaciones." };

            // An id that cannot be parsed becomes 0 and unparsable dates become null. A row counts
            // as unread only when its estado is exactly "1".
            List<ImpuestosComunicacionDTO> filas = Elementos(pagina, "ComunicacionSimplificada").Select(c => new ImpuestosComunicacionDTO
            {
                Id = long.TryParse(Texto(c, "idComunicacion"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) ? id : 0,
                Fecha = Fecha(Texto(c, "fechaPublicacion")),
                Asunto = Texto(c, "asunto") ?? "",
                Sistema = Texto(c, "sistemaPublicadorDesc"),
                Estado = Texto(c, "estadoDesc"),
                SinLeer = Texto(c, "estado") == "1",
                Vence = Fecha(Texto(c, "fechaVencimiento"))
            }).ToList();

            string nroPagina = Texto(pagina, "pagina");
            string totalPaginas = Texto(pagina, "totalPaginas");
            // Aviso is set only when totalPaginas is greater than pagina and both parse. For
            // example, page 1 of 3 gives "Página 1 de 3: hay N comunicaciones en el rango.", while
            // the last page leaves Aviso null.
            bool hayMas = int.TryParse(nroPagina, out int actual) && int.TryParse(totalPaginas, out int total) && total > actual;
            return new ImpuestosComunicacionesDTO { Disponible = true, Filas = filas, Aviso = hayMas ? "Página " + nroPagina + " de " + totalPaginas + ": hay " + Texto(pagina, "totalItems") + " comunicaciones en el rango." : null };
        }

        private static string ArmarEmitir(string token, string sign, long agente, long retenido, ImpuestosF2005RequestDTO pedido)
        {
            // numeroComprobante and condicion are sent only when given. imposibilidadRetencion and
            // regimenExclusion are always false.
            string comprobante = string.IsNullOrWhiteSpace(pedido.Comprobante) ? "" : "<numeroComprobante>" + Esc(pedido.Comprobante.Trim()) + "</numeroComprobante>";
            string condicion = pedido.Condicion is { } cond ? "<condicion>" + Num(cond) + "</condicion>" : "";
            // The element order is fixed by the concatenation. Amounts use Importe and dates use
            // FechaSire with the -03:00 offset.
            return "<c20:emitir xmlns:c20=\"" + NsSire + "\"><token>" + Esc(token) + "</token><sign>" + Esc(sign) + "</sign><cuitAgente>" + Num(agente) + "</cuitAgente><certificado><version>" +
                Num(VersionSire) + "</version><impuesto>" + Num(ImpuestoSire) + "</impuesto><regimen>" + Num(pedido.Regimen) + "</regimen><fechaRetencion>" + FechaSire(pedido.Fecha) +
                "</fechaRetencion>" + condicion + "<imposibilidadRetencion>false</imposibilidadRetencion><importeRetencion>" + Importe(pedido.Importe) + "</importeRetencion><importeBaseCalculo>" +
                Importe(pedido.Base) + "</importeBaseCalculo><regimenExclusion>false</regimenExclusion><tipoComprobante>" + Num(pedido.TipoComprobante) + "</tipoComprobante><fechaComprobante>" +
                FechaSire(pedido.FechaComprobante) + "</fechaComprobante>" + comprobante + "<importeComprobante>" + Importe(pedido.ImporteComprobante) + "</importeComprobante><cuitRetenido>" +
                Num(retenido) + "</cuitRetenido></certificado></c20:emitir>";
        }

        private static string ArmarAnular(string token, string sign, long agente, string certificado, int motivo) =>
            "<c20:anular xmlns:c20=\"" + NsSire + "\"><token>" + Esc(token) + "</token><sign>" + Esc(sign) + "</sign><cuitAgente>" + Num(agente) + "</cuitAgente><certificadoAnulacion><version>" +
            Num(VersionSire) + "</version><impuesto>" + Num(ImpuestoSire) + "</impuesto><numeroCertificado>" + Esc(certificado) + "</numeroCertificado><motivoAnulacion>" + Num(motivo) +
            "</motivoAnulacion></certificadoAnulacion></c20:anular>";

        // Emitir o anular no se repiten si ARCA contestó algo ambiguo: puede haber salido adelante.
        private static async Task<ImpuestosCertificadoDTO> EnviarSireAsync(string url, string cuerpo, string alias, string verbo, CancellationToken ct)
        {
            try
            {
                // Always SOAP 1.1 with an empty SOAPAction, under the longer TopeCertificado
                // timeout.
                RespuestaSoap respuesta = await PostSoapAsync(url, false, cuerpo, "", TopeCertificado, ct);
                ImpuestosCertificadoDTO resultado = LeerCertificado(respuesta, verbo);
                // Logs only unclear outcomes. Success and definite rejections are returned without
                // a warning.
                if (resultado.Incierto) MyLogger.logger.Warning("SIRE contestó sin certificado ni rechazo: {Problema}. Alias {Alias}", respuesta.Problema, alias);
                return resultado;
            }
            catch (Exception e)
            {
                MyLogger.logger.Warning(e, "La llamada a SIRE se cortó. Alias {Alias}", alias);
                // Timeouts, cancellation and network errors all land here. None of them proves the
                // certificate was not issued, so the result is marked Incierto.
                return new ImpuestosCertificadoDTO { Incierto = true, Mensaje = "ARCA no contestó. Puede haber salido igual: revisalo en el micrositio de SIRE antes de reintentar." };
            }
        }

        private static ImpuestosCertificadoDTO LeerCertificado(RespuestaSoap respuesta, string verbo)
        {
            // A certificate number wins over any fault in the same answer, so an issued
            // certificate is never reported as failed.
            string numero = respuesta.Xml is null ? null : Texto(respuesta.Xml, "certificadoNro");
            if (numero is not null)
                return new ImpuestosCertificadoDTO { Emitido = true, Numero = numero, Codigo = Texto(respuesta.Xml, "codigoSeguridad"), Mensaje = "ARCA " + verbo + " certificado " + numero + "." };
            // Only a Client or Sender fault counts as a definite rejection of the request. Server
            // faults and unreadable or empty answers fall through to Incierto.
            if (respuesta.FallaDelPedido) return new ImpuestosCertificadoDTO { Mensaje = respuesta.Falla };
            return new ImpuestosCertificadoDTO { Incierto = true, Mensaje = respuesta.Problema + " " + AvisoIncierto };
        }

        // La consulta de alícuotas al padrón de ARBA va en ISO-8859-1, como lo declara su encabezado.
        private static byte[] ArmarConsultaArba(long cuit, DateTime desde, DateTime hasta) =>
            Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><CONSULTA-ALICUOTA><cantidadContribuyentes>1</cantidadContribuyentes><contribuyentes class=\"list\"><contribuyente><cuitContribuyente>"
                + Num(cuit) + "</cuitContribuyente></contribuyente></contribuyentes><fechaDesde>" + desde.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</fechaDesde><fechaHasta>"
                + hasta.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</fechaHasta></CONSULTA-ALICUOTA>");

        private static async Task<byte[]> PostArbaAsync(string url, long usuario, string cit, byte[] archivo, CancellationToken ct)
        {
            // The MD5 of the exact bytes is written in lowercase hex into the file name, as
            // DFEServicioConsulta_<hash>.xml.
            string hash = Convert.ToHexString(MD5.HashData(archivo)).ToLowerInvariant();
            // Format "N" gives 32 hex digits with no hyphens.
            string frontera = Guid.NewGuid().ToString("N");
            using var formulario = new MultipartFormDataContent(frontera);
            formulario.Headers.ContentType.Parameters.Single(p => p.Name == "boundary").Value = frontera; // hex: sin comillas ni codificación
            // The field names are written with their quotes because MultipartFormDataContent.Add
            // uses the given name as is.
            formulario.Add(CampoArba(Num(usuario)), "\"user\"");
            formulario.Add(CampoArba(cit), "\"password\"");
            var contenido = new ByteArrayContent(archivo);
            contenido.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
            contenido.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"DFEServicioConsulta_" + hash + ".xml\"" };
            formulario.Add(contenido);
            // A new HttpClient for each call, with TopeArba as its timeout. Cancelling ct or
            // hitting the timeout throws into ArbaAlicuotasAsync.
            using var http = new HttpClient { Timeout = TopeArba };
            using HttpResponseMessage resp = await http.PostAsync(url, formulario, ct);
            // Any non-2xx status throws, and the caller turns it into the generic "ARBA no
            // respondió" notice.
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("ARBA respondió " + (int)resp.StatusCode + ".");
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }

        // Los campos de texto del formulario van sin Content-Type.
        private static StringContent CampoArba(string valor)
        {
            // StringContent sets text/plain by default. Clearing it leaves only
            // Content-Disposition on these parts.
            var contenido = new StringContent(valor);
            contenido.Headers.ContentType = null;
            return contenido;
        }

        private static (List<ImpuestosAlicuotaDTO> Alicuotas, string Aviso) LeerAlicuotasArba(byte[] respuesta, DateTime desde, DateTime hasta)
        {
            XDocument doc;
            // The bytes are loaded as a stream, so XDocument honours the encoding declared by ARBA
            // instead of assuming UTF-8.
            try { using var ms = new System.IO.MemoryStream(respuesta); doc = XDocument.Load(ms); }
            catch (XmlException) { return (new List<ImpuestosAlicuotaDTO>(), "ARBA respondió algo que no se pudo leer."); }

            string aviso = null;
            string error = Texto(doc, "codigoError");
            // Only the "not listed" code stops here. Any other code keeps its message as a notice
            // and still tries to read a contribuyente.
            if (error is not null)
            {
                if (error == ArbaNoFigura) return (new List<ImpuestosAlicuotaDTO>(), ArbaAvisoNoFigura);
                aviso = Texto(doc, "mensajeError") ?? "ARBA devolvió el error " + error + ".";
            }

            // Only the first contribuyente is used, which matches the single CUIT in the query.
            XElement contribuyente = Elementos(doc, "contribuyente").FirstOrDefault();
            if (contribuyente is null) return (new List<ImpuestosAlicuotaDTO>(), aviso ?? "ARBA no informó alícuotas para ese CUIT.");

            // Always two rows, perception first and withholding second, both covering the queried
            // month.
            return (
            [
                FilaArba("ARBA percepción", Texto(contribuyente, "alicuotaPercepcion"), Texto(contribuyente, "grupoPercepcion"), desde, hasta),
                FilaArba("ARBA retención", Texto(contribuyente, "alicuotaRetencion"), Texto(contribuyente, "grupoRetencion"), desde, hasta)
            ], aviso);
        }

        private static ImpuestosAlicuotaDTO FilaArba(string nombre, string alicuota, string grupo, DateTime desde, DateTime hasta) => new()
        {
            Nombre = grupo is null ? nombre : nombre + " (grupo " + grupo + ")",
            Alicuota = decimal.TryParse(alicuota?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor) ? valor : null,
            Desde = desde,
            Hasta = hasta,
            Origen = "Arba"
        };

        private static async Task<RespuestaSoap> PostSoapAsync(string url, bool soap12, string cuerpo, string accion, TimeSpan tope, CancellationToken ct)
        {
            // Always uses the "soap" prefix with an empty Header. The body is inserted as
            // already-escaped XML.
            string sobre = "<soap:Envelope xmlns:soap=\"" + (soap12 ? Soap12 : Soap11) + "\"><soap:Header/><soap:Body>" + cuerpo + "</soap:Body></soap:Envelope>";
            using var http = new HttpClient { Timeout = tope };
            using var content = new StringContent(sobre, Encoding.UTF8, soap12 ? "application/soap+xml" : "text/xml");
            // SOAP 1.1 always sends SOAPAction, quoted even when empty. SOAP 1.2 adds the action
            // to Content-Type only when one is given.
            if (!soap12) content.Headers.Add("SOAPAction", "\"" + accion + "\"");
            else if (accion is not null) content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", "\"" + accion + "\""));
            using HttpResponseMessage resp = await http.PostAsync(url, content, ct);
            // The HTTP status is not checked. A 500 carrying a SOAP Fault is read as a fault, and
            // the status only appears in the unreadable-body message.
            string texto = await resp.Content.ReadAsStringAsync(ct);
            return LeerSoap((int)resp.StatusCode, texto);
        }

        private static RespuestaSoap LeerSoap(int estado, string texto)
        {
            Match inicio = InicioSobre.Match(texto);
            Match fin = FinSobre.Match(texto);
            // No envelope, a closing tag before the opening one, or bad XML all give Xml null,
            // which Problema reports along with the HTTP status.
            if (!inicio.Success || !fin.Success || fin.Index < inicio.Index) return new RespuestaSoap(estado, null, null, false);

            XDocument xml;
            try { xml = XDocument.Parse(texto[inicio.Index..(fin.Index + fin.Length)]); }
            catch (XmlException) { return new RespuestaSoap(estado, null, null, false); }

            XElement fault = Elementos(xml, "Fault").FirstOrDefault();
            if (fault is null) return new RespuestaSoap(estado, xml, null, false);
            // faultstring is the SOAP 1.1 name and Text the SOAP 1.2 one. faultMessage is a
            // further fallback.
            string mensaje = Texto(fault, "faultstring") ?? Texto(fault, "Text") ?? Texto(fault, "faultMessage") ?? "ARCA devolvió un error sin detalle.";
            string codigo = Texto(fault, "faultcode") ?? Texto(fault, "Value") ?? "";
            // A SOAP 1.1 code ending in "Client" or a SOAP 1.2 value ending in "Sender" marks the
            // request itself as rejected. LeerCertificado relies on this to separate a definite
            // refusal from an unclear one.
            bool pedido = codigo.EndsWith("Client", StringComparison.OrdinalIgnoreCase) || codigo.EndsWith("Sender", StringComparison.OrdinalIgnoreCase);
            return new RespuestaSoap(estado, xml, mensaje, pedido);
        }

        // Los namespaces y las mayúsculas de los nombres cambian según el servicio: se busca por nombre local, sin distinguir mayúsculas.

        private static IEnumerable<XElement> Elementos(XContainer raiz, string nombre) =>
            raiz.Descendants().Where(e => string.Equals(e.Name.LocalName, nombre, StringComparison.OrdinalIgnoreCase));

        private static string Texto(XContainer raiz, string nombre)
        {
            // Value joins the text of all nested elements and is trimmed. Missing elements and
            // empty or blank text both give null, so callers only need a null check.
            string texto = Elementos(raiz, nombre).FirstOrDefault()?.Value.Trim();
            return string.IsNullOrEmpty(texto) ? null : texto;
        }

        /// <summary>
        /// Escapes &lt;, &gt;, &amp;, " and ' so tokens and free text cannot break the envelope.
        /// Null becomes "".
        /// </summary>
        private static string Esc(string texto) => SecurityElement.Escape(texto ?? "") ?? "";
        private static string Num(long numero) => numero.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Up to twelve decimals without trailing zeros or grouping. For example, 1234.50 gives
        /// "1234.5" and 100 gives "100".
        /// </summary>
        private static string Importe(decimal importe) => importe.ToString("0.############", CultureInfo.InvariantCulture);

        // Hora de Argentina, fija: los fechados de Impuestos no guardan zona.
        private static string FechaSire(DateTime fecha) => new DateTimeOffset(DateTime.SpecifyKind(fecha.Date, DateTimeKind.Unspecified), TimeSpan.FromHours(-3)).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses with the invariant culture. Null or an unparsable text gives null instead of
        /// throwing.
        /// </summary>
        private static DateTime? Fecha(string texto) => DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha) ? fecha : null;

        private static long CuitNumero(string cuit)
        {
            // Keeps only the digits and requires exactly eleven of them. For example,
            // "20-12345678-9" gives 20123456789. Null, a ten-digit input or a twelve-digit input
            // gives 0, which every caller treats as invalid. The check digit is not verified.
            string digitos = new((cuit ?? "").Where(char.IsDigit).ToArray());
            return digitos.Length == 11 && long.TryParse(digitos, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numero) ? numero : 0;
        }

        private sealed record Destino(string Id, string Nombre, string Produccion, string Homologacion, bool Soap12, string CuerpoDummy, string AccionDummy, bool ExigeAuthServer);

        /// <summary>
        /// Xml is null when the body could not be read. Falla holds the fault message, and
        /// FallaDelPedido says whether the fault blames the request.
        /// </summary>
        private sealed record RespuestaSoap(int Estado, XDocument Xml, string Falla, bool FallaDelPedido)
        {
            // El usuario lee esto, no los campos crudos de ARCA.
            public string Problema => Falla ?? (Xml is null ? "ARCA respondió algo que no se pudo leer (HTTP " + Estado + ")." : "ARCA no devolvió lo esperado.");
        }

        /// <summary>
        /// Made only by AbrirAsync. When Ok is false, only Error is meaningful.
        /// </summary>
        private sealed class Sesion
        {
            public bool Ok { get; init; }
            public string Error { get; init; } = "";
            public string Url { get; init; } = "";
            public string Token { get; init; } = "";
            public string Sign { get; init; } = "";
            public long Cuit { get; init; }
            public bool Testing { get; init; }
            /// <summary>
            /// Ok stays false, so callers return Error without touching the other fields.
            /// </summary>
            public static Sesion Mal(string error) => new() { Error = error };
        }
    }
}
