/*
 * Answers whether client CUITs must receive a credit invoice as of an issue date, and from what
 * amount, by asking ARCA's wsfecred service. ConsultarVariosAsync drops invalid and repeated
 * CUITs, then answers from a per-alias outage marker or a per alias/CUIT/day cache where it can.
 * Only if CUITs are left does it open a session: the certificate comes from config, the company
 * CUIT from the database or a testing constant, and the ticket from the shared token cache under a
 * 12-second cap. The remaining CUITs are then posted as SOAP requests, four at a time, and each
 * reply is parsed for obligado and montoDesde. An outage-like error stops further queries and
 * marks the alias down for two minutes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml.Linq;
using BE_Ws_Afip;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Afip
{
    /// <summary>Resultado de consultar ARCA si un cliente está obligado a recibir factura de crédito.</summary>
    public sealed class FceObligacion
    {
        /// <summary>
        /// False means ARCA gave no usable answer and Error holds the reason; Obligado and
        /// MontoDesde are meaningful only when this is true.
        /// </summary>
        public bool Ok { get; init; }
        public bool Obligado { get; init; }
        public decimal MontoDesde { get; init; }
        public string Error { get; init; } = "";
    }

    public class AfipFceObligacionService : ServiceErrorBase, IAfipFceObligacionService
    {
        private ISistemaConfigService _sistemaConfigService;
        private IAfipTokenCache _tokenCache;

        //la clave responde a la empresa, al cliente consultado y a la fecha de emisión de la factura
        private static readonly ConcurrentDictionary<string, (FceObligacion Valor, DateTime Hasta)> Cache = new();

        //si el padrón no contesta, se anota la empresa y no se le pregunta nada por unos minutos
        //de otra forma cada reintento serían 12 segundos más de espera en cada factura
        private static readonly ConcurrentDictionary<string, (FceObligacion Error, DateTime Hasta)> Caido = new();

        /// <summary>
        /// Used as the WSAA service name, as part of the token cache key, in the certificate error
        /// text and as a substring EsCaida looks for, so renaming it changes error classification
        /// too.
        /// </summary>
        private const string Servicio = "wsfecred";
        private const long CuitTesting = 20251416088L;
        private const string Ns = "http://ar.gob.afip.wsfecred/FECredService/";

        public AfipFceObligacionService(ISistemaConfigService sistemaConfigService,
                                        IAfipTokenCache tokenCache)
        {
            _sistemaConfigService = sistemaConfigService;
            _tokenCache = tokenCache;
        }

        public async Task<FceObligacion> ConsultarAsync(SabioDbContext.SabioDbContext db,
                                                        string alias,
                                                        long cuitConsultada,
                                                        DateTime fechaEmision,
                                                        CancellationToken ct = default)
        {
            var lista = await ConsultarVariosAsync(db, alias, new[] { cuitConsultada }, fechaEmision, ct);
            // A CUIT of zero or less is filtered out by ConsultarVariosAsync and so falls through
            // to this generic failure.
            return lista.TryGetValue(cuitConsultada, out var fce) ? fce : Fallo("No se pudo consultar factura de crédito.");
        }

        public async Task<IReadOnlyDictionary<long, FceObligacion>> ConsultarVariosAsync(SabioDbContext.SabioDbContext db,
                                                                                          string alias,
                                                                                          IReadOnlyCollection<long> cuits,
                                                                                          DateTime fechaEmision,
                                                                                          CancellationToken ct = default)
        {
            // The time of day is dropped so the cache key and the fechaEmision element depend only
            // on the day.
            var fecha = fechaEmision.Date;
            // Non-positive and repeated CUITs are removed; if none remain the method returns an
            // empty dictionary.
            var pedidos = cuits.Where(c => c > 0).Distinct().ToList();
            var salida = new Dictionary<long, FceObligacion>();

            //el padrón viene caído, no se le pregunta uno por uno
            if (Caido.TryGetValue(alias, out var caido) && caido.Hasta > DateTime.Now)
            {
                // Every requested CUIT gets the same stored error object, without looking at the
                // per-CUIT cache.
                foreach (var cuit in pedidos) salida[cuit] = caido.Error;
                return salida;
            }

            var pendientes = new List<long>();
            //si ya hay respuesta anotada no se le pregunta otra vez al padrón
            foreach (var cuit in pedidos)
            {
                var clave = Clave(alias, cuit, fecha);
                // Expired entries are not removed here; they are simply treated as missing and
                // later overwritten by Guardar.
                if (Cache.TryGetValue(clave, out var guardado) && guardado.Hasta > DateTime.Now)
                    salida[cuit] = guardado.Valor;
                else
                    pendientes.Add(cuit);
            }
            if (pendientes.Count == 0) return salida;

            // The session is opened only when something is pending, so a fully cached batch needs
            // no ticket and no configuration lookup.
            var sesion = await AbrirAsync(db, alias, ct);
            if (!sesion.Ok)
            {
                // Any session failure, including a missing certificate or CUIT, marks the alias
                // down, so for two minutes no CUIT of that alias is queried.
                MarcarCaido(alias, sesion.Error);
                foreach (var cuit in pendientes) salida[cuit] = sesion.Error;
                return salida;
            }

            //cuatro preguntas a la vez y, si el padrón se cae a mitad del recorrido, se deja de preguntarle
            int corte = 0;
            string avisoCorte = "";
            var bag = new ConcurrentDictionary<long, FceObligacion>();
            await Parallel.ForEachAsync(pendientes,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                async (cuit, token) =>
                {
                    if (Volatile.Read(ref corte) == 1) { bag[cuit] = Fallo(avisoCorte); return; }
                    var fce = await ConsultarUnoAsync(sesion, cuit, fecha, token);
                    // Outage-type failures are not written to the per-CUIT cache, so they are
                    // retried once the alias's down mark expires; other failures are cached for
                    // two minutes through Guardar.
                    if (!fce.Ok && EsCaida(fce.Error)) { avisoCorte = fce.Error; Volatile.Write(ref corte, 1); }
                    else Guardar(alias, cuit, fecha, fce);
                    bag[cuit] = fce;
                });

            // Makes the next calls within two minutes skip both the cache and ARCA for this alias.
            if (corte == 1) MarcarCaido(alias, Fallo(avisoCorte));

            foreach (var kv in bag) salida[kv.Key] = kv.Value;
            return salida;
        }

        //abre el ticket y arma la sesión para consultar varios
        private async Task<Sesion> AbrirAsync(SabioDbContext.SabioDbContext db, string alias, CancellationToken ct)
        {
            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            // The certificate is expected as Base64 PFX text in Memo1 of the CAECERT parameter.
            if (!parametros.TryGetValue("CAECERT", out var cert) || string.IsNullOrWhiteSpace(cert.Memo1))
                return Sesion.Mal("No hay certificado AFIP (CAECERT) para consultar factura de crédito.");

            var testing = AfipAmbienteHelper.EsTesting(db);
            long cuitEmpresa = testing
                ? CuitTesting
                : CuitNumero(await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct));

            // CuitNumero returns 0 for anything that is not exactly 11 digits, which stops
            // production here; testing always has its constant.
            if (!testing && cuitEmpresa == 0)
                return Sesion.Mal("La empresa no tiene CUIT para consultar factura de crédito.");

            string urlAuth = testing
                ? "https://wsaahomo.afip.gov.ar/ws/services/LoginCms"
                : "https://wsaa.afip.gov.ar/ws/services/LoginCms";
            string url = testing
                ? "https://fwshomo.afip.gov.ar/wsfecred/FECredService"
                : "https://serviciosjava.afip.gob.ar/wsfecred/FECredService";

            try
            {
                //el ticket viene del caché compartido; lo pedimos con el CUIT del dueño real del certificado
                //así el resto de los accesos ya lo tienen guardado y no le insisten a ARCA
                //y acotado: sin el tope, un AFIP colgado deja la factura esperando para siempre
                var getTask = _tokenCache.GetAsync(alias, cuitEmpresa, Servicio, () =>
                    PedirTicketAsync(cert.Memo1, urlAuth, cuitEmpresa, testing));
                // If the 12 seconds pass first, getTask keeps running in the background and its
                // ticket can still be stored for later calls; a cancelled ct also completes the
                // delay first and yields the same no-response message.
                var tarea = await Task.WhenAny(getTask, Task.Delay(TimeSpan.FromSeconds(12), ct));
                if (!ReferenceEquals(tarea, getTask))
                    return Sesion.Mal("ARCA no respondió al pedir el ticket de factura de crédito.");

                // Awaiting rethrows any factory exception, which the catch below turns into a
                // failed session.
                var ta = await getTask;
                return new Sesion { Ok = true, Url = url, Ta = ta, CuitEmpresa = cuitEmpresa };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "No se pudo pedir el ticket de factura de crédito. Alias {Alias}", alias);
                return Sesion.Mal(Mensaje(ex));
            }
        }

        //nunca lanza
        private async Task<FceObligacion> ConsultarUnoAsync(Sesion sesion, long cuit, DateTime fecha, CancellationToken ct)
        {
            try
            {
                // Network errors, non-success statuses and unparsable XML all arrive here as
                // exceptions and become a Fallo, so the parallel loop never sees a throw.
                var xml = await PostAsync(sesion.Url, sesion.Ta.Token, sesion.Ta.Sign, sesion.CuitEmpresa, cuit, fecha, ct);
                return Leer(xml);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "No se pudo consultar factura de crédito para el CUIT {Cuit}", cuit);
                return Fallo(Mensaje(ex));
            }
        }

        private static string Clave(string alias, long cuit, DateTime fecha)
            => alias + "|" + cuit + "|" + fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        private static void Guardar(string alias, long cuit, DateTime fecha, FceObligacion valor)
        {
            // Answers are kept until midnight starting the day after the issue date, so an answer
            // for a past date is already expired when stored; failures are kept for two minutes.
            var hasta = valor.Ok ? fecha.AddDays(1) : DateTime.Now.AddMinutes(2);
            Cache[Clave(alias, cuit, fecha)] = (valor, hasta);
        }

        private static void MarcarCaido(string alias, FceObligacion error)
            => Caido[alias] = (error, DateTime.Now.AddMinutes(2));

        //caída del servicio, no una respuesta sobre el cliente
        //saber cuál fue evita anotar un padrón caído como obligado
        private static bool EsCaida(string error)
            => error.Contains("no respondió", StringComparison.OrdinalIgnoreCase)
            || error.Contains("certificado", StringComparison.OrdinalIgnoreCase)
            || error.Contains(Servicio, StringComparison.OrdinalIgnoreCase)
            || error.Contains("tiempo", StringComparison.OrdinalIgnoreCase)
            || error.Contains("timeout", StringComparison.OrdinalIgnoreCase);

        private static Task<AfipTokenInfo> PedirTicketAsync(string pfxBase64, string urlAuth, long cuit, bool testing)
            => Task.Run(() =>
            {
                var ticket = new LoginTicket();
                byte[] pfxBytes = Convert.FromBase64String(pfxBase64);
                ticket.ObtenerLoginTicketResponse(Servicio, urlAuth, pfxBytes, testing,
                    cuit.ToString(CultureInfo.InvariantCulture), "");
                return new AfipTokenInfo(ticket.Token, ticket.Sign, ticket.ExpirationTime);
            });

        private static async Task<string> PostAsync(string url, string token, string sign, long cuitEmpresa,
                                                    long cuitConsultada, DateTime fecha, CancellationToken ct)
        {
            // Token and sign are XML-escaped; the CUITs and the date are plain invariant numbers
            // and need no escaping.
            var sobre =
                "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<soapenv:Body>" +
                "<fec:consultarMontoObligadoRecepcionRequest xmlns:fec=\"" + Ns + "\">" +
                "<authRequest>" +
                "<token>" + System.Security.SecurityElement.Escape(token) + "</token>" +
                "<sign>" + System.Security.SecurityElement.Escape(sign) + "</sign>" +
                "<cuitRepresentada>" + cuitEmpresa.ToString(CultureInfo.InvariantCulture) + "</cuitRepresentada>" +
                "</authRequest>" +
                "<cuitConsultada>" + cuitConsultada.ToString(CultureInfo.InvariantCulture) + "</cuitConsultada>" +
                "<fechaEmision>" + fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</fechaEmision>" +
                "</fec:consultarMontoObligadoRecepcionRequest>" +
                "</soapenv:Body></soapenv:Envelope>";

            // After 10 seconds the post fails with an exception whose text Mensaje maps to the
            // no-response message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var cuerpo = new StringContent(sobre, System.Text.Encoding.UTF8, "text/xml");
            cuerpo.Headers.Add("SOAPAction", "\"" + Ns + "consultarMontoObligadoRecepcion\"");

            using var resp = await http.PostAsync(url, cuerpo, ct);
            var texto = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(TextoFalla(texto) ?? "ARCA respondió " + (int)resp.StatusCode + ".");
            return texto;
        }

        private static FceObligacion Leer(string xml)
        {
            // Throws on a body that is not XML, which ConsultarUnoAsync turns into a failure.
            var doc = XDocument.Parse(xml);
            var falla = TextoFalla(xml);

            string obligado = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "obligado")?.Value?.Trim();
            string montoDesde = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "montoDesde")?.Value?.Trim();

            // Without an obligado element the answer is a failure, carrying the fault text if the
            // reply had one.
            if (string.IsNullOrEmpty(obligado))
                return Fallo(falla ?? "ARCA no informó si el cliente está obligado a factura de crédito.");

            // An absent or unparsable montoDesde leaves the amount at 0 while the answer still
            // counts as Ok.
            decimal.TryParse(montoDesde, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal desde);

            // Only S or SI (any case) mean obligated; any other non-empty value, such as N, is a
            // valid not-obligated answer.
            bool si = string.Equals(obligado, "S", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(obligado, "SI", StringComparison.OrdinalIgnoreCase);

            return new FceObligacion { Ok = true, Obligado = si, MontoDesde = desde };
        }

        //la causa de la falla, no el sobre entero
        private static string TextoFalla(string xml)
        {
            // Bodies with no markup at all are not parsed, and the caller then falls back to its
            // own message.
            if (string.IsNullOrWhiteSpace(xml) || !xml.Contains('<')) return null;
            try
            {
                var doc = XDocument.Parse(xml);
                string codigoTexto = doc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value?.Trim();
                // A SOAP faultstring wins over the first non-empty descripcion element.
                if (!string.IsNullOrEmpty(codigoTexto)) return codigoTexto;

                string codigo = doc.Descendants()
                    .Where(e => e.Name.LocalName == "descripcion")
                    .Select(e => e.Value.Trim())
                    .FirstOrDefault(t => t.Length > 0);
                return string.IsNullOrEmpty(codigo) ? null : codigo;
            }
            catch { return null; }
        }

        //los errores en inglés no ayudan en la factura; los textos cortos quedan enteros
        private static string Mensaje(Exception ex)
        {
            // The innermost exception is used, so wrapped HTTP or socket errors are judged by
            // their own text.
            string msg = ex.GetBaseException().Message ?? "";
            if (msg.Contains("notAuthorized", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("no autorizado", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Computador", StringComparison.OrdinalIgnoreCase))
                return "El certificado no tiene habilitado el servicio de factura de crédito (" + Servicio + ") en ARCA.";
            if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("canceled", StringComparison.OrdinalIgnoreCase))
                return "ARCA no respondió la consulta de factura de crédito.";
            // Short messages are returned unchanged; one of 240 characters or more is replaced by
            // the generic text.
            if (msg.Length > 0 && msg.Length < 240) return msg;
            return "No se pudo consultar en ARCA si corresponde factura de crédito.";
        }

        private static FceObligacion Fallo(string error) => new() { Ok = false, Error = error };

        private static long CuitNumero(string cuit)
        {
            // Keeps only digits, so a CUIT written with dashes becomes its 11 digits; any other
            // length or a null gives 0.
            var digitos = new string(cuit?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
            return digitos.Length == 11 && long.TryParse(digitos, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;
        }

        //datos del certificado y del ticket, para las consultas en paralelo
        private sealed class Sesion
        {
            public bool Ok { get; init; }
            public string Url { get; init; } = "";
            public AfipTokenInfo Ta { get; init; }
            public long CuitEmpresa { get; init; }
            /// <summary>
            /// The default Error is a Fallo, so a Sesion built by Mal keeps Ok false and carries
            /// its message in Error.
            /// </summary>
            public FceObligacion Error { get; init; } = Fallo("");

            public static Sesion Mal(string error) => new() { Error = Fallo(error) };
        }
    }
}
