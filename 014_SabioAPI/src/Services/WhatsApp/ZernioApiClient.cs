using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using SabioAPI.Extensions;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Habla con la gateway REST de Zernio (https://zernio.com): el hub de redes
/// sociales que deja conectados el número de WhatsApp de Meta. Cada empresa
/// tiene su propia cuenta en Zernio y por eso su propia clave, que llega con
/// el canal del CRM de esa empresa.
/// </summary>
public class ZernioApiClient : IZernioApiClient
{
    private const string NombreWebhookBase = "MelvaZa CRM";
    private const string RutaWebhooks = "v1/webhooks/settings";

    /// <summary>
    /// La cuenta resuelta de cada canal, para no consultar a Zernio en cada
    /// pedido.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string? Cuenta, bool Sandbox, DateTime Vigencia)> CuentasResueltas = new(StringComparer.Ordinal);

    /// <summary>Un candado por canal mientras se busca su cuenta.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CandadosCuenta = new(StringComparer.Ordinal);

    /// <summary>En qué cuenta vive cada conversación.</summary>
    private static readonly ConcurrentDictionary<string, string> CuentaDeConversacion = new(StringComparer.Ordinal);

    /// <summary>
    /// Vigencia de una cuenta encontrada: el WhatsApp Business se puede
    /// desconectar y aparece una cuenta nueva. Cinco minutos bastan para que
    /// los pedidos que llegan juntos encuentren la misma cuenta sin
    /// consultar a Zernio dos veces.
    /// </summary>
    private static readonly TimeSpan VigenciaCuenta = TimeSpan.FromMinutes(5);

    /// <summary>Vigencia de "no encontré cuenta".</summary>
    private static readonly TimeSpan VigenciaSinCuenta = TimeSpan.FromSeconds(45);

    /// <summary>La ventana de atención de WhatsApp, con margen antes de las 24 h.</summary>
    private static readonly TimeSpan VentanaAtencion = TimeSpan.FromHours(23.5);

    /// <summary>Hasta cuándo está abierta la ventana de cada conversación.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> VentanaAbiertaHasta = new(StringComparer.Ordinal);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>El registro del webhook va de a uno: si dos lo aseguran a la vez no se crea uno de más.</summary>
    private static readonly SemaphoreSlim CandadoWebhook = new(1, 1);
    private static readonly string[] EventosWebhook =
    [
        "message.received",
        "message.sent",
        "message.delivered",
        "message.read",
        "message.failed",
        "reaction.received",
        "message.edited",
        "comment.received",
        "conversation.started",
        "account.disconnected",
        "whatsapp.automatic_event",
    ];

    private readonly HttpClient _http;
    private readonly IConfiguration _configuration;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ICrmCanales _canales;

    // Una instancia con alias fijo (ParaAlias)
    private readonly string? _aliasFijo;
    private readonly CanalCrm? _canalFijo;

    // El mensaje que se le devuelve al agente cuando solo se pudo mandar la
    // plantilla para reabrir la conversación: le dice qué hacer.
    private const string MensajeSoloPlantilla =
        "WhatsApp no deja escribir texto libre: pasaron más de 24 h desde el último mensaje del contacto. " +
        "Se le mandó la plantilla para reabrir la conversación; reenviá tu mensaje cuando conteste.";

    // La ventana de 24 h de WhatsApp: si el contacto no escribió hace más de
    // 24 h, el texto libre se rechaza y solo se manda la plantilla aprobada.
    // Sin su número de celular no se puede mandar plantilla.
    private const string MensajeVentanaCerradaSinTelefono =
        "WhatsApp no deja escribir texto libre: pasaron más de 24 h desde el último mensaje del contacto, y sin su celular no se le puede mandar la plantilla para reabrir la conversación. " +
        "Cargáselo en la ficha.";

    // WhatsApp no deja mandar archivos después de las 24 h del último mensaje
    // del contacto. La plantilla de reapertura solo lleva texto, así que un
    // archivo no se le puede reabrir: el operador tiene que pedirle que
    // escriba primero.
    private const string MensajeArchivoVentanaCerrada =
        "WhatsApp no deja mandar archivos: pasaron más de 24 h desde el último mensaje del contacto.";

    // TikTok rechaza una imagen de más de 3 MB ("Attachment file too large").
    private const int MaxBytesImagenTikTok = 3 * 1024 * 1024;

    // Por encima de esto el archivo no va en el pedido: se sube aparte y se
    // manda por enlace.
    private const int MaxBytesEnElPedido = 4_000_000;

    // La plantilla que manda los comprobantes a los clientes: el encabezado
    // es el documento y el cuerpo llama a la persona por su nombre y le dice
    // qué es. Su texto y orden están fijados en Meta.
    private const string PlantillaDeDocumento = "envio_de_comprobante";
    private const string IdiomaDePlantillaDeDocumento = "es_AR";

    // Lo que cabe en una variable de la plantilla.
    private const int MaxTextoEnPlantilla = 900;

    public void RecordarCuentaDeConversacion(string conversacionId, string cuenta)
        => RecordarCuenta(conversacionId, cuenta);

    public static void RecordarCuenta(string? conversacionId, string? cuenta)
    {
        if (!string.IsNullOrWhiteSpace(conversacionId) && !string.IsNullOrWhiteSpace(cuenta))
            CuentaDeConversacion[conversacionId] = cuenta;
    }

    private async Task<string?> CuentaParaAsync(string? conversacionId, CancellationToken ct)
        => !string.IsNullOrWhiteSpace(conversacionId) && CuentaDeConversacion.TryGetValue(conversacionId, out var cuenta)
            ? cuenta
            : await ResolverCuentaAsync(ct);

    public ZernioApiClient(
        HttpClient http,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor,
        ICrmCanales canales)
        : this(http, configuration, httpContextAccessor, canales, null, null) { }

    private ZernioApiClient(
        HttpClient http,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor,
        ICrmCanales canales,
        string? aliasFijo,
        CanalCrm? canalFijo)
    {
        _http = http;
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
        _canales = canales;
        _aliasFijo = aliasFijo;
        _canalFijo = canalFijo;
    }

    /// <inheritdoc />
    public IZernioApiClient ParaAlias(string alias)
        => new ZernioApiClient(_http, _configuration, _httpContextAccessor, _canales, alias.Trim().ToLowerInvariant(), null);

    /// <inheritdoc />
    public IZernioApiClient ParaCanal(CanalCrm canal)
        => new ZernioApiClient(_http, _configuration, _httpContextAccessor, _canales, canal.Alias, canal);

    /// <inheritdoc />
    public async Task<List<ZernioCuentaDTO>> ListarCuentasAsync(CancellationToken ct = default)
    {
        var respuesta = await LeerAsync<ZernioCuentasRespuestaDTO>("v1/accounts", ct);
        return respuesta?.Accounts.Where(c => !string.IsNullOrWhiteSpace(c.Id)).ToList() ?? [];
    }

    public string? Alias => _aliasFijo
        ?? (_httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated == true
            ? _httpContextAccessor.HttpContext.User.GetAlias()
            : null)
        ?? _configuration["Settings:SabioIA:WhatsApp:DefaultAlias"];

    private CanalCrm? Canal => _canalFijo ?? _canales.Obtener(Alias);

    /// <summary>
    /// Sin alias fijo, el usuario del request tiene que poder usar el canal
    /// del CRM: una empresa sin canal propio no usa Zernio, ni el de otra.
    /// </summary>
    private bool UsuarioAjenoAlCanal()
        => _aliasFijo is null && !CrmWhatsAppCanal.UsuarioDelRequestPuedeUsarCanal(_configuration, _httpContextAccessor.HttpContext);

    public bool Habilitado => Canal is not null;

    /// <inheritdoc />
    public async Task<string?> ResolverCuentaAsync(CancellationToken ct = default)
        => (await ResolverCuentaConTipoAsync(ct)).Cuenta;

    private async Task<(string? Cuenta, bool Sandbox)> ResolverCuentaConTipoAsync(CancellationToken ct)
    {
        var canal = Canal;
        if (canal is null) return (null, false);

        var llave = $"{canal.Alias}|{canal.ApiKey.GetHashCode()}|{canal.CuentaWhatsApp}";

        if (CuentasResueltas.TryGetValue(llave, out var guardada) && guardada.Vigencia > DateTime.UtcNow)
            return (guardada.Cuenta, guardada.Sandbox);

        // Que no se consulte Zernio dos veces cuando llegan varias preguntas juntas.
        var candado = CandadosCuenta.GetOrAdd(llave, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            if (CuentasResueltas.TryGetValue(llave, out guardada) && guardada.Vigencia > DateTime.UtcNow)
                return (guardada.Cuenta, guardada.Sandbox);

            var (cuenta, esSandbox) = await DescubrirCuentaAsync(canal, ct);

            CuentasResueltas[llave] = (cuenta, esSandbox,
                DateTime.UtcNow.Add(cuenta is null ? VigenciaSinCuenta : VigenciaCuenta));

            return (cuenta, esSandbox);
        }
        finally
        {
            candado.Release();
        }
    }

    private async Task<(string? Cuenta, bool Sandbox)> DescubrirCuentaAsync(CanalCrm canal, CancellationToken ct)
    {
        // 1) Las cuentas de WhatsApp que Zernio ya tiene conectadas.
        var cuentas = await LeerAsync<ZernioCuentasRespuestaDTO>("v1/accounts", ct);
        var conectadas = cuentas?.Accounts
            .Where(c => string.Equals(c.Platform, "whatsapp", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(c.Id))
            .ToList()
            ?? [];

        // 2) Los números de WhatsApp: comprar el número en Zernio no
        //    conecta a Meta, por eso el número puede existir y no figurar
        //    entre las cuentas. Un número sin cuenta social todavía no
        //    terminó la conexión con Meta, así que no sirve para mover
        //    un solo mensaje.
        var numeros = await LeerAsync<ZernioNumerosRespuestaDTO>("v1/whatsapp/phone-numbers", ct);
        var conCuenta = numeros?.Numbers
            .Where(n => !string.IsNullOrWhiteSpace(n.CuentaSocial))
            .ToList()
            ?? [];

        if (conectadas.Count == 0 && numeros?.Numbers.Count > 0 && conCuenta.Count == 0)
            MyLogger.logger.Warning(
                "[Zernio] Hay {Comprados} número(s) comprado(s) pero ninguno tiene cuenta social. Falta terminar la conexión WhatsApp/Meta en el panel de Zernio.",
                numeros.Numbers.Count);

        // 3) La cuenta de la empresa (CRM → Canales) manda si hay varios
        //    números: mandar desde la de otro no llega.
        var configurada = canal.CuentaWhatsApp;
        var hayVarias = conectadas.Select(c => c.Id)
            .Concat(conCuenta.Select(n => n.CuentaSocial!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        if (configurada is null && !canal.DesdeAppsettings && hayVarias > 1)
        {
            // Una clave en la base tiene que decir su número: sin ese dato no
            // hay cómo saber cuál de las cuentas es la de esta empresa.
            MyLogger.logger.Warning(
                "[Zernio] La clave de {Alias} tiene varios números de WhatsApp: hay que elegir el de la empresa en CRM → Canales",
                canal.Alias);
            return (null, false);
        }

        if (configurada is not null)
        {
            if (conectadas.Any(c => string.Equals(c.Id, configurada, StringComparison.OrdinalIgnoreCase))) return (configurada, false);
            if (conCuenta.Any(n => string.Equals(n.CuentaSocial, configurada, StringComparison.OrdinalIgnoreCase))) return (configurada, false);
            // La cuenta configurada puede ser la del sandbox.
            return (configurada, string.Equals(configurada, numeros?.Sandbox?.AccountId, StringComparison.OrdinalIgnoreCase));
        }

        if (conectadas.Count > 0) return (conectadas[0].Id, false);
        if (conCuenta.Count > 0) return (conCuenta[0].CuentaSocial, false);

        // Sin número conectado, el canal con el sandbox habilitado todavía
        // puede operar. El canal con el sandbox apagado, en cambio, no tiene
        // con qué responder todavía.
        if (!canal.UsarSandbox) return (null, false);

        var sandbox = numeros?.Sandbox?.AccountId;
        return string.IsNullOrWhiteSpace(sandbox) ? (null, false) : (sandbox, true);
    }

    /// <inheritdoc />
    public async Task<ConexionWhatsAppDTO> ObtenerConexionAsync(CancellationToken ct = default)
    {
        var conexion = new ConexionWhatsAppDTO
        {
            WebhookUrl = Canal?.WebhookUrl
        };

        if (UsuarioAjenoAlCanal())
        {
            conexion.Estado = "deshabilitado";
            conexion.Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.";
            conexion.WebhookUrl = null;
            return conexion;
        }

        if (!Habilitado)
        {
            conexion.Estado = "deshabilitado";
            conexion.Error = "El canal de WhatsApp está deshabilitado en la configuración.";
            return conexion;
        }

        try
        {
            var cuentas = await LeerAsync<ZernioCuentasRespuestaDTO>("v1/accounts", ct);
            conexion.ProveedorDisponible = cuentas is not null;

            var (cuentaId, esSandbox) = await ResolverCuentaConTipoAsync(ct);
            if (string.IsNullOrWhiteSpace(cuentaId))
            {
                conexion.Error = Canal?.UsarSandbox == true
                    ? "Zernio no tiene ningún número de WhatsApp conectado ni sandbox disponible."
                    : "WhatsApp todavía no está conectado en Zernio. Comprar el número no alcanza: hay que terminar la conexión con Meta (OTP) en el panel.";
                return conexion;
            }

            conexion.AccountId = cuentaId;
            conexion.Estado = "conectado";
            conexion.EsSandbox = esSandbox;

            var cuenta = cuentas?.Accounts.FirstOrDefault(c => string.Equals(c.Id, cuentaId, StringComparison.OrdinalIgnoreCase));
            if (cuenta is not null)
            {
                conexion.Numero = cuenta.Username;
                conexion.NombrePerfil = cuenta.DisplayName;
                conexion.FotoPerfilUrl = cuenta.ProfilePictureUrl;
            }

            if (conexion.EsSandbox)
            {
                var numeros = await LeerAsync<ZernioNumerosRespuestaDTO>("v1/whatsapp/phone-numbers", ct);
                conexion.Numero ??= numeros?.Sandbox?.PhoneNumber;
                conexion.NombrePerfil ??= "Sandbox de Zernio";

                // Se muestra la primera sesión del sandbox, si la hay.
                var sesiones = await ListarSesionesSandboxAsync(ct);
                conexion.SesionSandbox = sesiones.FirstOrDefault();
            }

            // La cantidad de chats se le pregunta a Zernio cada vez.
            var conversaciones = await ListarConversacionesAsync(ct);
            conexion.CantidadChats = conversaciones.Count;

            conexion.WebhookRegistrado = await WebhookRegistradoAsync(ct);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo consultar el estado del canal de WhatsApp");
            conexion.Error = "No se pudo contactar a Zernio.";
        }

        return conexion;
    }

    /// <inheritdoc />
    public async Task<List<ZernioConversacionDTO>> ListarConversacionesAsync(CancellationToken ct = default)
    {
        // El chat de una empresa no se le muestra a otra.
        if (UsuarioAjenoAlCanal()) return [];

        var todos = new List<ZernioConversacionDTO>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var (cuenta, esSandbox) = await ResolverCuentaConTipoAsync(ct);

        // WhatsApp primero, y por la cuenta conectada: se pasa el `accountId`,
        // así Zernio busca en esa cuenta y no en todas las redes. En Sandbox
        // el selector no aplica y la gateway sola ya entrega los chats del
        // número de prueba.
        if (!string.IsNullOrWhiteSpace(cuenta))
        {
            var filtroCuenta = esSandbox ? string.Empty : "&accountId=" + Uri.EscapeDataString(cuenta);

            // Pagina, hasta 500 conversaciones.
            for (var offset = 0; offset < 500; offset += LimiteConversaciones)
            {
                var paginaActual = await LeerAsync<ZernioConversacionesRespuestaDTO>(
                    $"v1/inbox/conversations?platform=whatsapp{filtroCuenta}&limit={LimiteConversaciones}&offset={offset}&sortOrder=desc",
                    ct);
                var paginaConversaciones = paginaActual?.Data ?? [];
                if (paginaConversaciones.Count == 0) break;

                // Hay gateways que ignoran el límite y los filtros: se revisa
                // cada ficha también del lado del CRM y se detiene la página
                // apenas no rinde nada nuevo.
                var nuevasEnPgina = 0;
                foreach (var conversacion in paginaConversaciones)
                {
                    if (string.IsNullOrWhiteSpace(conversacion.Id)) continue;
                    if (!esSandbox && !string.Equals(conversacion.AccountId, cuenta, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!vistos.Add(conversacion.Id)) continue;
                    todos.Add(conversacion);
                    nuevasEnPgina++;
                }

                if (nuevasEnPgina == 0 || paginaConversaciones.Count < LimiteConversaciones) break;
            }

            foreach (var conversacion in todos)
            {
                conversacion.Platform ??= "whatsapp";
                RecordarCuentaDeConversacion(conversacion.Id, conversacion.AccountId ?? cuenta);
            }
        }

        // Y las redes sociales, por las cuentas que están conectadas: el inbox
        // unificado de Zernio trae Instagram, Facebook y TikTok aparte del de
        // WhatsApp, cada uno con su cuenta.
        foreach (var (filtroCuenta, cuentaRed) in Canal?.CuentasRedes ?? new Dictionary<string, string>())
        {
            if (string.Equals(filtroCuenta, "threads", StringComparison.OrdinalIgnoreCase)) continue; // no da DMs ni comentarios

            var respuesta = await LeerAsync<ZernioConversacionesRespuestaDTO>(
                $"v1/inbox/conversations?accountId={Uri.EscapeDataString(cuentaRed)}&limit={LimiteConversaciones}&sortOrder=desc",
                ct);

            foreach (var conversacion in respuesta?.Data ?? [])
            {
                // Una conversación sin `platform` o sin `accountId` toma los
                // de la red por la que se pidió.
                if (string.IsNullOrWhiteSpace(conversacion.Id) || !vistos.Add(conversacion.Id)) continue;
                conversacion.Platform ??= filtroCuenta.ToLowerInvariant();
                conversacion.AccountId ??= cuentaRed;
                RecordarCuentaDeConversacion(conversacion.Id, conversacion.AccountId);
                todos.Add(conversacion);
            }
        }

        return todos;
    }

    /// <summary>
    /// Cuántas conversaciones se le piden a Zernio de una sola vez.
    /// </summary>
    private const int LimiteConversaciones = 100;

    /// <inheritdoc />
    public async Task<ZernioMensajeDTO?> ObtenerUltimoMensajeAsync(string conversacionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(conversacionId)) return null;

        // Una página chica alcanza para saber cuál es el último mensaje de la
        // conversación y qué dijo.
        var mensajes = await ListarMensajesOrdenAsync(conversacionId, limite: 20, sortOrder: "desc", ct);
        if (mensajes.Count == 0)
            mensajes = await ListarMensajesAsync(conversacionId, limite: 30, ct);

        var items = mensajes.Where(m => !m.IsDeleted).ToList();
        if (items.Count == 0) return null;

        // La página puede venir en cualquier orden: gana el extremo con la
        // fecha más reciente.
        if (items.Count == 1) return items[0];

        var primero = items[0].CreatedAt;
        var ultimo = items[^1].CreatedAt;
        if (primero.HasValue && ultimo.HasValue && primero > ultimo) return items[0];

        return items[^1];
    }

    /// <inheritdoc />
    public async Task<DateTime?> ObtenerUltimoEntranteAsync(string conversacionId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(conversacionId)) return null;

        // Lo que dijo la última persona, venga o no al final del chat. Una
        // página más honda que la del último mensaje, para alcanzar el
        // entrante más reciente aunque haya varios mensajes nuestros después.
        var entrantes = await ListarMensajesOrdenAsync(conversacionId, limite: 50, sortOrder: "desc", ct);
        var ultimo = UltimoEntrante(entrantes);
        if (ultimo is not null) AnotarVentana(conversacionId, ultimo.Value);
        return ultimo;
    }

    /// <summary>El mensaje entrante más reciente de una página de mensajes, si hay alguno.</summary>
    private static DateTime? UltimoEntrante(IEnumerable<ZernioMensajeDTO> mensajes)
    {
        var fechas = mensajes
            .Where(m => string.Equals(m.Direction, "incoming", StringComparison.OrdinalIgnoreCase)
                && m.CreatedAt.HasValue)
            .Select(m => m.CreatedAt!.Value.ToUniversalTime())
            .ToList();

        return fechas.Count > 0 ? fechas.Max() : null;
    }

    /// <summary>
    /// Anota hasta cuándo está abierta la ventana de atención de la
    /// conversación, según el último mensaje que mandó el contacto, para que
    /// el próximo envío no tenga que volver a preguntarlo.
    /// </summary>
    private static void AnotarVentana(string conversacionId, DateTime ultimoEntranteUtc)
    {
        var hasta = ultimoEntranteUtc + VentanaAtencion;
        var ahora = DateTime.UtcNow;
        if (hasta <= ahora) return;

        // También se barre lo vencido, para que el diccionario no crezca con
        // cada conversación.
        foreach (var vencida in VentanaAbiertaHasta.Where(v => v.Value <= ahora).Select(v => v.Key).ToList())
            VentanaAbiertaHasta.TryRemove(vencida, out _);

        VentanaAbiertaHasta.AddOrUpdate(conversacionId, hasta, (_, anterior) => anterior > hasta ? anterior : hasta);
    }

    /// <summary>
    /// ¿La ventana de atención de la conversación sigue abierta?, o null si
    /// no se puede saber — un null se trata igual que un sí: que Meta
    /// rechace el texto cuesta menos que un aviso equivocado.
    /// </summary>
    private async Task<bool?> VentanaAbiertaAsync(string conversacionId, CancellationToken ct)
    {
        if (VentanaAbiertaHasta.TryGetValue(conversacionId, out var hasta) && hasta > DateTime.UtcNow)
            return true;

        var mensajes = await ListarMensajesOrdenAsync(conversacionId, limite: 50, sortOrder: "desc", ct);
        if (mensajes.Count == 0) return null;

        var ultimo = UltimoEntrante(mensajes);
        if (ultimo is not { } ultimoUtc) return false;

        AnotarVentana(conversacionId, ultimoUtc);
        return ultimoUtc + VentanaAtencion > DateTime.UtcNow;
    }

    /// <inheritdoc />
    public async Task<List<ZernioMensajeDTO>> ListarMensajesAsync(string conversacionId, int limite, CancellationToken ct = default)
    {
        // Se piden del final (`desc`), así la página trae lo más reciente, y
        // se devuelven en orden cronológico.
        var mensajes = await ListarMensajesOrdenAsync(conversacionId, limite, sortOrder: "desc", ct);
        return mensajes.OrderBy(m => m.CreatedAt ?? DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Los mensajes de una conversación, en el orden que se pide al
    /// servidor: <c>asc</c> empieza por el primero y <c>desc</c> por el
    /// último, de manera que una página chica alcanza para conocer el final
    /// sin arrastrar todo lo que hubo antes.
    /// </summary>
    private async Task<List<ZernioMensajeDTO>> ListarMensajesOrdenAsync(
        string conversacionId,
        int limite,
        string sortOrder,
        CancellationToken ct)
    {
        if (UsuarioAjenoAlCanal()) return [];

        var cuenta = await CuentaParaAsync(conversacionId, ct);
        if (string.IsNullOrWhiteSpace(cuenta) || string.IsNullOrWhiteSpace(conversacionId)) return [];

        var limiteSeguro = Math.Clamp(limite, 1, 100);
        var orden = string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
        var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages" +
            $"?accountId={Uri.EscapeDataString(cuenta)}&limit={limiteSeguro}&sortOrder={orden}";

        var respuesta = await LeerAsync<ZernioMensajesRespuestaDTO>(ruta, ct);
        return respuesta?.Messages ?? [];
    }

    /// <inheritdoc />
    public async Task<EnvioWhatsAppResultado> EnviarTextoAsync(
        string? conversacionId,
        string? telefono,
        string texto,
        string? replyTo = null,
        string? textoEnPlantilla = null,
        CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado)
            return new(false, Error: "El canal de WhatsApp está deshabilitado en la configuración.");

        var cuenta = await ResolverCuentaAsync(ct);

        if (!string.IsNullOrWhiteSpace(conversacionId))
        {
            // En texto libre WhatsApp solo acepta el chat con un mensaje del
            // contacto de hace menos de 24 h. Después de ese plazo Meta lo
            // rechaza, así que:
            //   - la ventana está abierta (o no se sabe) → se manda en la
            //     conversación;
            //   - está cerrada, pero hay un teléfono → se manda la plantilla
            //     para reabrir la ventana;
            //   - está cerrada y no hay teléfono → no se puede escribirle:
            //     se le dice al agente que falta el número.
            // Las conversaciones de las otras redes no tienen esa ventana.
            var cuentaConversacion = await CuentaParaAsync(conversacionId, ct) ?? cuenta;
            if (string.IsNullOrWhiteSpace(cuentaConversacion))
                return new(false, Error: "No hay ninguna cuenta conectada en Zernio para esta conversación.");

            var esWhatsApp = string.Equals(cuentaConversacion, cuenta, StringComparison.OrdinalIgnoreCase);
            var ventanaAbierta = esWhatsApp ? await VentanaAbiertaAsync(conversacionId, ct) : null;

            if (ventanaAbierta == false && string.IsNullOrWhiteSpace(telefono))
                return new(false, Error: MensajeVentanaCerradaSinTelefono);

            if (ventanaAbierta != false)
            {
                var enConversacion = await EnviarEnConversacionAsync(cuentaConversacion, conversacionId, texto, replyTo, ct);
                if (enConversacion.Ok || !esWhatsApp || string.IsNullOrWhiteSpace(telefono) || !EsVentanaCerrada(enConversacion.Error))
                    return enConversacion;

                MyLogger.logger.Warning(
                    "[Zernio] La ventana de 24 h de la conversación {Conversacion} está cerrada, se reabre con plantilla: {Error}",
                    conversacionId, enConversacion.Error);
            }
        }

        if (string.IsNullOrWhiteSpace(cuenta))
            return new(false, Error: "No hay ningún número de WhatsApp conectado en Zernio.");

        if (string.IsNullOrWhiteSpace(telefono))
            return new(false, Error: "Falta el teléfono del destinatario.");

        // Una plantilla con una sola variable lleva el mensaje del agente;
        // sin variable, la plantilla solo reabre la conversación.
        var conTexto = await VariablesDePlantillaAsync(cuenta, Canal!.PlantillaInicial, Canal.PlantillaIdioma, ct) == 1;
        IReadOnlyList<string> parametros = conTexto ? [ParaPlantilla(textoEnPlantilla ?? texto)] : [];

        var plantilla = await MandarPlantillaAsync(cuenta, telefono, Canal.PlantillaInicial, Canal.PlantillaIdioma, parametros, ct);

        // La plantilla sin variable solo reabre la ventana de 24 h: el texto
        // libre del mensaje todavía no entró, por eso se le dice a la
        // persona que lo reenvíe cuando le contesten.
        return plantilla.Ok && !conTexto
            ? new(false, Error: MensajeSoloPlantilla, plantilla.ConversacionId, plantilla.MessageId)
            : plantilla;
    }

    /// <inheritdoc />
    public async Task<EnvioWhatsAppResultado> EnviarBotonesAsync(
        string? conversacionId,
        string texto,
        IReadOnlyList<(string Id, string Titulo)> botones,
        CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado || string.IsNullOrWhiteSpace(conversacionId))
            return new(false, Error: "No hay una conversación abierta para mandar los botones.");

        var cuentaWhatsApp = await ResolverCuentaAsync(ct);
        var cuenta = await CuentaParaAsync(conversacionId, ct) ?? cuentaWhatsApp;
        if (string.IsNullOrWhiteSpace(cuenta))
            return new(false, Error: "No hay ninguna cuenta conectada en Zernio para esta conversación.");

        if (!string.Equals(cuenta, cuentaWhatsApp, StringComparison.OrdinalIgnoreCase))
        {
            // Fuera de WhatsApp no hay botones: las opciones van escritas y
            // numeradas.
            var opciones = string.Join("\n", botones.Select((b, i) => $"{i + 1}. {b.Titulo}"));
            return await EnviarEnConversacionAsync(cuenta, conversacionId, texto + "\n\n" + opciones, null, ct);
        }

        try
        {
            var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages";
            var cuerpo = new Dictionary<string, object?>
            {
                ["accountId"] = cuenta,
                // El `message` es el cuerpo del propio mensaje interactivo.
                ["message"] = texto,
                ["interactive"] = new
                {
                    type = "button",
                    body = new { text = texto },
                    action = new
                    {
                        // WhatsApp admite como mucho tres.
                        buttons = botones.Take(3).Select(b => new
                        {
                            type = "reply",
                            reply = new
                            {
                                id = b.Id,
                                // El título de un botón de respuesta tiene
                                // veinte caracteres de cupo.
                                title = b.Titulo.Length > 20 ? b.Titulo[..20] : b.Titulo,
                            }
                        }).ToList()
                    }
                }
            };

            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, ruta, cuerpo, ct);
            var cuerpoRespuesta = await respuesta.Content.ReadAsStringAsync(ct);

            return respuesta.IsSuccessStatusCode
                ? new(true, ConversacionId: conversacionId, MessageId: ExtraerMessageId(cuerpoRespuesta))
                : new(false, Error: DescribirError(respuesta.StatusCode, cuerpoRespuesta));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] Falló el envío de botones a la conversación {Conversacion}", conversacionId);
            return new(false, Error: "No se pudieron mandar los botones.");
        }
    }

    /// <summary>
    /// Que WhatsApp rechazó el mensaje porque se le manda afuera de la
    /// ventana de 24 h o sin una plantilla aprobada: 131047, "re-engagement",
    /// "TEMPLATE_REQUIRED", "24 hour".
    /// </summary>
    private static bool EsVentanaCerrada(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return false;
        return error.Contains("131047", StringComparison.Ordinal)
            || error.Contains("re-engagement", StringComparison.OrdinalIgnoreCase)
            || error.Contains("TEMPLATE_REQUIRED", StringComparison.OrdinalIgnoreCase)
            || error.Contains("24-hour", StringComparison.OrdinalIgnoreCase)
            || error.Contains("24 hour", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<EnvioWhatsAppResultado> EnviarMediaAsync(
        string? conversacionId,
        byte[] contenido,
        string nombreArchivo,
        string mimeType,
        string texto,
        string? replyTo = null,
        CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado)
            return new(false, Error: "El canal de WhatsApp está deshabilitado en la configuración.");

        if (string.IsNullOrWhiteSpace(conversacionId))
            return new(false, Error: "WhatsApp no acepta archivos sin una conversación abierta.");

        var cuenta = await CuentaParaAsync(conversacionId, ct);
        if (string.IsNullOrWhiteSpace(cuenta))
            return new(false, Error: "No hay ningún número de WhatsApp conectado en Zernio.");

        // Fuera de la ventana de 24 h WhatsApp no acepta archivos, y la
        // plantilla de reapertura no los lleva.
        if (string.Equals(cuenta, await ResolverCuentaAsync(ct), StringComparison.OrdinalIgnoreCase)
            && await VentanaAbiertaAsync(conversacionId, ct) == false)
            return new(false, Error: MensajeArchivoVentanaCerrada);

        try
        {
            var mime = string.IsNullOrWhiteSpace(mimeType) ? MediaTypeNames.Application.Octet : mimeType;
            var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages";

            // TikTok no acepta archivos: una imagen pasa como enlace (hasta
            // 3 MB), cualquier otra cosa se avisa por texto.
            if (EsCuentaDeTikTok(cuenta))
            {
                if (!EsImagenParaTikTok(mime, contenido.Length))
                    return await EnviarEnlaceDeArchivoAsync(conversacionId, contenido, nombreArchivo, mime, texto, ct);

                if (!SoloFirma(texto))
                {
                    var texto1 = await EnviarTextoAsync(conversacionId, null, texto, null, null, ct);
                    if (!texto1.Ok) return texto1;
                }

                texto = null;
            }

            // Los encabezados van en UTF-8: un nombre con acento no rompe el
            // formulario.
            using var formulario = new MultipartContent("form-data") { HeaderEncodingSelector = (_, _) => Encoding.UTF8 };

            AgregarCampo(formulario, new StringContent(cuenta), "accountId");

            if (!string.IsNullOrWhiteSpace(texto))
                AgregarCampo(formulario, new StringContent(texto), "message");

            // Cita el mensaje al que se está respondiendo.
            if (!string.IsNullOrWhiteSpace(replyTo))
                AgregarCampo(formulario, new StringContent(replyTo), "replyTo");

            // Un archivo grande se sube aparte y se manda por enlace.
            if (contenido.Length > MaxBytesEnElPedido)
                return await EnviarMediaPorEnlaceAsync(conversacionId, cuenta, contenido, nombreArchivo, mime, texto, replyTo, ct);

            if (EsNotaDeVoz(mime))
                AgregarCampo(formulario, new StringContent("true"), "voiceNote");

            var archivo = new ByteArrayContent(contenido);
            archivo.Headers.ContentType = new MediaTypeHeaderValue(mime);
            AgregarCampo(formulario, archivo, "attachment", nombreArchivo);

            using var respuesta = await EnviarAsync(HttpMethod.Post, ruta, formulario, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
                return new(false, Error: DescribirError(respuesta.StatusCode, cuerpo));

            return new(true, ConversacionId: conversacionId, MessageId: ExtraerMessageId(cuerpo));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] Falló el envío del archivo {Archivo} a la conversación {Conversacion}",
                nombreArchivo, conversacionId);
            return new(false, Error: "No se pudo enviar el archivo por WhatsApp.");
        }
    }

    private bool EsCuentaDeTikTok(string cuenta)
        => Canal?.CuentasRedes.Any(r =>
            string.Equals(r.Key, "tiktok", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Value, cuenta, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Una imagen jpg o png de hasta 3 MB: lo único que TikTok acepta como
    /// archivo por API.
    /// </summary>
    private static bool EsImagenParaTikTok(string tipo, int bytes)
        => bytes <= MaxBytesImagenTikTok
        && tipo.ToLowerInvariant() is "image/jpeg" or "image/jpg" or "image/png";

    /// <summary>
    /// ¿No queda nada escrito por fuera de la firma? El texto de los
    /// documentos termina así, con dos puntos y sin una línea de más abajo.
    /// </summary>
    private static bool SoloFirma(string? texto)
        => string.IsNullOrWhiteSpace(texto) || (texto.TrimEnd().EndsWith(':') && !texto.Contains('\n'));

    /// <summary>
    /// El audio que se manda marcado como nota de voz.
    /// </summary>
    private static bool EsNotaDeVoz(string mimeType)
        => mimeType.Equals("audio/webm", StringComparison.OrdinalIgnoreCase)
        || mimeType.Equals("audio/ogg", StringComparison.OrdinalIgnoreCase)
        || mimeType.Equals("audio/opus", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El archivo no cabe en el pedido: se sube al almacenamiento de Zernio
    /// (`v1/media/presign`) y el mensaje va con el enlace.
    /// </summary>
    private async Task<EnvioWhatsAppResultado> EnviarMediaPorEnlaceAsync(
        string conversacionId,
        string cuenta,
        byte[] contenido,
        string nombreArchivo,
        string tipo,
        string? texto,
        string? replyTo,
        CancellationToken ct)
    {
        var (url, error) = await SubirAlAlmacenamientoAsync(contenido, nombreArchivo, tipo, ct);
        if (url is null) return new(false, Error: error);

        var clase = tipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image"
            : tipo.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "video"
            : tipo.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? "audio" : "file";
        var cuerpo = new Dictionary<string, object?>
        {
            ["accountId"] = cuenta,
            ["attachmentUrl"] = url,
            ["attachmentType"] = clase,
        };
        if (clase == "file") cuerpo["attachmentName"] = nombreArchivo;
        if (!string.IsNullOrWhiteSpace(texto)) cuerpo["message"] = texto;
        if (!string.IsNullOrWhiteSpace(replyTo)) cuerpo["replyTo"] = replyTo;

        var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages";
        using var envio = await EnviarJsonAsync(HttpMethod.Post, ruta, cuerpo, ct);
        var cuerpoEnvio = await envio.Content.ReadAsStringAsync(ct);

        return envio.IsSuccessStatusCode
            ? new(true, ConversacionId: conversacionId, MessageId: ExtraerMessageId(cuerpoEnvio))
            : new(false, Error: DescribirError(envio.StatusCode, cuerpoEnvio));
    }

    /// <summary>
    /// Para la red que no acepta el archivo: se sube y se manda el enlace
    /// como texto.
    /// </summary>
    private async Task<EnvioWhatsAppResultado> EnviarEnlaceDeArchivoAsync(
        string conversacionId,
        byte[] contenido,
        string nombreArchivo,
        string tipo,
        string? texto,
        CancellationToken ct)
    {
        var (url, error) = await SubirAlAlmacenamientoAsync(contenido, nombreArchivo, tipo, ct);
        if (url is null) return new(false, Error: error);

        // Un mensaje de texto con la firma y, debajo, el enlace al archivo.
        var aviso = nombreArchivo + ": " + url;
        return await EnviarTextoAsync(conversacionId, null,
            string.IsNullOrWhiteSpace(texto) ? aviso : texto.TrimEnd() + "\n" + aviso, null, null, ct);
    }

    private async Task<(string? Url, string? Error)> SubirAlAlmacenamientoAsync(byte[] contenido, string nombreArchivo, string tipo, CancellationToken ct)
    {
        Dictionary<string, object?> pedido = new()
        {
            ["filename"] = NombreArchivoParaFormulario(nombreArchivo),
            ["contentType"] = tipo,
            ["size"] = contenido.Length,
        };

        using var hoja = await EnviarJsonAsync(HttpMethod.Post, "v1/media/presign", pedido, ct);
        var cuerpo = await hoja.Content.ReadAsStringAsync(ct);

        if (!hoja.IsSuccessStatusCode)
            return (null, $"Un archivo de {contenido.Length / 1024 / 1024} MB no se pudo preparar para enviar: {DescribirError(hoja.StatusCode, cuerpo)}");

        using var datos = JsonDocument.Parse(cuerpo);
        var uploadUrl = datos.RootElement.GetProperty("uploadUrl").GetString();
        var publicUrl = datos.RootElement.GetProperty("publicUrl").GetString();

        using var contenidoArchivo = new ByteArrayContent(contenido);
        contenidoArchivo.Headers.ContentType = new MediaTypeHeaderValue(tipo);

        // El enlace de subida ya va firmado: se sube sin la clave de Zernio.
        using var subida = await HttpSinCredenciales.PutAsync(uploadUrl, contenidoArchivo, ct);
        if (!subida.IsSuccessStatusCode) return (null, "No se pudo subir el archivo para mandarlo.");
        return (publicUrl, null);
    }

    /// <summary>
    /// Agrega un campo al formulario con su Content-Disposition y, si es un
    /// archivo, su nombre.
    /// </summary>
    private static void AgregarCampo(MultipartContent formulario, HttpContent campo, string nombre, string? archivo = null)
    {
        var disposicion = $"form-data; name=\"{nombre}\"";
        if (archivo is not null)
            disposicion += $"; filename=\"{NombreArchivoParaFormulario(archivo)}\"";
        campo.Headers.TryAddWithoutValidation("Content-Disposition", disposicion);
        formulario.Add(campo);
    }

    /// <summary>
    /// El nombre con el que el formulario identifica al archivo (ver
    /// <c>AgregarCampo</c>), sin caracteres de control ni comillas.
    /// </summary>
    private static string NombreArchivoParaFormulario(string nombre)
    {
        var limpio = new string(nombre.Where(c => !char.IsControl(c))
            .Select(c => c switch { '"' => '\'', '\\' => '_', _ => c })
            .ToArray()).Trim();
        return string.IsNullOrEmpty(limpio) ? "archivo" : limpio;
    }

    /// <inheritdoc />
    public async Task<AdjuntoWhatsApp?> DescargarMediaAsync(string url, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal()) return null;

        if (!Habilitado || string.IsNullOrWhiteSpace(url)) return null;

        var destino = ResolverUrlAdjunto(url);
        if (destino is null) return null;

        try
        {
            using var respuesta = EsHostDeZernio(destino)
                ? await EnviarAsync(HttpMethod.Get, destino.ToString(), null, ct)
                : await HttpSinCredenciales.GetAsync(destino, ct);

            if (!respuesta.IsSuccessStatusCode)
            {
                MyLogger.logger.Warning("[Zernio] El adjunto {Url} no está disponible ({Codigo})", url, (int)respuesta.StatusCode);
                return null;
            }

            var datos = await respuesta.Content.ReadAsByteArrayAsync(ct);
            var tipo = respuesta.Content.Headers.ContentType?.MediaType ?? MediaTypeNames.Application.Octet;
            var nombre = respuesta.Content.Headers.ContentDisposition?.FileNameStar ?? respuesta.Content.Headers.ContentDisposition?.FileName;

            return new AdjuntoWhatsApp(datos, tipo, nombre?.Trim('"'));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo descargar el adjunto {Url}", url);
            return null;
        }
    }

    /// <inheritdoc />
    public Task<EnvioWhatsAppResultado> ResponderComentarioAsync(string postId, string comentarioId, string cuenta, string texto, CancellationToken ct = default)
        => EnviarComentarioAsync($"v1/inbox/comments/{Uri.EscapeDataString(postId)}", new { accountId = cuenta, message = texto, commentId = comentarioId }, ct);

    /// <inheritdoc />
    public Task<EnvioWhatsAppResultado> ResponderComentarioPrivadoAsync(string postId, string comentarioId, string cuenta, string texto, CancellationToken ct = default)
        => EnviarComentarioAsync($"v1/inbox/comments/{Uri.EscapeDataString(postId)}/{Uri.EscapeDataString(comentarioId)}/private-reply", new { accountId = cuenta, message = texto }, ct);

    private async Task<EnvioWhatsAppResultado> EnviarComentarioAsync(string ruta, object cuerpo, CancellationToken ct)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado) return new(false, Error: "El canal del CRM está apagado.");

        try
        {
            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, ruta, cuerpo, ct);
            if (respuesta.IsSuccessStatusCode) return new(true);

            var cuerpoError = await respuesta.Content.ReadAsStringAsync(ct);
            return new(false, Error: DescribirError(respuesta.StatusCode, cuerpoError));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo responder el comentario ({Ruta})", ruta);
            return new(false, Error: "No se pudo responder el comentario.");
        }
    }

    /// <summary>El enlace de un adjunto: uno https absoluto, o uno relativo a la base de la gateway.</summary>
    private Uri? ResolverUrlAdjunto(string url)
    {
        // Un enlace https absoluto se usa tal cual.
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(url, UriKind.Absolute, out var directa) ? directa : null;

        // Los enlaces relativos se juntan con la base de la gateway.
        if (url.Contains("://", StringComparison.Ordinal) || Uri.TryCreate(Canal?.BaseUrl, UriKind.Absolute, out var baseUri) is false)
            return null;

        return Uri.TryCreate(baseUri!, url, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
    }

    /// <summary>
    /// ¿El host es el de la gateway o uno de su dominio? Solo a esos se les
    /// manda la clave del canal.
    /// </summary>
    private bool EsHostDeZernio(Uri uri)
    {
        var host = Uri.TryCreate(Canal?.BaseUrl, UriKind.Absolute, out var baseUri) ? baseUri.Host : null;
        if (string.IsNullOrWhiteSpace(host)) return false;
        var dominio = host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
        return string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, dominio, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + dominio, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<EnvioWhatsAppResultado> ReaccionarAsync(string conversacionId, string mensajeId, string emoji, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado || string.IsNullOrWhiteSpace(conversacionId) || string.IsNullOrWhiteSpace(mensajeId))
            return new(false, Error: "No hay una conversación abierta para reralsarenr.");

        var respuestaCuenta = await CuentaParaAsync(conversacionId, ct);
        if (string.IsNullOrWhiteSpace(respuestaCuenta))
            return new(false, Error: "No hay ninguna cuenta conectada en Zernio para esta conversación.");
        var cuenta = respuestaCuenta!;

        try
        {
            var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages/{Uri.EscapeDataString(mensajeId)}/reactions";
            // Emoji vacío quita la reacción; en cualquier caso se le dice
            // qué cuenta usar.
            using var respuesta = string.IsNullOrWhiteSpace(emoji)
                ? await EnviarAsync(HttpMethod.Delete, ruta + "?accountId=" + Uri.EscapeDataString(cuenta), null, ct)
                : await EnviarJsonAsync(HttpMethod.Post, ruta, new { accountId = cuenta, emoji }, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);

            // Igual que en texto y plantilla: fuera de la ventana de 24 h
            // WhatsApp rechaza la reacción.
            return respuesta.IsSuccessStatusCode
                ? new(true, ConversacionId: conversacionId, MessageId: mensajeId)
                : new(false, Error: EsVentanaCerrada(cuerpo)
                    ? "WhatsApp no deja reralsarenr: pasaron más de 24 h desde el último mensaje del contacto."
                    : DescribirError(respuesta.StatusCode, cuerpo));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Zernio] No se pudo reralsarenr al mensaje {Mensaje} de {Conversacion}", mensajeId, conversacionId);
            return new(false, Error: "No se pudo reralsarenr. Probá de nuevo.");
        }
    }

    /// <inheritdoc />
    public async Task MarcarLeidaAsync(string conversacionId, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal()) return;
        var cuenta = await CuentaParaAsync(conversacionId, ct);
        if (string.IsNullOrWhiteSpace(cuenta) || string.IsNullOrWhiteSpace(conversacionId)) return;

        try
        {
            var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/read";
            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, ruta, new { accountId = cuenta }, ct);

            if (!respuesta.IsSuccessStatusCode)
                MyLogger.logger.Warning("[Zernio] No se pudo marcar como leída la conversación {Conversacion} ({Codigo})", conversacionId, (int)respuesta.StatusCode);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Zernio] No se pudo marcar como leída la conversación {Conversacion}", conversacionId);
        }
    }

    /// <inheritdoc />
    public async Task<(bool Ok, string? Error)> AsegurarDatasetAsync(CancellationToken ct = default)
    {
        if (!Habilitado) return (false, "El canal de WhatsApp está apagado.");

        var cuenta = await ResolverCuentaAsync(ct);
        if (string.IsNullOrWhiteSpace(cuenta)) return (false, "No hay una cuenta de WhatsApp conectada en Zernio.");

        var actual = await LeerAsync<ZernioDatasetDTO>(
            $"v1/whatsapp/dataset?accountId={Uri.EscapeDataString(cuenta)}", ct);
        if (!string.IsNullOrWhiteSpace(actual?.DatasetId)) return (true, null);

        // No hay conjunto de datos: se crea.
        try
        {
            using var respuesta = await EnviarJsonAsync(HttpMethod.Post,
                "v1/whatsapp/dataset", new { accountId = cuenta }, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            if (!respuesta.IsSuccessStatusCode)
                return (false, DescribirError(respuesta.StatusCode, cuerpo));

            var creado = JsonSerializer.Deserialize<ZernioDatasetDTO>(cuerpo, JsonOptions);
            return string.IsNullOrWhiteSpace(creado?.DatasetId)
                ? (false, "Zernio no devolvió el conjunto de datos de Meta.")
                : (true, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Zernio] No se pudo crear el conjunto de datos de Meta de {Alias}", Alias);
            return (false, "No se pudo crear el conjunto de datos de Meta.");
        }
    }

    // ------------------------------------------------------------------
    // Conversiones de Meta: Zernio recibe el evento con la conversación y
    // se lo manda a Meta.
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<(bool Ok, string? Error)> EnviarConversionAsync(
        string? conversacionId, string evento, string? eventoId, decimal? valor, string? moneda,
        long momentoUnix, string? codigoPrueba, CancellationToken ct = default)
    {
        if (!Habilitado) return (false, "El canal de WhatsApp está apagado.");

        var cuenta = await ResolverCuentaAsync(ct);
        if (string.IsNullOrWhiteSpace(cuenta))
            return (false, "No hay una cuenta de WhatsApp conectada en Zernio.");

        var cuerpo = new Dictionary<string, object?>
        {
            ["accountId"] = cuenta,
            ["conversationId"] = conversacionId,
            ["eventName"] = evento,
            ["eventId"] = eventoId,
            ["eventTime"] = momentoUnix,
        };

        if (valor is not null)
        {
            cuerpo["value"] = Math.Round(valor.Value, 2);
            cuerpo["currency"] = string.IsNullOrWhiteSpace(moneda) ? "ARS" : moneda.Trim().ToUpperInvariant();
        }
        if (!string.IsNullOrWhiteSpace(codigoPrueba))
            cuerpo["testCode"] = codigoPrueba.Trim();

        try
        {
            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, "v1/whatsapp/conversions", cuerpo, ct);
            var salida = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
                return (false, DescribirError(respuesta.StatusCode, salida));

            // Zernio responde 200 con el detalle de lo que pasó con cada
            // evento.
            var resultado = JsonSerializer.Deserialize<ZernioConversionRespuestaDTO>(salida, JsonOptions);
            if (resultado is null || resultado.EventsReceived <= 0 || resultado.EventsFailed > 0)
                // El motivo lo da Meta.
                return (false, resultado?.Failures?.FirstOrDefault()?.Message ?? "Meta no tomó el evento.");

            return (true, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Zernio] No se pudo mandar el evento {Evento} de {Conversacion} a Meta", evento, conversacionId);
            return (false, "No se pudo mandar el evento a Meta.");
        }
    }

    /// <inheritdoc />
    public async Task<(bool Ok, string? Error)> AsegurarWebhookAsync(CancellationToken ct = default)
    {
        if (!Habilitado) return (false, "El canal de WhatsApp está deshabilitado en la configuración.");

        var canal = Canal!;
        var webhookUrl = canal.WebhookUrl;
        if (string.IsNullOrWhiteSpace(webhookUrl))
            return (false, "Falta la dirección pública del webhook: la URL del canal o Settings:UrlPublicaApi.");

        // Sin secreto no se acepta el webhook: firmado con cadena vacía, cualquiera
        // puede disparar avisos.
        if (string.IsNullOrWhiteSpace(canal.WebhookSecret))
            return (false, "Falta el secreto del webhook de Zernio: el webhook no se acepta sin firma.");

        await CandadoWebhook.WaitAsync(ct);
        try
        {
            var registrados = await LeerAsync<ZernioWebhooksRespuestaDTO>(RutaWebhooks, ct);
            if (registrados is null)
                return (false, "No se pudo leer la lista de webhooks de Zernio; se reintenta en la próxima revisión.");

            var nombre = NombreWebhook();
            var propio = registrados.Webhooks.FirstOrDefault(w => string.Equals(w.Name, nombre, StringComparison.OrdinalIgnoreCase))
                ?? registrados.Webhooks.FirstOrDefault(w => string.Equals(w.Name, NombreWebhookBase, StringComparison.OrdinalIgnoreCase) && MismoHost(w.Url, webhookUrl));

            var urlYaApunta = propio is not null && CoincideConLaUrlConfigurada(propio.Url, webhookUrl) && propio.IsActive is not false;

            var cuerpo = new Dictionary<string, object?>
            {
                ["name"] = nombre,
                ["url"] = webhookUrl,
                ["events"] = EventosWebhook,
                ["isActive"] = true,
            };
            cuerpo["secret"] = canal.WebhookSecret;

            using var respuesta = propio?.Id is not null
                ? await EnviarJsonAsync(HttpMethod.Put, RutaWebhooks,
                    new { _id = propio.Id, name = cuerpo["name"], url = cuerpo["url"], events = cuerpo["events"], isActive = cuerpo["isActive"], secret = cuerpo["secret"] }, ct)
                : await EnviarJsonAsync(HttpMethod.Post, RutaWebhooks, cuerpo, ct);

            if (!respuesta.IsSuccessStatusCode)
            {
                var error = await respuesta.Content.ReadAsStringAsync(ct);
                return (false, DescribirError(respuesta.StatusCode, error));
            }

            if (propio is not null && !urlYaApunta)
                MyLogger.logger.Warning("[Zernio] El webhook se reapuntó a {Url} (antes {Anterior}, activo {Activo})",
                    webhookUrl, propio.Url, propio.IsActive);

            foreach (var copia in registrados.Webhooks.Where(w => w.Id is not null && w.Id != propio?.Id && CoincideConLaUrlConfigurada(w.Url, webhookUrl) &&
                (string.Equals(w.Name, nombre, StringComparison.OrdinalIgnoreCase) || string.Equals(w.Name, NombreWebhookBase, StringComparison.OrdinalIgnoreCase))))
            {
                using var borrado = await EnviarAsync(HttpMethod.Delete, "v1/webhooks/settings?webhookId=" + Uri.EscapeDataString(copia.Id!), null, ct);
                if (!borrado.IsSuccessStatusCode)
                    MyLogger.logger.Warning("[Zernio] No se pudo borrar la copia {Id} del webhook ({Codigo})", copia.Id, (int)borrado.StatusCode);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo registrar el webhook en {Url}", webhookUrl);
            return (false, "No se pudo registrar el webhook en Zernio.");
        }
        finally
        {
            CandadoWebhook.Release();
        }
    }

    /// <inheritdoc />
    public async Task<bool> WebhookRegistradoAsync(CancellationToken ct = default)
    {
        var url = Canal?.WebhookUrl;
        if (string.IsNullOrWhiteSpace(url)) return false;

        var registrados = await LeerAsync<ZernioWebhooksRespuestaDTO>(RutaWebhooks, ct);
        return registrados?.Webhooks.Any(w => w.IsActive is not false && CoincideConLaUrlConfigurada(w.Url, url)) == true;
    }

    /// <summary>
    /// Con qué se muestra en Zernio: cada canal un webhook con su propio
    /// nombre, con el host y el alias.
    /// </summary>
    private string NombreWebhook()
        => Uri.TryCreate(Canal?.WebhookUrl, UriKind.Absolute, out var uri)
            ? $"{NombreWebhookBase} ({uri.Host}/{Canal!.Alias})"
            : $"{NombreWebhookBase} ({Canal?.Alias})";

    private static bool MismoHost(string? a, string b)
        => Uri.TryCreate(a, UriKind.Absolute, out var ua) && Uri.TryCreate(b, UriKind.Absolute, out var ub)
        && string.Equals(ua.Host, ub.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>La misma URL, sin importar mayúsculas ni la barra final.</summary>
    private static bool CoincideConLaUrlConfigurada(string? url, string configurada)
        => string.Equals(url?.TrimEnd('/'), configurada.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public async Task<List<SandboxSesionDTO>> ListarSesionesSandboxAsync(CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal() || !Habilitado) return [];

        var respuesta = await LeerAsync<ZernioSandboxSesionesRespuestaDTO>("v1/whatsapp/sandbox/sessions", ct);
        return respuesta?.Sessions
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .Select(ASesionDto)
            .ToList() ?? [];
    }

    /// <inheritdoc />
    public async Task<(bool Ok, string? Error, SandboxSesionDTO? Sesion)> ActivarSandboxAsync(string telefono, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return (false, "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.", null);
        if (!Habilitado) return (false, "El canal de WhatsApp está deshabilitado en la configuración.", null);
        if (string.IsNullOrWhiteSpace(telefono)) return (false, "Falta el teléfono a habilitar.", null);

        try
        {
            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, "v1/whatsapp/sandbox/sessions", new { phone = telefono.Trim() }, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
                return (false, DescribirError(respuesta.StatusCode, cuerpo), null);

            var datos = JsonSerializer.Deserialize<ZernioSandboxSesionRespuestaDTO>(cuerpo, JsonOptions);
            return (true, null, datos?.Session is null ? null : ASesionDto(datos.Session));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo habilitar el teléfono {Telefono} en el sandbox", telefono);
            return (false, "No se pudo habilitar el teléfono en el sandbox de Zernio.", null);
        }
    }

    /// <inheritdoc />
    public async Task<(bool Ok, string? Error)> RevocarSandboxAsync(string sesionId, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return (false, "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");
        if (!Habilitado) return (false, "El canal de WhatsApp está deshabilitado en la configuración.");

        try
        {
            using var respuesta = await EnviarAsync(HttpMethod.Delete,
                "v1/whatsapp/sandbox/sessions/" + Uri.EscapeDataString(sesionId), null, ct);

            if (!respuesta.IsSuccessStatusCode)
            {
                // El error no siempre es JSON: se lo muestra recortado, así se
                // ve qué falló en vez de quedarse solo con el código.
                var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
                return (false, DescribirError(respuesta.StatusCode, cuerpo));
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo revocar la sesión de sandbox {Sesion}", sesionId);
            return (false, "No se pudo revocar la sesión de sandbox.");
        }
    }

    private async Task<EnvioWhatsAppResultado> EnviarEnConversacionAsync(
        string cuenta, string conversacionId, string texto, string? replyTo, CancellationToken ct)
    {
        try
        {
            var ruta = $"v1/inbox/conversations/{Uri.EscapeDataString(conversacionId)}/messages";
            var cuerpo = new Dictionary<string, object?>
            {
                ["accountId"] = cuenta,
                ["message"] = texto,
            };
            if (!string.IsNullOrWhiteSpace(replyTo)) cuerpo["replyTo"] = replyTo;

            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, ruta, cuerpo, ct);
            var salida = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
                return new(false, Error: DescribirError(respuesta.StatusCode, salida));

            return new(true, ConversacionId: conversacionId, MessageId: ExtraerMessageId(salida));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] Falló el envío a la conversación {Conversacion}", conversacionId);
            return new(false, Error: "No se pudo enviar el mensaje por WhatsApp.");
        }
    }

    private async Task<string?> CuerpoDePlantillaAsync(string cuenta, string plantilla, string idioma, CancellationToken ct)
    {
        var llave = $"{cuenta}|{plantilla}|{idioma}";
        if (CuerposPlantillas.TryGetValue(llave, out var guardado) && guardado.Vigencia > DateTime.UtcNow)
            return guardado.Cuerpo;

        var respuesta = await LeerAsync<ZernioPlantillasDTO>(
            $"v1/whatsapp/templates?accountId={Uri.EscapeDataString(cuenta)}&name={Uri.EscapeDataString(plantilla)}&language={Uri.EscapeDataString(idioma)}", ct);
        var encontrada = respuesta?.Templates.FirstOrDefault(p => string.Equals(p.Name, plantilla, StringComparison.Ordinal));
        var cuerpo = encontrada?.Components.FirstOrDefault(c => string.Equals(c.Type, "BODY", StringComparison.OrdinalIgnoreCase))?.Text;

        CuerposPlantillas[llave] = (cuerpo, DateTime.UtcNow.AddMinutes(respuesta is null ? 2 : 30));
        return cuerpo;
    }

    private async Task<int> VariablesDePlantillaAsync(string cuenta, string plantilla, string idioma, CancellationToken ct)
    {
        var cuerpo = await CuerpoDePlantillaAsync(cuenta, plantilla, idioma, ct);
        return cuerpo is null ? 0 : VariableDePlantilla.Matches(cuerpo).Count;
    }

    private static readonly ConcurrentDictionary<string, (string? Cuerpo, DateTime Vigencia)> CuerposPlantillas = new(StringComparer.Ordinal);

    // Para los enlaces que no son de Zernio: se bajan y suben sin la clave
    // del canal.
    private static readonly HttpClient HttpSinCredenciales = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly Regex VariableDePlantilla = new(@"\{\{[^}]+\}\}");

    /// <inheritdoc />
    public async Task<EnvioWhatsAppResultado> EnviarPlantillaAsync(string telefono, string plantilla, string idioma, IReadOnlyList<string> parametros, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado) return new(false, Error: "El canal de WhatsApp está deshabilitado en la configuración.");

        var cuenta = await ResolverCuentaAsync(ct);
        if (string.IsNullOrWhiteSpace(cuenta)) return new(false, Error: "No hay ningún número de WhatsApp conectado en Zernio.");

        return await MandarPlantillaAsync(cuenta, telefono, plantilla, idioma, parametros, ct);
    }

    /// <summary>
    /// Manda un archivo por la plantilla aprobada que lo lleva en el
    /// encabezado con sus dos variables (<see cref="PlantillaDeDocumento"/>):
    /// el nombre del contacto y qué es el documento.
    /// </summary>
    public async Task<EnvioWhatsAppResultado> EnviarDocumentoPorPlantillaAsync(
        string telefono, string nombreContacto, string queEs, byte[] contenido, string nombreArchivo, string mimeType, CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal())
            return new(false, Error: "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        if (!Habilitado) return new(false, Error: "El canal de WhatsApp está deshabilitado en la configuración.");

        var cuenta = await ResolverCuentaAsync(ct);
        if (string.IsNullOrWhiteSpace(cuenta)) return new(false, Error: "No hay ningún número de WhatsApp conectado en Zernio.");

        // Sin la plantilla de dos variables aprobada, Meta la rechaza: se le
        // avisa antes de pegarle.
        if (await VariablesDePlantillaAsync(cuenta, PlantillaDeDocumento, IdiomaDePlantillaDeDocumento, ct) != 2)
            return new(false, Error: "La cuenta de WhatsApp no tiene aprobada la plantilla envio_de_comprobante.");

        try
        {
            var tipo = string.IsNullOrWhiteSpace(mimeType) ? MediaTypeNames.Application.Pdf : mimeType;
            var (link, error) = await SubirAlAlmacenamientoAsync(contenido, nombreArchivo, tipo, ct);
            if (link is null) return new(false, Error: error);

            var cuerpo = new Dictionary<string, object?>
            {
                ["accountId"] = cuenta,
                ["participantId"] = TelefonoWhatsApp.ParaEnviar(telefono) ?? SoloDigitos(telefono),
                ["templateName"] = PlantillaDeDocumento,
                ["templateLanguage"] = IdiomaDePlantillaDeDocumento,
                ["templateParams"] = new[] { ParaPlantilla(string.IsNullOrWhiteSpace(nombreContacto) ? "cómo estás" : nombreContacto), ParaPlantilla(queEs) },
                ["headerMedia"] = new Dictionary<string, object?> { ["type"] = "document", ["link"] = link, ["filename"] = nombreArchivo },
            };

            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, "v1/inbox/conversations", cuerpo, ct);
            var salida = await respuesta.Content.ReadAsStringAsync(ct);
            if (!respuesta.IsSuccessStatusCode)
                return new(false, Error: DescribirError(respuesta.StatusCode, salida));

            var datos = JsonSerializer.Deserialize<ZernioEnvioRespuestaDTO>(salida, JsonOptions);
            return new(true, ConversacionId: datos?.Data?.ConversationId, MessageId: ExtraerMessageId(salida));
        }
        catch (Exception ex) when (ex is HttpRequestException or KeyNotFoundException or JsonException or TaskCanceledException)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo mandar el documento {Archivo} por plantilla", nombreArchivo);
            return new(false, Error: "No se pudo mandar el documento por WhatsApp.");
        }
    }

    /// <inheritdoc />
    public async Task<QuataTia.DTOs.CRM.CrmPlantillaReaperturaDTO?> PlantillaDeReaperturaAsync(CancellationToken ct = default)
    {
        if (UsuarioAjenoAlCanal() || !Habilitado) return null;

        var cuenta = await ResolverCuentaAsync(ct);
        if (string.IsNullOrWhiteSpace(cuenta)) return null;

        var cuerpo = await CuerpoDePlantillaAsync(cuenta, Canal!.PlantillaInicial, Canal.PlantillaIdioma, ct);
        if (string.IsNullOrWhiteSpace(cuerpo)) return null;

        var variables = VariableDePlantilla.Matches(cuerpo);
        if (variables.Count != 1)
            return new QuataTia.DTOs.CRM.CrmPlantillaReaperturaDTO { Antes = cuerpo.Trim() };

        var variable = variables[0];
        return new QuataTia.DTOs.CRM.CrmPlantillaReaperturaDTO
        {
            Antes = cuerpo[..variable.Index].TrimStart(),
            Despues = cuerpo[(variable.Index + variable.Length)..].TrimEnd(),
            LlevaElMensaje = true,
        };
    }

    /// <summary>
    /// Cortado a lo largo y sin saltos de línea: una variable de plantilla de
    /// WhatsApp no tiene ni lo uno ni lo otro.
    /// </summary>
    private static string ParaPlantilla(string texto)
    {
        var unaSola = Regex.Replace(texto.Trim(), @"\s+", " ");
        return unaSola.Length > MaxTextoEnPlantilla ? unaSola[..(MaxTextoEnPlantilla - 1)] + "…" : unaSola;
    }

    private async Task<EnvioWhatsAppResultado> MandarPlantillaAsync(
        string cuenta, string telefono, string plantilla, string idioma, IReadOnlyList<string> parametros, CancellationToken ct)
    {
        try
        {
            var cuerpo = new Dictionary<string, object?>
            {
                ["accountId"] = cuenta,
                // `participantId` se manda ya en formato de WhatsApp, que es el del teléfono del chat.
                ["participantId"] = TelefonoWhatsApp.ParaEnviar(telefono) ?? SoloDigitos(telefono),
                ["templateName"] = plantilla,
                ["templateLanguage"] = idioma,
                ["templateParams"] = parametros,
            };

            using var respuesta = await EnviarJsonAsync(HttpMethod.Post, "v1/inbox/conversations", cuerpo, ct);
            var salida = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
                return new(false, Error: DescribirError(respuesta.StatusCode, salida));

            var datos = JsonSerializer.Deserialize<ZernioEnvioRespuestaDTO>(salida, JsonOptions);
            return new(true, ConversacionId: datos?.Data?.ConversationId, MessageId: ExtraerMessageId(salida));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] No se pudo mandar la plantilla {Plantilla} a {Telefono}", plantilla, telefono);
            return new(false, Error: "No se pudo abrir la conversación de WhatsApp.");
        }
    }

    /// <summary>
    /// Arma el pedido con la clave del canal. La ruta puede venir absoluta
    /// (https), como en la descarga de adjuntos, y entonces se usa tal cual.
    /// </summary>
    private Task<HttpResponseMessage> EnviarAsync(HttpMethod metodo, string ruta, HttpContent? contenido, CancellationToken ct)
    {
        var canal = Canal ?? throw new InvalidOperationException("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

        var destino = Uri.TryCreate(ruta, UriKind.Absolute, out var absoluta) && absoluta.Scheme == Uri.UriSchemeHttps
            ? absoluta
            : new Uri(new Uri(canal.BaseUrl), ruta);

        var mensaje = new HttpRequestMessage(metodo, destino) { Content = contenido };
        mensaje.Headers.Authorization = new AuthenticationHeaderValue("Bearer", canal.ApiKey);
        return _http.SendAsync(mensaje, ct);
    }

    private Task<HttpResponseMessage> EnviarJsonAsync(HttpMethod metodo, string ruta, object cuerpo, CancellationToken ct)
        => EnviarAsync(metodo, ruta, JsonContent.Create(cuerpo), ct);

    private async Task<T?> LeerAsync<T>(string ruta, CancellationToken ct) where T : class
    {
        if (!Habilitado) return null;

        try
        {
            using var respuesta = await EnviarAsync(HttpMethod.Get, ruta, null, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);

            if (!respuesta.IsSuccessStatusCode)
            {
                MyLogger.logger.Warning("[Zernio] {Ruta} respondió {Codigo}: {Cuerpo}", ruta, (int)respuesta.StatusCode, Recortar(cuerpo));
                return null;
            }

            return JsonSerializer.Deserialize<T>(cuerpo, JsonOptions);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio] Falló la consulta a {Ruta}", ruta);
            return null;
        }
    }

    private static SandboxSesionDTO ASesionDto(ZernioSandboxSesionDTO sesion) => new()
    {
        Id = sesion.Id ?? string.Empty,
        Telefono = sesion.Phone ?? string.Empty,
        Estado = sesion.Status ?? string.Empty,
        ActivadaEn = sesion.ActivatedAt?.ToLocalTime(),
        ExpiraEn = sesion.ExpiresAt?.ToLocalTime(),
    };

    /// <summary>
    /// Qué devolvió la gateway: el campo `error` (texto u objeto) o, si no
    /// está, `message`; si el cuerpo no es JSON, el cuerpo recortado.
    /// </summary>
    private static string DescribirError(System.Net.HttpStatusCode codigo, string cuerpo)
    {
        var detalle = Recortar(cuerpo);
        try
        {
            using var documento = JsonDocument.Parse(cuerpo);
            if (documento.RootElement.TryGetProperty("error", out var error))
            {
                // `error` puede venir como un objeto y no como texto.
                detalle = error.ValueKind == JsonValueKind.String
                    ? error.GetString() ?? detalle
                    : error.ToString();
            }
            else if (documento.RootElement.TryGetProperty("message", out var suelto))
                detalle = suelto.GetString() ?? detalle;
        }
        catch (JsonException) { }

        return $"Zernio respondió {(int)codigo}: {detalle}";
    }

    private static string Recortar(string? texto)
        => string.IsNullOrWhiteSpace(texto)
            ? "(sin detalle)"
            : texto.Length <= 400 ? texto : texto[..400] + "…";

    /// <summary>
    /// El id del mensaje que devuelve Zernio al mandar.
    /// </summary>
    private static string? ExtraerMessageId(string? cuerpo)
    {
        if (string.IsNullOrWhiteSpace(cuerpo)) return null;
        try
        {
            var datos = JsonSerializer.Deserialize<ZernioEnvioRespuestaDTO>(cuerpo, JsonOptions);
            var id = datos?.Data?.MessageId ?? datos?.Data?.Id;
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
        catch { return null; }
    }

    private static string SoloDigitos(string telefono)
        => new(telefono.Where(char.IsDigit).ToArray());
}
