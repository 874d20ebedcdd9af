using SabioAPI.Services.Agenda;
using QuataTia.DTOs.CRM;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Comunes;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Conexión de la cuenta de Mercado Pago de quien adhiere. El secreto (PKCE) se firma en el
/// servidor y no se manda al portal, igual que el de Cal.com.
/// </summary>
public sealed class MercadoPagoConexionService : ServiceErrorBase, IMercadoPagoConexionService
{
    private readonly MercadoPagoApp _app;
    private readonly MercadoPagoApi _api;
    private readonly MercadoPagoConexiones _conexiones;
    private readonly AgendaOAuth _oauth;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IHttpClientFactory _http;
    private readonly IHttpContextAccessor _httpContext;

    private const string TipoConexion = "mercadopago";

    /// <summary>A dónde vuelve la página de vuelta: la solapa Cobros del CRM.</summary>
    public const string PaginaVuelta = "crm/alertas?solapa=cobros";

    public MercadoPagoConexionService(MercadoPagoApp app, MercadoPagoApi api,
        MercadoPagoConexiones conexiones, AgendaOAuth oauth, ISistemaConfigService sistemaConfig,
        IHttpClientFactory http, IHttpContextAccessor httpContext)
    {
        _app = app; _api = api; _conexiones = conexiones; _oauth = oauth;
        _sistemaConfig = sistemaConfig; _http = http; _httpContext = httpContext;
    }

    public async Task<CrmMercadoPagoUrlDTO> UrlConectarAsync(string alias, string urlApi,
        string? volver)
    {
        if (!await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
            throw new UnauthorizedAccessException("Sólo un supervisor puede conectar Mercado Pago.");

        if (!_app.Configurada)
            throw new InvalidOperationException("Este servidor todavía no tiene la aplicación de Sabio en "
                + "Mercado Pago: pegá el token de la tuya o avisá a soporte.");

        // La vuelta de Mercado Pago entra por este servidor: en un 2.0 que no es el primario se
        // cambia a su dirección pública (el enlace no elige el servidor).
        var vueltaPrimariaMp = _oauth.Vuelta(volver, urlApi)
            ?? throw new InvalidOperationException("No se puede conectar Mercado Pago desde esta dirección "
                + "del portal. Avisá a soporte para que carguen la dirección del portal.");

        // Lo que vuelve firmado por el servidor: quién, a dónde conectar y a dónde volver. Sin el
        // secreto (no va sola ni se puede reenviar), con vencimiento y amarrada al usuario.
        var carga = new JsonObject
        {
            ["a"] = alias,
            ["u"] = Usuario(),
            ["p"] = TipoConexion,
            ["v"] = vueltaPrimariaMp,
            ["o"] = _oauth.EstaApi(urlApi),
            ["e"] = DateTime.UtcNow.Add(AgendaOAuth.VidaDelPedido).Ticks
        };

        var state = _oauth.Firmar(carga);

        return new CrmMercadoPagoUrlDTO
        {
            // Cada intento firma su propio secreto (PKCE): el corto del acceso enruta de vuelta.
            Url = _app.UrlAutorizar(state, _oauth.Pkce(state))
        };
    }

    public async Task<MercadoPagoVuelta> VolverAsync(string? code, string state, string? error, string urlApi, CancellationToken ct = default)
    {
        // Si la vuelta entró por otro servidor (una instancia 2.0), se reenvía al que pidió el
        // permiso: el portal se abre en cada cliente con su propio servidor y el que hizo Conectar
        // quizá no sea el primario. El reenvío va firmado con el corto del acceso.
        var carga = AgendaOAuth.Carga(state);
        // The origin server is read from the unverified payload, before any signature check, so a
        // callback that landed on the wrong server can still be routed back to the one that
        // started it.
        var servidor = carga?["o"] is JsonValue vo && vo.TryGetValue<string>(out var voStr) ? voStr : null;
        if (!string.IsNullOrWhiteSpace(servidor) && !_oauth.EsEstaApi(servidor, urlApi))
        {
            // Sólo se reenvía si el vencimiento vino en el estado Y sigue vigente: un state sin
            // vencimiento (o vencido) no puede volver a la central a bombardear servidores ajenos.
            if (AgendaOAuth.RuteoValido(state) && carga?["e"] is JsonValue vve && vve.TryGetValue<long>(out var ve)
                && ve > DateTime.UtcNow.Ticks)
            {
                // The state is always forwarded, and code and error only when present, so the
                // target server sees the same query Mercado Pago sent.
                var parámetros = new List<string> { "state=" + Uri.EscapeDataString(state) };
                if (!string.IsNullOrWhiteSpace(code)) parámetros.Add("code=" + Uri.EscapeDataString(code));
                if (!string.IsNullOrWhiteSpace(error)) parámetros.Add("error=" + Uri.EscapeDataString(error));
                // A non-null fourth field tells the caller to redirect to the originating server
                // instead of finishing the connection here.
                return new MercadoPagoVuelta(false, string.Empty, null,
                    $"{servidor.TrimEnd('/')}/mercadopago/volver?{string.Join('&', parámetros)}", null);
            }

            // Reached when the routing check fails or the expiry is missing or not in the future;
            // the callback is dropped, never forwarded.
            MyLogger.logger.Error("Mercado Pago: no se reenvió la vuelta de un pedido de " + servidor +
                " (vencido o sin https). servidor=" + Environment.MachineName);

            return new MercadoPagoVuelta(false,
                "La conexión venció o salió de un servidor sin dirección https. Volvé al ERP y tocá Conectar " +
                "de nuevo; si se repite, avisá a soporte.",
                null, null, null);
        }

        // Only from here on is the state trusted: verification happens after routing, on the
        // server that signed it.
        var estado = _oauth.Verificar(state);
        // The return address is worked out even for failures, so every error page can still send
        // the user back to the portal.
        var volver = _oauth.Vuelta(estado?["v"]?.GetValue<string>(), urlApi);

        // A valid signature is not enough: a state signed for another connection type, such as the
        // calendar one, is rejected here.
        if (estado is null || estado["p"]?.GetValue<string>() != TipoConexion)
            return new MercadoPagoVuelta(false,
                "Para conectar Mercado Pago, entrá a MelvaZa › CRM › Ajustes › Cobros y tocá Conectar.",
                volver, null, null);

        // A user who denies consent comes back with error set and no code; both cases end without
        // trying the exchange.
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code))
            return new MercadoPagoVuelta(false, "No se conectó Mercado Pago: no se dio el permiso.", volver, null, null);

        var alias = estado["a"]!.GetValue<string>();
        var usuario = estado["u"]!.GetValue<int>();

        try
        {
            // The PKCE verifier is derived again from the same state, so it never has to be stored
            // or sent to the portal.
            var canje = await _app.CanjearAsync(code, _oauth.Verificador(state), ct);
            if (canje.AccessToken is null)
                return new MercadoPagoVuelta(false, "No se conectó: " + canje.Motivo + ".", volver, null, null);

            // El nombre de la cuenta (/users/me) es sólo para mostrar en el estado de Conectado, no
            // parte de la conexión: si /users/me no responde (un corte de red, un poco de tránsito,
            // Mercado Pago caprichoso) se sigue y la conexión queda igual. Lo que la conexión sí
            // necesita son los datos del canje con que el marketplace le dio el permiso del cobro;
            // sin ellos, el que lo hace no tiene con qué cobrar.
            var cuenta = await _api.UsuarioAsync(canje.AccessToken, ct);
            // Falls back from nickname to email to the numeric user id from the exchange, so a
            // failed /users/me still yields a name.
            var nombre = (string?)cuenta?.Nickname ?? cuenta?.Email ?? canje.UsuarioId.ToString();

            // La cuenta conectada de Mercado Pago: el nombre en el estado de Conectado, y los datos
            // del canje con que el marketplace le dio el permiso para cobrar (Vence vacío para que se
            // renueve en el primer cobro).
            var conexion = new MercadoPagoConexion(canje.AccessToken, null, cuenta?.Id ?? canje.UsuarioId,
                nombre, DateTime.Now, canje.RefreshToken, canje.Vence, true);

            // Mercado Pago manda la vuelta: se deja lo conectado a mano (lo firma el servidor y guarda
            // al confirmar el usuario logueado), en vez de guardarlo a través del portal.
            var codigo = AgendaOAuth.GuardarConexionPendiente(
                new AgendaConexionPendiente(alias, usuario, TipoConexion, conexion));
            // Nothing is saved yet: the returned code must come back through ConfirmarAsync from
            // the signed-in user.
            return new MercadoPagoVuelta(true, "La cuenta " + nombre + " le dio permiso a MelvaZa.", volver, null, codigo);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            MyLogger.logger.Error(ex, "Mercado Pago: no se pudo terminar la conexión de {Alias}", alias);
            return new MercadoPagoVuelta(false, "No se pudo hablar con Mercado Pago. Probá de nuevo en un rato.", volver, null, null);
        }
    }

    public async Task ConfirmarAsync(string alias, string codigo, string urlApi, CancellationToken ct = default)
    {
        // El código lo guardó la vuelta de Mercado Pago en este servidor; se usa una sola vez y sólo
        // el que hizo Conectar puede llevárselo (alias y usuario del mismo código).
        var pendiente = AgendaOAuth.TomarConexionPendiente(codigo);
        // The pending entry is taken out before any check, so a code fails on its second use even
        // if the first use was rejected.
        if (pendiente is null || pendiente.Tipo != TipoConexion || pendiente.Datos is not MercadoPagoConexion conexion)
            throw new InvalidOperationException("La conexión venció o ya se usó. Tocá Conectar con Mercado Pago de nuevo.");

        // A zero from Usuario (no claim) only matches a pending entry that was also created
        // without a user id.
        if (!string.Equals(pendiente.Alias, alias, StringComparison.OrdinalIgnoreCase) || pendiente.Usuario != Usuario())
        {
            MyLogger.logger.Warning($"Mercado Pago: se descartó una conexión pedida por el usuario {pendiente.Usuario} " +
                $"de {pendiente.Alias} que quiso confirmar el usuario {Usuario()} de {alias}.");
            throw new InvalidOperationException("Esta conexión la pidió otro usuario: no se guardó. Tocá Conectar desde tu sesión.");
        }

        // The account is saved before registering it centrally; a failed registration leaves the
        // connection saved and only logs a warning.
        await _conexiones.GuardarAsync(alias, conexion, ct);

        // La central lleva la lista de cuentas para recibir los avisos de pago: se le anota ésta y
        // al 2.0 por dónde responder, firmando con el secreto compartido.
        await AnotarEnLaCentralAsync(conexion.UsuarioId, _oauth.EstaApi(urlApi), ct);
    }

    private async Task AnotarEnLaCentralAsync(long cuenta, string servidor, CancellationToken ct)
    {
        // On the central server itself the account list is local, so no HTTP call is made.
        if (_oauth.EsEstaApi(_app.UrlCentral, servidor)) return; // en la central no hay nada que anotar
        // The timestamp in Unix seconds is part of the signed body, which lets the central server
        // check the request's age alongside the signature.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        try
        {
            using var respuesta = await _http.CreateClient(TipoConexion).PostAsJsonAsync(
                _app.UrlCentral + "/mercadopago/central/anotar",
                new { cuenta, servidor, ts, firma = _app.Firmar(cuenta, servidor, ts) }, ct);

            // A rejection is not raised to the user: the connection stays valid, and only payment
            // notices stop arriving.
            if (!respuesta.IsSuccessStatusCode)
                MyLogger.logger.Warning($"Mercado Pago: la central no anotó la cuenta {cuenta} de {servidor} " +
                    $"({(int)respuesta.StatusCode}); los avisos no van a llegar y los cobros se ven al revisar los links.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            MyLogger.logger.Warning(ex, "Mercado Pago: no se pudo anotar la cuenta {Cuenta} en la central", cuenta);
        }
    }

    private int Usuario()
    {
        var valor = _httpContext.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        // A missing or non-numeric UserId claim becomes 0 rather than an error.
        return int.TryParse(valor, out var n) ? n : 0;
    }
}
