using System.Globalization;
using System.Linq;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Afip;
using SabioDbContext;
using Serilog;
using WSFEv1;
using SabioAPI.Services.Playground;

namespace SabioAPI.Services.Afip;

/// <summary>
/// Solicita el CAE de un asiento contra AFIP con el WebService WSFE de facturación electrónica:
/// WSAA (ticket, con caché) + <c>FECAESolicitar</c> (factura A/B/C, NC, ND, FCE), verificación
/// contra <c>FECompConsultar</c> y recuperación de un CAE ya autorizado.
/// La configuración sale de las tablas paramétricas (GENCAE/CAECERT).
/// </summary>
public partial class CaeWsfeService : ICaeWsfeService
{
    /// <summary>Resultado de la resolución de parámetros + certificado.</summary>
    private sealed class CaeConfig
    {
        /// <summary>
        /// Base64 of the PFX certificate, decoded only when a ticket is requested.
        /// </summary>
        public required string PfxBase64 { get; init; }
        public required string UrlAuth { get; init; }
        public required string UrlService { get; init; }
        public bool Debug { get; init; }
    }

    /// <summary>
    /// CUIT emisor con el que se pide el CAE en modo testing (homologación de AFIP).
    /// </summary>
    private const long CuitTesting = 20251416088L;

    /// <summary>
    /// Servicio de parámetros de sistema, para resolver los datos del CAE en línea.
    /// </summary>
    private readonly ISistemaConfigService _sistemaConfigService;

    /// <summary>
    /// Caché de tickets de acceso de WSAA compartida (singleton), para no pedir un ticket nuevo en cada
    /// solicitud de CAE y respetar el límite de frecuencia de AFIP.
    /// </summary>
    private readonly IAfipTokenCache _tokenCache;

    /// <summary>
    /// Constructor.
    /// </summary>
    public CaeWsfeService(ISistemaConfigService sistemaConfigService, IAfipTokenCache tokenCache)
    {
        _sistemaConfigService = sistemaConfigService;
        _tokenCache = tokenCache;
    }

    /// <inheritdoc />
    public async Task<SolicitarCaeResponseDTO> SolicitarCaeAsync(
        SabioDbContext.SabioDbContext db,
        string alias,
        int asiento,
        bool testing,
        CancellationToken ct = default)
    {
        var resp = new SolicitarCaeResponseDTO();

        // Playground demo: factura electrónica contra la homologación de ARCA (o desactivada), igual que el Ticket (claves reales no).
        var enPlaygroundDemo = BasesDemo.EsDemo(db);
        // A demo base always goes to homologation, even if the caller asked for production.
        testing = testing || enPlaygroundDemo;

        // 1) Movcontables del asiento (cabecera fiscal).
        var mov = await db.Movcontables
            .FirstOrDefaultAsync(m => m.Asient == asiento, ct);

        if (mov is null)
        {
            resp.Errores.Add(new MensajeAfipDTO(0, $"No se encontró el movimiento contable del asiento {asiento}."));
            return resp;
        }

        var (ptoVta, numero, letra) = ParseNrocom(mov.Nrocom);

        // Tipo de comprobante AFIP, por Codcom+Letra.
        var tblCompro = await db.Tbl_Compro_Iva
            .AsNoTracking()
            .FirstOrDefaultAsync(t =>
                t.Codcom == mov.Compro &&
                t.Letra == letra, ct);

        if (tblCompro is null)
        {
            resp.Errores.Add(new MensajeAfipDTO(0, $"No hay tipo de comprobante en TBL_COMPRO_IVA para {mov.Compro} {letra}."));
            return resp;
        }

        // AFIP type code for this document. It decides the FCE handling and the switch in
        // ConstruirRequest.
        var cbteTipo = tblCompro.Codigo;

        // 2) Cuenta titular (cliente) + identificador (CUIT).
        var cuenta = await db.Cuentas
            .AsNoTracking()
            .Where(c => c.Numint == mov.Numtit)
            .Select(c => new { c.Identi, c.Cuit, c.Regiva })
            .FirstOrDefaultAsync(ct);

        if (cuenta is null)
        {
            resp.Errores.Add(new MensajeAfipDTO(0, $"No se encontró la cuenta titular {mov.Numtit}."));
            return resp;
        }

        var ident = await db.Identificadores
            .AsNoTracking()
            .Where(i => i.Numero == cuenta.Identi)
            .Select(i => i.Codiva)
            .FirstOrDefaultAsync(ct);

        // With no identifier or no Codiva, the document type is sent as 0.
        short docTipo = ident ?? 0;

        // Moneda, por la moneda de la factura y la tabla de monedas.
        var monedaCodiva = await db.Monedas
            .AsNoTracking()
            .Where(m => m.Numero == mov.Moneda)
            .Select(m => m.Codiva)
            .FirstOrDefaultAsync(ct);

        // Without a currency row or code, the document is sent in pesos, and cotiz and the QR rate
        // become 1.
        string monId = monedaCodiva ?? "PES"; // PES = pesos argentinos

        // Condición frente al IVA del receptor (RG 5616), de la Regiva de la cuenta: la exige ARCA
        // desde julio de 2025. Si el cliente no tiene una asociada, queda en 0.
        var condIvaReceptor = await db.Regiva
            .AsNoTracking()
            .Where(r => r.Numero == cuenta.Regiva)
            .Select(r => r.Codiva)
            .FirstOrDefaultAsync(ct) ?? (short)0;

        // Concepto del comprobante (1=Productos, 2=Servicios, 3=Productos y servicios).
        int concepto = await ObtenerConceptoAsync(db, asiento, ct);

        // Parámetros de configuración para resolver el CAE en línea.
        var p = await _sistemaConfigService.GetParametrosAsync(alias);
        // The configuration is resolved before the CUIT, so a missing certificate is reported even
        // in testing.
        var config = ResolverConfig(p, ptoVta, testing);

        if (config is null)
        {
            resp.Errores.Add(new MensajeAfipDTO(0,
                enPlaygroundDemo
                    ? "Esta es una base de demo del Playground: factura electrónico sólo contra la homologación de ARCA, con el certificado de prueba de Sabio, y este servidor no lo tiene. Copialo en playground/cae-homologacion.pfx de la carpeta pública (o completá Settings:Playground:CaeCertificado), o apagá la factura electrónica del talonario."
                    : $"No hay configuración de CAE (GENCAE{ptoVta:D4}/GENCAE0000) o certificado (CAECERT)."));
            return resp;
        }

        long cuit;

        if (testing)
        {
            // CUIT de prueba para la homologación de AFIP.
            cuit = CuitTesting;
        }
        else
        {
            cuit = await ObtenerCuitEmpresaAsync(db, ct);

            // Val returns 0 for an empty or unparseable CUIT, so 0 means the company has none
            // usable.
            if (cuit == 0)
            {
                resp.Errores.Add(new MensajeAfipDTO(0, "No se pudo determinar el CUIT de la empresa para producción."));
                return resp;
            }
        }

        try
        {
            // 3) Ticket de acceso WSAA (WSFE) con caché compartida (thread-safe).
            var token = await _tokenCache.GetAsync(alias, cuit, "wsfe", () => PedirTicketAsync(config, cuit, testing));

            var auth = new FEAuthRequest
            {
                Token = token.Token,
                Sign = token.Sign,
                Cuit = cuit
            };

            // Cliente del WS (crear después de obtener el ticket).
            var wsfe = new ServiceSoapClient(ServiceSoapClient.EndpointConfiguration.ServiceSoap, config.UrlService);

            // Comprobantes asociados, sólo para las notas de crédito/débito de factura
            // de crédito electrónica (FCE: tipos 202/203, 207/208 y 212/213): AFIP las
            // exige asociadas a la factura a ajustar (10246).
            var cbtesAsoc = EsNotaFce(cbteTipo)
                ? await ObtenerCbtesAsociadosAsync(db, asiento, cuit, ct)
                : [];

            // Checked before building the request, so ARCA is never asked for an FCE note without
            // associated documents.
            if (EsNotaFce(cbteTipo) && cbtesAsoc.Count == 0)
            {
                resp.Errores.Add(new MensajeAfipDTO(0, "Una nota de crédito o débito de factura de crédito electrónica (FCE) tiene que estar asociada a la factura que ajusta, y este comprobante no tiene ninguna. Hacela desde la factura (Comprobantes para aplicar) para que ARCA la acepte."));
                return resp;
            }

            // 4) Request FECAESolicitar.
            var request = ConstruirRequest(mov, cbteTipo, ptoVta, numero, letra,
                docTipo, (long)Val(cuenta.Cuit), monId, condIvaReceptor, concepto, p, cbtesAsoc);

            // Pre-chequeo: si AFIP ya autorizó este mismo número para el mismo comprobante
            // (reintento tras un corte donde se perdió el CAE), lo recuperamos sin volver a
            // pedirlo: volver a pedir ese número daría el error de AFIP que anula las facturas.
            int ultimoAntes = await ObtenerUltimoAutorizadoAsync(wsfe, auth, cbteTipo, ptoVta);

            // The number is already used in ARCA, either by this same entry in an earlier attempt
            // whose response was lost, or by another document. Requesting it again would be
            // rejected, so the only way forward is to adopt the existing CAE if it matches.
            if (ultimoAntes >= numero)
            {
                // The request is built before this check so that the receiver document and total
                // can be compared with what ARCA has on record for that number.
                var recuperado = await IntentarAdoptarCaeAsync(wsfe, auth, cbteTipo, ptoVta, numero, request.FeDetReq[0], ct);

                if (recuperado is not null)
                {
                    mov.Nrocae = recuperado.Value.Cae;
                    mov.Feccae = recuperado.Value.Vencimiento;
                    mov.Cae_Id = numero;
                    await db.SaveChangesAsync(ct);

                    resp.Autorizado = true;
                    resp.Cae = recuperado.Value.Cae;
                    resp.CaeVencimiento = recuperado.Value.Vencimiento;
                    resp.CbteNro = numero;
                    resp.Obsolmedornes.Add(new MensajeAfipDTO(0,
                        "ARCA ya había autorizado este comprobante en un intento anterior que se cortó: se usó ese mismo CAE."));
                    // The rate is 1 for PES, otherwise Tasa or 1, the same rule ConstruirRequest
                    // uses for cotiz.
                    resp.QrUrl = BuildQrUrl(cuit, mov.Fecha, ptoVta, cbteTipo, numero, (decimal)request.FeDetReq[0].ImpTotal, monId, monId == "PES" ? 1 : mov.Tasa ?? 1, docTipo, (long)Val(cuenta.Cuit), Val(recuperado.Value.Cae));
                    return resp;
                }

                resp.Errores.Add(new MensajeAfipDTO(0,
                    $"ARCA ya tiene autorizado el número {numero} (último autorizado: {ultimoAntes}) para otro comprobante. " +
                    "No se pidió CAE. Volvé a grabar: el sistema toma el número siguiente."));
                return resp;
            }

            // -1 means the last-authorized query returned no result, and then the sequence check
            // is skipped. Otherwise the number must follow directly: with 41 authorized, only 42
            // is accepted, and 43 stops here without calling FECAESolicitar.
            if (ultimoAntes != -1 && ultimoAntes != numero - 1)
            {
                resp.Errores.Add(new MensajeAfipDTO(0, $"El número {numero} no es correlativo con AFIP (último autorizado: {ultimoAntes}). No se solicitó CAE."));
                return resp;
            }

            var result = await wsfe.FECAESolicitarAsync(auth, request);
            var raiz = result.Body.FECAESolicitarResult;

            // Errors and events are added whatever the result, so an authorized response can also
            // carry them.
            AgregarMensajes(resp, raiz.Errors, raiz.Events);

            // Resultado de la cabecera: "A" autorizado, "R" rechazado.
            if (raiz.FeCabResp is not null && raiz.FeCabResp.Resultado != "R" && raiz.FeDetResp is { Length: > 0 })
            {
                var det = raiz.FeDetResp[0];

                AgregarObsolmedornes(resp, det.Obsolmedornes);

                resp.Autorizado = true;
                resp.Cae = det.CAE;
                resp.CbteNro = numero;

                // Persiste CAE en campos de Movcontables.
                mov.Nrocae = det.CAE;
                // If ARCA's due date cannot be parsed, the entry date plus 10 days is stored
                // instead.
                mov.Feccae = DateTime.TryParseExact(det.CAEFchVto, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vto) ? vto : mov.Fecha.AddDays(10);
                // The stored number comes from ARCA's CbteDesde, which for a single document
                // equals numero.
                mov.Cae_Id = (int)det.CbteDesde;

                await db.SaveChangesAsync(ct);

                resp.CaeVencimiento = mov.Feccae;

                resp.QrUrl = BuildQrUrl(cuit, mov.Fecha, ptoVta, cbteTipo, numero, (decimal)request.FeDetReq[0].ImpTotal, monId, monId == "PES" ? 1 : mov.Tasa ?? 1, docTipo, (long)Val(cuenta.Cuit), Val(det.CAE));
            }
            else if (raiz.FeDetResp is { Length: > 0 })
            {
                // A rejection only returns the detail observations; nothing is saved.
                AgregarObsolmedornes(resp, raiz.FeDetResp[0].Obsolmedornes);
            }

            return resp;
        }
        catch (Exception ex) when (resp.Autorizado)
        {
            // Llegó a autorizarse pero no se pudo guardar el CAE: hay que recuperarlo por FECompConsultar.
            MyLogger.logger.Error(ex, "CAE {Cae} autorizado por ARCA para asiento {Asiento} alias {Alias}, pero no se pudo guardar.", resp.Cae, asiento, alias);
            resp.GuardadoFallido = true;
            return resp;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al solicitar CAE WSFE para asiento {Asiento} alias {Alias}", asiento, alias);
            resp.Errores.Add(new MensajeAfipDTO(0, $"Error al solicitar el CAE: {ex.Message}"));
            return resp;
        }
    }

    /// <summary>
    /// Consulta a ARCA si un comprobante ya está autorizado con un número dado (FECompConsultar)
    /// y, si lo está y coincide con lo esperado, devuelve su CAE y vencimiento; si no, null.
    /// Se usa para adoptar ese CAE cuando la respuesta que lo traía no llegó (FECAESolicitar).
    /// </summary>
    private static async Task<(string Cae, DateTime Vencimiento)?> IntentarAdoptarCaeAsync(
        ServiceSoapClient wsfe, FEAuthRequest auth, short cbteTipo, int ptoVta, long numero,
        FECAEDetRequest pedido, CancellationToken ct)
    {
        try
        {
            var result = await wsfe.FECompConsultarAsync(auth, new FECompConsultaReq
            {
                CbteTipo = cbteTipo,
                PtoVta = ptoVta,
                CbteNro = numero
            });

            var det = result.Body.FECompConsultarResult?.ResultGet;

            // Only a result of "A" with a non-blank code counts. A rejected or empty query is
            // treated as not authorized.
            if (det is null || det.Resultado != "A" || string.IsNullOrWhiteSpace(det.CodAutorizacion))
            {
                return null;
            }

            // Sólo lo adoptamos si ARCA autorizó exactamente lo que estábamos por pedir.
            if (det.DocNro != pedido.DocNro || Math.Abs(det.ImpTotal - pedido.ImpTotal) > 0.01)
            {
                return null;
            }

            // Unparseable due date: today plus 10 days, unlike the request path, which uses the
            // entry date.
            var vto = DateTime.TryParseExact(det.FchVto, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
                ? v
                : DateTime.Today.AddDays(10);

            return (det.CodAutorizacion.Trim(), vto);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo consultar en ARCA el comprobante {Numero} (pv {Pv}, tipo {Tipo}).", numero, ptoVta, cbteTipo);
            // A failure while querying is passed on to the caller, so it is not taken as "not
            // authorized".
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> EsMismoComprobanteAutorizadoAsync(
        SabioDbContext.SabioDbContext db,
        string alias,
        int ptoVta,
        short cbteTipo,
        long numero,
        long docNro,
        decimal impTotal,
        bool testing,
        CancellationToken ct = default)
    {
        try
        {
            // Non-positive keys cannot exist in ARCA, so no ticket is requested for them.
            if (cbteTipo <= 0 || ptoVta <= 0 || numero <= 0)
            {
                return false;
            }

            testing = testing || BasesDemo.EsDemo(db);

            var p = await _sistemaConfigService.GetParametrosAsync(alias);
            var config = ResolverConfig(p, ptoVta, testing);

            if (config is null)
            {
                return false;
            }

            // Testing never reads the company CUIT, so a missing one only blocks production.
            long cuit = testing ? CuitTesting : await ObtenerCuitEmpresaAsync(db, ct);

            if (!testing && cuit == 0)
            {
                return false;
            }

            var token = await _tokenCache.GetAsync(alias, cuit, "wsfe", () => PedirTicketAsync(config, cuit, testing));
            var auth = new FEAuthRequest { Token = token.Token, Sign = token.Sign, Cuit = cuit };
            var wsfe = new ServiceSoapClient(ServiceSoapClient.EndpointConfiguration.ServiceSoap, config.UrlService);

            // Se comparan el documento del receptor y el total, igual que al adoptar un CAE.
            var pedido = new FECAEDetRequest
            {
                DocNro = docNro,
                ImpTotal = (double)Math.Round(impTotal, 2)
            };

            return (await IntentarAdoptarCaeAsync(wsfe, auth, cbteTipo, ptoVta, numero, pedido, ct)).HasValue;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo verificar en ARCA el número {Numero} (alias {Alias}, pv {Pv}, tipo {Tipo}).", numero, alias, ptoVta, cbteTipo);
            return false;
        }
    }

    /// <summary>Separa el comprobante NROCOM (12 dígitos) en punto de venta, número y letra.</summary>
    private static (int PtoVta, int Numero, string Letra) ParseNrocom(string? nrocom)
    {
        var s = (nrocom ?? string.Empty).Trim();
        // Expects at least 13 characters: 4 for point of sale, 8 for number, then the letter. For
        // example "000300000042A" gives 3, 42 and "A". Shorter or non-numeric values throw, and
        // this call runs before the try in SolicitarCaeAsync.
        int ptoVta = int.Parse(s.AsSpan(0, 4), CultureInfo.InvariantCulture);
        int numero = int.Parse(s.AsSpan(4, 8), CultureInfo.InvariantCulture);
        string letra = s.Substring(12, 1);
        return (ptoVta, numero, letra);
    }

    /// <summary>
    /// El CUIT de la empresa (Empresas.Cuit), normalizado a solo dígitos, para el
    /// <c>Cuit</c> del ticket de WSAA y el emisor del QR.
    /// </summary>
    private static async Task<long> ObtenerCuitEmpresaAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var cuit = await db.Empresas
            .AsNoTracking()
            .Select(e => e.Cuit)
            .FirstOrDefaultAsync(ct);

        return (long)Val(cuit);
    }

    /// <summary>
    /// Concepto del comprobante para WSFE (1=Productos, 2=Servicios, 3=Productos y servicios): el
    /// tipo de producto del artículo del primer renglón del asiento; sin tipo, productos.
    /// </summary>
    private static async Task<int> ObtenerConceptoAsync(SabioDbContext.SabioDbContext db, int asiento, CancellationToken ct)
    {
        var tipo = await (from d in db.Detmovcontables.AsNoTracking()
                          join a in db.Articulos.AsNoTracking() on d.Codart equals a.Codigo
                          where d.Asient == asiento
                          orderby d.Reglon
                          select a.Tippro)
            .FirstOrDefaultAsync(ct);

        return tipo == 0 ? 1 : tipo;
    }

    /// <summary>Resuelve la configuración WSFE en línea desde los parámetros de sistema.</summary>
    private static CaeConfig? ResolverConfig(
        Dictionary<string, ParametrosModel> parametros,
        int ptoVta,
        bool testing)
    {
        // Certificado propio (CAECERT).
        if (!parametros.TryGetValue("CAECERT", out var cert) || string.IsNullOrEmpty(cert.Memo1))
        {
            return null; // sin certificado
        }

        // The key uses four digits: point of sale 3 looks up GENCAE0003, then falls back to
        // GENCAE0000.
        if (!parametros.TryGetValue($"GENCAE{ptoVta:D4}", out var genPto))
        {
            parametros.TryGetValue("GENCAE0000", out genPto); // de contingencia
        }

        if (genPto is null)
        {
            return null; // sin configuración de CAE
        }

        // An empty or missing Texto1 means WSFE. Any other service name gives no configuration.
        if ((genPto.Texto1 ?? "wsfe").Trim().ToLowerInvariant() is not ("wsfe" or ""))
        {
            return null; // sólo se soporta WSFE en el adaptador propio.
        }

        string urlAuth = testing
            ? "https://wsaahomo.afip.gov.ar/ws/services/LoginCms"
            : "https://wsaa.afip.gov.ar/ws/services/LoginCms";

        string urlService = testing
            ? "https://wswhomo.afip.gov.ar/wsfev1/service.asmx"
            : "https://servicios1.afip.gov.ar/wsfev1/service.asmx";

        if (genPto.Memo1 is not null && genPto.Memo1.StartsWith("https://")) urlAuth = genPto.Memo1.Trim();
        if (genPto.Memo2 is not null && genPto.Memo2.StartsWith("https://")) urlService = genPto.Memo2.Trim();

        return new CaeConfig
        {
            PfxBase64 = cert.Memo1!,
            UrlAuth = urlAuth,
            UrlService = urlService,
            Debug = genPto.Boole1 == true
        };
    }

    /// <summary>
    /// Pide/renueva el ticket WSAA para el servicio <c>wsfe</c> usando el certificado recibido.
    /// </summary>
    private static Task<AfipTokenInfo> PedirTicketAsync(CaeConfig config, long cuit, bool testing)
    {
        // The ticket login is synchronous, so it runs on the thread pool instead of blocking the
        // caller.
        return Task.Run(() =>
        {
            var loginTicket = new BE_Ws_Afip.LoginTicket();

            byte[] certificado = Convert.FromBase64String(config.PfxBase64);

            // Debug is forced on in testing, whatever GENCAE's Boole1 says.
            loginTicket.ObtenerLoginTicketResponse(
                "wsfe", config.UrlAuth, certificado, config.Debug || testing,
                cuit.ToString(), "");

            return new AfipTokenInfo(loginTicket.Token, loginTicket.Sign, loginTicket.ExpirationTime);
        });
    }

    /// <summary>Último número autorizado de un tipo de comprobante/punto de venta en AFIP.</summary>
    private static async Task<int> ObtenerUltimoAutorizadoAsync(ServiceSoapClient wsfe, FEAuthRequest auth, short cbteTipo, int ptoVta)
    {
        var caeResult = await wsfe.FECompUltimoAutorizadoAsync(auth, ptoVta, cbteTipo);
        var rsp = caeResult.Body.FECompUltimoAutorizadoResult;
        // A null result becomes -1, the same "unknown" value the callers test for.
        return rsp?.CbteNro ?? -1;
    }

    /// <inheritdoc />
    public async Task<int> ObtenerUltimoNumeroAfipAsync(
        SabioDbContext.SabioDbContext db,
        string alias,
        int ptoVta,
        short cbteTipo,
        bool testing,
        CancellationToken ct = default)
    {
        try
        {
            if (cbteTipo <= 0 || ptoVta <= 0)
            {
                return -1;
            }

            testing = testing || BasesDemo.EsDemo(db);

            var p = await _sistemaConfigService.GetParametrosAsync(alias);
            var config = ResolverConfig(p, ptoVta, testing);

            if (config is null)
            {
                return -1;
            }

            long cuit = testing ? CuitTesting : await ObtenerCuitEmpresaAsync(db, ct);

            if (!testing && cuit == 0)
            {
                return -1;
            }

            // Mismo auth key que SolicitarCaeAsync: reusa el ticket cacheado de WSAA.
            var token = await _tokenCache.GetAsync(alias, cuit, "wsfe", () => PedirTicketAsync(config, cuit, testing));
            var auth = new FEAuthRequest { Token = token.Token, Sign = token.Sign, Cuit = cuit };
            var wsfe = new ServiceSoapClient(ServiceSoapClient.EndpointConfiguration.ServiceSoap, config.UrlService);

            return await ObtenerUltimoAutorizadoAsync(wsfe, auth, cbteTipo, ptoVta);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudo consultar el último número AFIP (alias {Alias}, pv {Pv}, tipo {Tipo}).", alias, ptoVta, cbteTipo);
            // -1 here also covers guard and configuration failures, so callers cannot tell those
            // apart from "no answer".
            return -1; // no bloquea la numeración si AFIP no está disponible
        }
    }

    /// <summary>True si el tipo de comprobante es nota de crédito o débito de factura de crédito electrónica (FCE: 202/203, 207/208, 212/213).</summary>
    private static bool EsNotaFce(short cbteTipo) =>
        cbteTipo is 202 or 203 or 207 or 208 or 212 or 213;

    /// <summary>
    /// Busca los comprobantes asociados de un asiento (los DETMOVCONTABLES con CTRASI>0, contraparte
    /// del asiento anterior) y los arma como CbtesAsoc de AFIP: tipo AFIP por Codcom+Letra, punto de
    /// venta, número y fecha del asiento. Se usa para las notas de crédito/débito de factura de
    /// crédito electrónica (FCE), que ARCA exige asociadas a la factura a ajustar (10246).
    /// </summary>
    private static async Task<List<CbteAsoc>> ObtenerCbtesAsociadosAsync(
        SabioDbContext.SabioDbContext db, int asiento, long cuitEmisor, CancellationToken ct)
    {
        var origenes = await db.Detmovcontables
            .AsNoTracking()
            .Where(d => d.Asient == asiento && d.Ctrasi > 0 && d.Ctrasi != asiento)
            .Select(d => d.Ctrasi)
            .Distinct()
            .ToListAsync(ct);

        if (origenes.Count == 0)
        {
            return [];
        }

        var origenesMov = await db.Movcontables
            .AsNoTracking()
            .Where(m => origenes.Contains(m.Asient))
            .Select(m => new { m.Compro, m.Nrocom, m.Fecha })
            .ToListAsync(ct);

        // Tipos de comprobante AFIP, para resolver el tipo de cada asociado.
        var tiposAsoc = await db.Tbl_Compro_Iva
            .AsNoTracking()
            .ToListAsync(ct);

        var cbtes = new List<CbteAsoc>();

        foreach (var o in origenesMov)
        {
            var nrocom = (o.Nrocom ?? string.Empty).Trim();

            if (nrocom.Length < 13)
            {
                continue;
            }

            // The letter is the last character after trimming, and the number is characters 4 to
            // 11. A shorter value is skipped instead of throwing.
            var letra = nrocom[^1..];

            var tipo = tiposAsoc.FirstOrDefault(t =>
                string.Equals(t.Codcom?.Trim(), o.Compro?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.Letra?.Trim(), letra, StringComparison.OrdinalIgnoreCase));

            if (tipo is null)
            {
                continue;
            }

            if (!int.TryParse(nrocom[..4], out var pv) || !long.TryParse(nrocom[4..12], out var nro))
            {
                continue;
            }

            cbtes.Add(new CbteAsoc
            {
                Tipo = tipo.Codigo,
                PtoVta = pv,
                Nro = nro,
                Cuit = cuitEmisor.ToString(CultureInfo.InvariantCulture),
                CbteFch = o.Fecha.ToString("yyyyMMdd")
            });
        }

        return cbtes;
    }

    /// <summary>Construye el request FECAESolicitar (1 comprobante) desde Movcontables y parámetros.</summary>
    private static FECAERequest ConstruirRequest(
        MovcontablesModel mov,
        short cbteTipo,
        int ptoVta,
        int numero,
        string letra,
        short docTipo,
        long docNro,
        string monId,
        short condIvaReceptor,
        int concepto,
        Dictionary<string, ParametrosModel> parametros,
        IReadOnlyList<CbteAsoc> asociados)
    {
        var feCab = new FECAECabRequest
        {
            CantReg = 1,
            CbteTipo = cbteTipo,
            PtoVta = ptoVta
        };

        // Movcontables amounts are in pesos. For example, IVA of 2100 pesos at a rate of 1000 is
        // sent as 2.1.
        double cotiz = monId == "PES" ? 1 : (double)(mov.Tasa ?? 1);

        var feDet = new FECAEDetRequest
        {
            CbteDesde = numero,
            CbteHasta = numero,
            CbteFch = mov.Fecha.ToString("yyyyMMdd"),
            Concepto = concepto,
            DocTipo = docTipo,
            DocNro = docNro,
            MonId = monId,
            MonCotiz = cotiz,
            // RG 5616: condición del receptor; desde julio de 2025 es obligatoria en todos los tipos.
            CondicionIVAReceptorId = condIvaReceptor
        };

        // Monedas distintas de PES (peso argentino): se indica que se cancela en moneda
        // extranjera (CanMisMonExt = "S").
        if (monId != "PES")
        {
            feDet.CanMisMonExt = "S";
        }

        // Vencimiento de pago y período del servicio (Concepto 2=Servicios o 3=Mixto):
        // si la factura tiene fecha de vencimiento, se usa como vencimiento y fin del período.
        if (concepto > 1)
        {
            // Without Fecven, the payment due date and the end of the service period both equal
            // the entry date.
            string fchVto = (mov.Fecven ?? mov.Fecha).ToString("yyyyMMdd");
            feDet.FchVtoPago = fchVto;
            feDet.FchServDesde = mov.Fecha.ToString("yyyyMMdd");
            feDet.FchServHasta = fchVto;
        }

        // Por tipo: notas de crédito/débito y FCE llevan datos adicionales.
        switch (cbteTipo)
        {
            // Notas de débito y crédito (A 2/3, B 7/8, C 12/13, M 52/53): período asociado
            // con la fecha del comprobante.
            case 2:
            case 3:
            case 7:
            case 8:
            case 12:
            case 13:
            case 52:
            case 53:
                feDet.PeriodoAsoc = new Periodo
                {
                    FchDesde = mov.Fecha.ToString("yyyyMMdd"),
                    FchHasta = mov.Fecha.ToString("yyyyMMdd")
                };
                break;
            // Facturas de crédito electrónica (A 201, B 206, C 211): fecha de vencimiento del pago.
            case 201:
            case 206:
            case 211:
                // FCE invoices always carry a payment due date, even with concept 1.
                feDet.FchVtoPago = (mov.Fecven ?? mov.Fecha).ToString("yyyyMMdd");
                break;
            // Notas de débito y crédito de factura de crédito electrónica: los comprobantes
            // asociados que ajustan.
            case 202:    // ND A (FCE)
            case 203:    // NC A (FCE)
            case 207:    // ND B (FCE)
            case 208:    // NC B (FCE)
            case 212:    // ND C (FCE)
            case 213:    // NC C (FCE)
                // The caller already rejects FCE notes with no associated documents, so this
                // branch only copies them.
                if (asociados.Count > 0)
                {
                    feDet.CbtesAsoc = [.. asociados];
                }
                break;
        }

        // Códigos adicionales del WS (WSFEOPCnnn) vigentes para el tipo de comprobante.
        var opcionales = ConstruirOpcionales(parametros, cbteTipo);

        if (opcionales.Length > 0)
        {
            feDet.Opcionales = opcionales;
        }

        // Totales: los importes de Movcontables están en pesos y a AFIP se informan en la
        // moneda de la operación, por eso se dividen por la cotización.
        feDet.ImpIVA = Math.Round((double)((mov.Iva1 ?? 0m) + (mov.Iva2 ?? 0m)) / cotiz, 2);

        // Comprobantes C: el no gravado va en el neto; A/B: en ImpTotConc.
        if (letra == "C")
        {
            // In C documents, the non-taxed amount is added to the net and ImpTotConc stays 0.
            feDet.ImpNeto = Math.Round((double)((mov.Neto1 ?? 0m) + (mov.Neto2 ?? 0m) + (mov.Nograb ?? 0m)) / cotiz, 2);
            feDet.ImpTotConc = 0;
        }
        else
        {
            feDet.ImpNeto = Math.Round((double)((mov.Neto1 ?? 0m) + (mov.Neto2 ?? 0m)) / cotiz, 2);
            feDet.ImpTotConc = Math.Round((double)(mov.Nograb ?? 0m) / cotiz, 2);
        }

        feDet.ImpTrib = Math.Round((double)((mov.Retdgr ?? 0m) + (mov.Retgan ?? 0m) + (mov.Retiva ?? 0m)) / cotiz, 2);

        feDet.ImpTotal = Math.Round((double)mov.Total / cotiz, 2);

        // Con cotización distinta de 1, si la conversión deja una diferencia de centavos con
        // los importes del detalle, ImpTotal se arma con los importes ya redondeados.
        if ((mov.Tasa ?? 1) != 1 && Math.Round(Math.Abs(feDet.ImpTotal - (feDet.ImpIVA + feDet.ImpNeto + feDet.ImpTrib + feDet.ImpTotConc)), 2) > 0.01)
        {
            feDet.ImpTotal = Math.Round(feDet.ImpIVA + feDet.ImpNeto + feDet.ImpTrib + feDet.ImpTotConc, 2);
        }

        // IVA rates and taxes are built after the totals and rounded separately, so their sum can
        // differ from the totals by cents.
        feDet.Iva = ConstruirAlicuotasIva(mov, cotiz, parametros);
        feDet.Tributos = ConstruirTributos(mov, cotiz, cbteTipo);

        return new FECAERequest { FeCabReq = feCab, FeDetReq = [feDet] };
    }

    /// <summary>
    /// Alícuotas de IVA del comprobante para el array Iva de AFIP: una entrada por cada alícuota
    /// con importe (Neto1+Iva1 y Neto2+Iva2) y su código AFIP (<see cref="CodigoAfipIva"/>).
    /// </summary>
    private static AlicIva[]? ConstruirAlicuotasIva(MovcontablesModel mov, double cotiz, Dictionary<string, ParametrosModel> parametros)
    {
        // Without IVA, the Iva array is sent as null, not empty.
        if ((mov.Iva1 ?? 0) + (mov.Iva2 ?? 0) == 0)
        {
            return null;
        }

        var lista = new List<AlicIva>();

        if ((mov.Iva1 ?? 0) != 0)
        {
            lista.Add(new AlicIva
            {
                Id = CodigoAfipIva(mov.Alicu1 ?? 0, parametros),
                Importe = Math.Round((double)(mov.Iva1 ?? 0) / cotiz, 2),
                BaseImp = Math.Round((double)(mov.Neto1 ?? 0) / cotiz, 2)
            });
        }

        if ((mov.Iva2 ?? 0) != 0)
        {
            lista.Add(new AlicIva
            {
                Id = CodigoAfipIva(mov.Alicu2 ?? 0, parametros),
                Importe = Math.Round((double)(mov.Iva2 ?? 0) / cotiz, 2),
                BaseImp = Math.Round((double)(mov.Neto2 ?? 0) / cotiz, 2)
            });
        }

        return [.. lista];
    }

    /// <summary>Tributos del comprobante para el array Tributos de AFIP: percepciones de IIBB, municipales y de IVA.</summary>
    private static Tributo[]? ConstruirTributos(MovcontablesModel mov, double cotiz, short cbteTipo)
    {
        var lista = new List<Tributo>();

        if ((mov.Retdgr ?? 0) != 0)
        {
            lista.Add(new Tributo
            {
                Id = 2, // Impuestos provinciales
                BaseImp = Math.Round((double)(mov.Dednet ?? 0) / cotiz, 2),
                Importe = Math.Round((double)(mov.Retdgr ?? 0) / cotiz, 2),
                Alic = (double)(mov.Dedali ?? 0),
                Desc = cbteTipo > 200 ? "IIBB" : null
            });
        }

        if ((mov.Retgan ?? 0) != 0)
        {
            lista.Add(new Tributo
            {
                Id = 3, // Impuestos municipales
                BaseImp = Math.Round((double)(mov.Dedne2 ?? 0) / cotiz, 2),
                Importe = Math.Round((double)(mov.Retgan ?? 0) / cotiz, 2),
                Alic = (double)(mov.Dedal2 ?? 0),
                Desc = cbteTipo > 200 ? "Muni." : null
            });
        }

        if ((mov.Retiva ?? 0) != 0)
        {
            lista.Add(new Tributo
            {
                Id = 1, // Impuestos nacionales
                BaseImp = Math.Round((double)(mov.Dednog ?? 0) / cotiz, 2),
                Importe = Math.Round((double)(mov.Retiva ?? 0) / cotiz, 2),
                Alic = (double)(mov.Dedper ?? 0),
                Desc = cbteTipo > 200 ? "IVA" : null
            });
        }

        return lista.Count > 0 ? [.. lista] : null;
    }

    /// <summary>
    /// Códigos adicionales del WS (tabla <c>Opcionales</c> del FECAEDetRequest). Se cargan en la
    /// tabla paramétrica como registros <c>WSFEOPCnnn</c>, con el código y valor del opcional
    /// (Texto1/Texto2) y el tipo de comprobante desde/hasta en el que aplica (Numer1/Numer2).
    /// </summary>
    private static Opcional[] ConstruirOpcionales(Dictionary<string, ParametrosModel> parametros, short cbteTipo)
    {
        var lista = new List<Opcional>();

        foreach (var kv in parametros)
        {
            if (!kv.Key.StartsWith("WSFEOPC", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var prm = kv.Value;

            // The range is inclusive. A missing Numer2 counts as 0, so that entry never applies to
            // positive types.
            if (cbteTipo < (int)(prm.Numer1 ?? 0) || cbteTipo > (int)(prm.Numer2 ?? 0))
            {
                continue;
            }

            // Options are returned in dictionary order. An empty array is not sent.
            lista.Add(new Opcional { Id = prm.Texto1, Valor = prm.Texto2 });
        }

        return [.. lista];
    }

    /// <summary>
    /// Código AFIP de la alícuota de IVA (PORIVA*.Numer1 = %, Numer2 = código) según la
    /// tabla paramétrica. Devuelve 0 si no se encuentra.
    /// </summary>
    private static short CodigoAfipIva(decimal alicuota, Dictionary<string, ParametrosModel> parametros)
    {
        foreach (var kv in parametros)
        {
            if (!kv.Key.StartsWith("PORIVA", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The first PORIVA entry with the same percentage wins, in the dictionary's
            // enumeration order.
            if ((kv.Value.Numer1 ?? -1) == alicuota)
            {
                return (short)(kv.Value.Numer2 ?? 0);
            }
        }

        return 0;
    }

    /// <summary>Agrega errores y eventos de AFIP a la respuesta.</summary>
    private static void AgregarMensajes(SolicitarCaeResponseDTO resp, Err[]? errors, Evt[]? events)
    {
        if (errors is not null)
        {
            foreach (var e in errors)
            {
                resp.Errores.Add(new MensajeAfipDTO(e.Code, e.Msg));
            }
        }

        if (events is not null)
        {
            foreach (var e in events)
            {
                resp.Eventos.Add(new MensajeAfipDTO(e.Code, e.Msg));
            }
        }
    }

    /// <summary>Agrega obsolmedornes de AFIP a la respuesta.</summary>
    private static void AgregarObsolmedornes(SolicitarCaeResponseDTO resp, Obs[]? obsolmedornes)
    {
        if (obsolmedornes is null)
        {
            return;
        }

        foreach (var o in obsolmedornes)
        {
            resp.Obsolmedornes.Add(new MensajeAfipDTO(o.Code, o.Msg));
        }
    }

    /// <summary>
    /// Arma la URL del QR de AFIP: los datos del comprobante se codifican en un JSON y van en
    /// Base64 al final de la URL fija de AFIP. <paramref name="ctz"/> es la cotización del
    /// comprobante (1 en pesos).
    /// </summary>
    private static string BuildQrUrl(long cuit, DateTime fecha, int ptoVta, int tipoCmp, long nroCmp, decimal importe, string moneda, decimal ctz, int tipoDocRec, long nroDocRec, decimal cae)
    {
        // Los importes se escriben en InvariantCulture (punto decimal).
        var inv = CultureInfo.InvariantCulture;

        // The amount is the converted ImpTotal in the document's currency. The CAE is
        // written as a number, not a string.
        var json = "{\"ver\":1," +
                   $"\"fecha\":\"{fecha:yyyy-MM-dd}\"," +
                   $"\"cuit\":{cuit}," +
                   $"\"ptoVta\":{ptoVta}," +
                   $"\"tipoCmp\":{tipoCmp}," +
                   $"\"nroCmp\":{nroCmp}," +
                   "\"importe\":" + importe.ToString(inv) + "," + // Importe total de la operación.
                   "\"moneda\":\"" + moneda + "\"," + // Código de moneda AFIP (PES, DOL, ...).
                   "\"ctz\":" + ctz.ToString(inv) + "," + // Cotización de la operación.
                   $"\"tipoDocRec\":{tipoDocRec}," + // Tipo de doc. del receptor.
                   $"\"nroDocRec\":{nroDocRec}," + // Número de doc. del receptor.
                   "\"tipoCodAut\":\"E\"," + // "E" = CAE.
                   "\"codAut\":" + cae.ToString(inv) + "}"; // CAE.

        // The JSON is UTF-8 and then standard Base64, appended after the fixed p= parameter.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        return "https://www.afip.gob.ar/fe/qr/?p=" + encoded;
    }

    /// <summary>Convierte una cadena a decimal (tolerante a guiones y formatos vacíos).</summary>
    private static decimal Val(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return 0;
        }

        // Dashes are removed, so "12-3456-7" becomes 1234567. Anything that is still unparseable
        // gives 0.
        var limpio = s.Replace("-", string.Empty).Trim();

        return decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
