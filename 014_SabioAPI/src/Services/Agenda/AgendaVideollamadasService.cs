/*
 * Manages each user's connection to Teams, Meet and Zoom and the meetings made through it.
 * Conectar builds the platform's authorization address with a signed state. The platform calls
 * back into VolverAsync, which forwards the callback to the server that started it if needed,
 * exchanges the code and parks the result as a pending connection. ConfirmarConexionAsync, called
 * from the same user's session, stores it encrypted in a Parametros row. Later calls get a token
 * through AccesoAsync, renewing it when near expiry, and reach the platform through Direccion,
 * Cuerpo and LlamarAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Services.Agenda.Mail;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// Las videollamadas de la agenda (Google Meet, Microsoft Teams y Zoom): la conexión de cada usuario
/// con la plataforma, guardada cifrada en Parámetros, y las reuniones que se crean, mueven y borran en ella.
/// La vuelta de la autorización es la misma para el mail: un pedido de mail lo atiende el servicio de mail.
/// </summary>
public sealed class AgendaVideollamadasService : ServiceErrorBase, IAgendaVideollamadasService
{
    /// <summary>
    /// Purpose passed to both Cifrar and Descifrar; LeerAsync decrypts with it what GuardarAsync
    /// encrypted, so both sides must use the same value.
    /// </summary>
    private const string UsoCifrado = "videollamadas";
    /// <summary>
    /// offline_access asks for a renewal token, which AccesoAsync needs to renew without the user.
    /// </summary>
    private const string AlcanceTeams = "offline_access User.Read OnlineMeetings.ReadWrite";
    /// <summary>
    /// openid and email let CuentaAsync read the account address, and the calendar scope covers
    /// creating and changing events.
    /// </summary>
    private const string AlcanceMeet = "openid email https://www.googleapis.com/auth/calendar.events";

    private readonly ISabioDbContextFactory dbFactory;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly IHttpClientFactory httpClients;
    private readonly AgendaOAuth oauth;
    private readonly IAgendaMailService mail;

    public AgendaVideollamadasService(ISabioDbContextFactory dbFactory, IHttpContextAccessor httpContextAccessor, IHttpClientFactory httpClients, AgendaOAuth oauth, IAgendaMailService mail)
    {
        this.dbFactory = dbFactory; this.httpContextAccessor = httpContextAccessor; this.httpClients = httpClients; this.oauth = oauth; this.mail = mail;
    }

    /// <summary>Lo que se guarda de cada conexión: la cuenta y sus tokens.</summary>
    public sealed record ConexionVideo(string Cuenta, AgendaOAuthTokens Tokens);

    /// <summary>
    /// A null id or secret makes Configurada report Zoom as not configured.
    /// </summary>
    private string ZoomId => oauth.Valor("Zoom:ClientId", AgendaOAuth.DeSabio.Zoom.ClientId);
    private string ZoomSecreto => oauth.Valor("Zoom:ClientSecret", AgendaOAuth.DeSabio.Zoom.ClientSecret);

    /// <summary>
    /// An unknown key counts as not configured, so only these three platforms get past Conectar.
    /// </summary>
    private bool Configurada(string clave) => clave switch
    {
        "teams" => oauth.MicrosoftConfigurada,
        "meet" => oauth.GoogleConfigurada,
        "zoom" => ZoomId is not null && ZoomSecreto is not null,
        _ => false
    };

    /// <summary>
    /// The same callback address must appear in the authorization request and in the code exchange,
    /// so both build it here.
    /// </summary>
    private string Redireccion(string clave, string urlApi) => $"{oauth.Central(urlApi)}/agenda/videollamadas/{clave}/volver";

    /// <summary>
    /// Row code of a connection: AGV, then the platform's first letter in upper case, then the user
    /// number padded to five digits. For example, meet for user 42 gives AGVM00042. teams, meet and
    /// zoom start with different letters, so their rows never collide.
    /// </summary>
    private static string Codigo(string clave, int usuario) => $"AGV{char.ToUpperInvariant(clave[0])}{usuario:00000}";

    /// <summary>
    /// Cipher binding: alias " Demo " with user 42 on meet gives demo|42|AGVM00042, and encryption
    /// and decryption both use it.
    /// </summary>
    private static string Atadura(string alias, int usuario, string clave) => $"{alias.Trim().ToLowerInvariant()}|{usuario}|{Codigo(clave, usuario)}";

    /// <summary>
    /// A null alias means no company could be identified, and every method that calls this stops
    /// there.
    /// </summary>
    private (string? Alias, int Usuario) Contexto() => AgendaMailService.Usuario(httpContextAccessor.HttpContext?.User);

    /// <summary>
    /// Marks the response as failed and returns the same object, so callers fail in a single
    /// return.
    /// </summary>
    private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
    {
        dto.Success = false;
        dto.Error = error;
        return dto;
    }

    public async Task<AgendaVideollamadasDTO> EstadoAsync()
    {
        var dto = new AgendaVideollamadasDTO();
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // One read per platform. A row that can't be decrypted reads as not connected.
        foreach (var p in AgendaVideo.Plataformas)
        {
            var conexion = await LeerAsync(alias, usuario, p.Clave);
            dto.Plataformas.Add(new AgendaVideollamadaEstadoDTO
            {
                Clave = p.Clave, Nombre = p.Nombre, Nueva = p.Nueva,
                Configurada = Configurada(p.Clave), Conectada = conexion is not null, Cuenta = conexion?.Cuenta
            });
        }
        return dto;
    }

    public AgendaVideoConectarDTO Conectar(string clave, string urlApi, string volver)
    {
        var dto = new AgendaVideoConectarDTO();
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        var plataforma = AgendaVideo.Plataforma(clave);
        if (plataforma is null) return Fallar(dto, CreateParameterError("No se conoce esa plataforma de videollamadas."));
        if (!Configurada(plataforma.Clave))
            return Fallar(dto, CreateParameterError("La aplicación de " + plataforma.Nombre + " no está configurada en este servidor."));
        // A null return address is refused and logged before any state is signed.
        var destino = oauth.Vuelta(volver, urlApi);
        if (destino is null)
        {
            MyLogger.logger.Warning($"Agenda: no se dejó conectar {plataforma.Nombre} desde {volver}: no es Settings:Agenda:UrlPortal ni el mismo sitio que la API.");
            return Fallar(dto, CreateParameterError("No se puede conectar desde esta dirección del portal. Avisá a soporte para que carguen la dirección del portal en la configuración de la Agenda."));
        }
        // The signed state carries everything the callback needs. m marks a video request, so mail
        // requests take another branch in VolverAsync. p is the platform, a and u are the company
        // and user, and v is the return address. o is the originating API that VolverAsync
        // compares, and e is the expiry in UTC ticks.
        var state = oauth.Firmar(new JsonObject
        {
            ["m"] = "video", ["p"] = plataforma.Clave, ["a"] = alias, ["u"] = usuario, ["v"] = destino,
            ["o"] = oauth.EstaApi(urlApi), ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks
        });
        string vuelta = Uri.EscapeDataString(Redireccion(plataforma.Clave, urlApi));
        // Pkce appends the challenge tied to this state, and VolverAsync later asks Verificador
        // for the matching verifier with the same state.
        string fin = "&state=" + Uri.EscapeDataString(state) + oauth.Pkce(state);
        // For Meet, offline access with prompt=consent asks Google for a renewal token. Since
        // Configurada already refused unknown keys, the default arm is reached only by zoom.
        dto.Url = plataforma.Clave switch
        {
            "teams" => $"https://login.microsoftonline.com/{Uri.EscapeDataString(oauth.MicrosoftTenant)}/oauth2/v2.0/authorize?client_id={Uri.EscapeDataString(oauth.MicrosoftId)}"
                       + $"&redirect_uri={vuelta}&response_type=code&response_mode=query&prompt=select_account&scope={Uri.EscapeDataString(AlcanceTeams)}{fin}",
            "meet" => $"https://accounts.google.com/o/oauth2/v2/auth?client_id={Uri.EscapeDataString(oauth.GoogleId)}"
                      + $"&redirect_uri={vuelta}&response_type=code&access_type=offline&prompt=consent&scope={Uri.EscapeDataString(AlcanceMeet)}{fin}",
            _ => $"https://zoom.us/oauth/authorize?client_id={Uri.EscapeDataString(ZoomId)}&redirect_uri={vuelta}&response_type=code{fin}"
        };
        return dto;
    }

    public async Task<ResponseModelDTO> DesconectarAsync(string clave)
    {
        var dto = new ResponseModelDTO();
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        var plataforma = AgendaVideo.Plataforma(clave);
        if (plataforma is null) return Fallar(dto, CreateParameterError("No se conoce esa plataforma de videollamadas."));
        // Only the stored row is deleted and nothing is sent to the platform. A user with no row
        // still gets success.
        using var db = dbFactory.CreateDbContext(alias);
        string codigo = Codigo(plataforma.Clave, usuario);
        var fila = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == codigo);
        if (fila is not null)
        {
            db.Parametros.Remove(fila);
            await db.SaveChangesAsync();
        }
        return dto;
    }

    public async Task<AgendaVideoReunionDTO> CrearReunionAsync(string clave, string titulo, DateTime inicio, int duracion)
    {
        var dto = new AgendaVideoReunionDTO();
        var plataforma = AgendaVideo.Plataforma(clave);
        if (plataforma is null) return Fallar(dto, CreateParameterError("No se conoce esa plataforma de videollamadas."));
        // Set before the user check, so even a failed response names the platform.
        dto.Plataforma = plataforma.Clave;
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        string? acceso = await AccesoAsync(alias, usuario, plataforma.Clave);
        if (acceso is null)
        {
            // FaltaConectar separates a missing or unrenewable connection from other failures.
            dto.FaltaConectar = true;
            return Fallar(dto, CreateParameterError("Conectá tu cuenta de " + plataforma.Nombre + " para crear la reunión."));
        }
        var (metodo, url) = Direccion(plataforma.Clave, null, HttpMethod.Post);
        var (ok, json, motivo) = await LlamarAsync(acceso, metodo, url, Cuerpo(plataforma.Clave, titulo, inicio, duracion));
        // A refused request is reported with status 502 and the platform's reason.
        if (!ok) return Fallar(dto, CreateGenericError(plataforma.Nombre + " no creó la reunión: " + motivo, null, 502));
        // ToString accepts the id whether it arrives as a JSON string or a number.
        dto.ReunionId = json?["id"]?.ToString();
        // Each platform names the join address differently. A missing field leaves Link null while
        // the call still succeeds.
        dto.Link = plataforma.Clave switch
        {
            "teams" => json?["joinWebUrl"]?.GetValue<string>(),
            "meet" => json?["hangoutLink"]?.GetValue<string>(),
            _ => json?["join_url"]?.GetValue<string>()
        };
        return dto;
    }

    /// <summary>
    /// Returns null on success and the reason otherwise. LlamarAsync counts a meeting already gone
    /// as deleted.
    /// </summary>
    public async Task<string> BorrarReunionAsync(string clave, string codigo)
    {
        var plataforma = AgendaVideo.Plataforma(clave);
        if (plataforma is null) return "No se conoce la plataforma de la reunión.";
        var (alias, usuario) = Contexto();
        if (alias is null) return "No se pudo identificar la empresa o el usuario.";
        string? acceso = await AccesoAsync(alias, usuario, plataforma.Clave);
        if (acceso is null) return "La cuenta de " + plataforma.Nombre + " no está conectada.";
        var (metodo, url) = Direccion(plataforma.Clave, codigo, HttpMethod.Delete);
        var (ok, _, motivo) = await LlamarAsync(acceso, metodo, url, null);
        return ok ? null : motivo;
    }

    public async Task<string> MoverReunionAsync(string clave, string codigo, string titulo, DateTime inicio, int duracion)
    {
        var plataforma = AgendaVideo.Plataforma(clave);
        if (plataforma is null) return "No se conoce la plataforma de la reunión.";
        var (alias, usuario) = Contexto();
        if (alias is null) return "No se pudo identificar la empresa o el usuario.";
        string? acceso = await AccesoAsync(alias, usuario, plataforma.Clave);
        if (acceso is null) return "La cuenta de " + plataforma.Nombre + " no está conectada.";
        // PATCH sends the full body, so title, start and length are all rewritten; the result
        // follows BorrarReunionAsync.
        var (metodo, url) = Direccion(plataforma.Clave, codigo, HttpMethod.Patch);
        var (ok, _, motivo) = await LlamarAsync(acceso, metodo, url, Cuerpo(plataforma.Clave, titulo, inicio, duracion));
        return ok ? null : motivo;
    }

    public async Task<AgendaVideoVuelta> VolverAsync(string clave, string code, string state, string error, string urlApi)
    {
        // El pedido salió de otro servidor: la vuelta se le reenvía, si sigue vigente y el ruteo cuadra.
        JsonObject? liviano = AgendaOAuth.Carga(state);
        // Carga reads the payload before Verificar runs. A non-empty origin o that isn't this API
        // means another server started the request.
        if (liviano?["o"] is JsonValue o && o.TryGetValue(out string? origen) && !string.IsNullOrWhiteSpace(origen) && !oauth.EsEstaApi(origen, urlApi))
        {
            // The callback is forwarded only if the routing is valid and e is still in the future.
            // state, code and error are escaped again onto the origin's callback address.
            if (AgendaOAuth.RuteoValido(state) && liviano["e"] is JsonValue e && e.TryGetValue(out long vence) && vence > DateTime.UtcNow.Ticks)
            {
                List<string> query = [$"state={Uri.EscapeDataString(state)}"];
                if (!string.IsNullOrWhiteSpace(code)) query.Add($"code={Uri.EscapeDataString(code)}");
                if (!string.IsNullOrWhiteSpace(error)) query.Add($"error={Uri.EscapeDataString(error)}");
                return new AgendaVideoVuelta(false, string.Empty, null, $"{origen.TrimEnd('/')}/agenda/videollamadas/{Uri.EscapeDataString(clave)}/volver?{string.Join('&', query)}");
            }
            MyLogger.logger.Error($"Agenda: no se reenvió la vuelta de un pedido de {origen} (vencido o sin https). servidor={Environment.MachineName}");
            return new AgendaVideoVuelta(false, "La conexión venció o salió de un servidor sin dirección https. Volvé a la agenda y tocá Conectar de nuevo.", null);
        }
        // From here the state must verify on this server; null covers both an expired and an
        // invalid state.
        JsonObject? datos = oauth.Verificar(state);
        if (datos is null)
            return new AgendaVideoVuelta(false, "El pedido de conexión venció o no es válido. Volvé a la agenda y tocá Conectar de nuevo.", null);
        if (datos["m"]?.GetValue<string>() == AgendaConexionPendiente.TipoMail)
            return await mail.VolverAsync(datos, urlApi, error, code, state);
        string volver = oauth.Vuelta(datos["v"]?.GetValue<string>(), urlApi);
        var plataforma = AgendaVideo.Plataforma(datos["p"]?.GetValue<string>());
        // The platform in the signed state must equal the one in the address, so a state issued
        // for one platform is refused on another's route.
        if (plataforma is null || plataforma.Clave != clave)
            return new AgendaVideoVuelta(false, "El pedido de conexión no es de esta plataforma. Tocá Conectar de nuevo.", volver);
        // A provider error or a missing code both mean the permission wasn't granted.
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(code))
            return new AgendaVideoVuelta(false, "No se conectó " + plataforma.Nombre + ": no se dio el permiso.", volver);
        string alias = datos["a"]!.GetValue<string>();
        int usuario = datos["u"]!.GetValue<int>();
        try
        {
            // Authorization-code exchange: redirect_uri repeats the one from Conectar, and
            // code_verifier completes the PKCE pair tied to the state.
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code,
                ["redirect_uri"] = Redireccion(clave, urlApi), ["code_verifier"] = oauth.Verificador(state)
            };
            var canje = await CanjearAsync(clave, form, null);
            if (canje.Tokens is null)
                return new AgendaVideoVuelta(false, plataforma.Nombre + " no aceptó la conexión: " + canje.Motivo + ".", volver);
            // An account address is required; EstadoAsync and the confirmation message show it.
            string? cuenta = await CuentaAsync(clave, canje.Tokens.Acceso);
            if (string.IsNullOrEmpty(cuenta))
                return new AgendaVideoVuelta(false, plataforma.Nombre + " no dijo qué cuenta es. Probá de nuevo.", volver);
            // Nothing is saved yet. The connection is parked under a code returned to the browser,
            // and ConfirmarConexionAsync stores it once the same user confirms.
            string pendiente = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente(alias, usuario, clave, new ConexionVideo(cuenta, canje.Tokens)));
            return new AgendaVideoVuelta(true, plataforma.Nombre + " dio el permiso para " + cuenta + ".", volver, null, false, pendiente);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
        {
            // Network, parse, timeout and state errors are logged and become a retry message;
            // other exceptions propagate.
            MyLogger.logger.Error(ex, "Agenda: no se pudo terminar la conexión de {Plataforma}", plataforma.Nombre);
            return new AgendaVideoVuelta(false, "No se pudo hablar con " + plataforma.Nombre + ". Probá de nuevo en un rato.", volver);
        }
    }

    public async Task<AgendaConexionConfirmadaDTO> ConfirmarConexionAsync(string codigo)
    {
        var dto = new AgendaConexionConfirmadaDTO();
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // Fetched by the code VolverAsync returned; null means it expired or was already used.
        var pendiente = AgendaOAuth.TomarConexionPendiente(codigo);
        if (pendiente is null) return Fallar(dto, CreateParameterError("La conexión venció o ya se usó. Tocá Conectar de nuevo."));
        // Sólo la confirma la misma empresa y el mismo usuario que la pidió.
        if (!string.Equals(pendiente.Alias, alias, StringComparison.OrdinalIgnoreCase) || pendiente.Usuario != usuario)
        {
            // On a mismatch, the request is logged and refused without saving.
            MyLogger.logger.Warning($"Agenda: se descartó una conexión pedida por el usuario {pendiente.Usuario} de {pendiente.Alias} que quiso confirmar el usuario {usuario} de {alias}.");
            return Fallar(dto, CreateParameterError("Esta conexión la pidió otro usuario: no se guardó. Tocá Conectar desde tu sesión."));
        }
        dto.Mail = pendiente.Mail;
        if (pendiente.Mail)
        {
            // Mail connections are saved by the mail service, which reports ok and an error text.
            var (ok, error) = await mail.GuardarConexionAsync(pendiente);
            if (!ok) return Fallar(dto, CreateParameterError(error));
            dto.Mensaje = "La cuenta de mail quedó conectada.";
            return dto;
        }
        var plataforma = AgendaVideo.Plataforma(pendiente.Tipo);
        // The pending data must be a ConexionVideo for a known platform; anything else is refused
        // without saving.
        if (plataforma is null || pendiente.Datos is not ConexionVideo conexion)
            return Fallar(dto, CreateParameterError("La conexión no es válida. Tocá Conectar de nuevo desde la agenda."));
        await GuardarAsync(alias, usuario, plataforma.Clave, conexion);
        dto.Mensaje = plataforma.Nombre + " quedó conectado con " + conexion.Cuenta + ".";
        return dto;
    }

    /// <summary>La conexión guardada del usuario con la plataforma, o null.</summary>
    private async Task<ConexionVideo?> LeerAsync(string alias, int usuario, string clave)
    {
        using var db = dbFactory.CreateDbContext(alias);
        string codigo = Codigo(clave, usuario);
        var fila = await db.Parametros.AsNoTracking().Where(x => x.Codigo == codigo).Select(x => new { x.Memo1, x.Memo2 }).FirstOrDefaultAsync();
        // No row, or an empty Memo1, means not connected.
        if (string.IsNullOrEmpty(fila?.Memo1)) return null;
        // The cipher text may span Memo1 and Memo2, so both are joined before decrypting with the
        // binding GuardarAsync used. A failure is logged and read as not connected, so the user
        // has to connect again.
        try { return JsonSerializer.Deserialize<ConexionVideo>(oauth.Descifrar(fila.Memo1 + fila.Memo2, UsoCifrado, Atadura(alias, usuario, clave))); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or JsonException)
        {
            MyLogger.logger.Warning($"Agenda: la conexión de videollamadas {clave} del usuario {usuario} de {alias} no se pudo abrir: {ex.Message}");
            return null;
        }
    }

    private async Task GuardarAsync(string alias, int usuario, string clave, ConexionVideo conexion)
    {
        // Encrypted before the context opens; the row code and the binding both tie the value to
        // this alias, user and platform.
        string cifrado = oauth.Cifrar(JsonSerializer.Serialize(conexion), UsoCifrado, Atadura(alias, usuario, clave));
        using var db = dbFactory.CreateDbContext(alias);
        string codigo = Codigo(clave, usuario);
        var fila = await db.Parametros.FirstOrDefaultAsync(x => x.Codigo == codigo);
        if (fila is null)
        {
            // A new row takes the first company number found, or 1 if there is none.
            short empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() ?? 1;
            fila = new ParametrosModel { Empres = empresa, Codigo = codigo, Descri = "Agenda: videollamadas " + clave };
            db.Parametros.Add(fila);
        }
        // The whole cipher goes into Memo1, and Memo2 is cleared so LeerAsync never joins a
        // leftover tail. Fecha1 records local time.
        fila.Memo1 = cifrado;
        fila.Memo2 = null;
        fila.Fecha1 = DateTime.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>El token de acceso vigente; si venció se renueva y se guarda. Null si no hay conexión o no se renovó.</summary>
    private async Task<string?> AccesoAsync(string alias, int usuario, string clave)
    {
        var conexion = await LeerAsync(alias, usuario, clave);
        if (conexion?.Tokens is null) return null;
        // A token is reused only while more than a minute remains, so it doesn't expire during the
        // call that follows.
        if (conexion.Tokens.VenceUtc > DateTime.UtcNow.AddMinutes(1)) return conexion.Tokens.Acceso;
        // Without a renewal token, an expired connection yields null, just like no connection.
        if (string.IsNullOrEmpty(conexion.Tokens.Renovar)) return null;
        // The old renewal token also goes in as renovarAnterior. A refused renewal yields null. A
        // successful one is saved before use, so the next call finds the new tokens.
        var canje = await CanjearAsync(clave, new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = conexion.Tokens.Renovar }, conexion.Tokens.Renovar);
        if (canje.Tokens is null) return null;
        await GuardarAsync(alias, usuario, clave, conexion with { Tokens = canje.Tokens });
        return canje.Tokens.Acceso;
    }

    /// <summary>El canje del código (o del token de renovación) en la plataforma.</summary>
    private async Task<AgendaOAuthCanje> CanjearAsync(string clave, Dictionary<string, string> form, string? renovarAnterior)
    {
        // The Teams and Meet exchanges go through AgendaOAuth; only Zoom is handled here.
        if (clave == "teams") return await oauth.CanjearMicrosoftDetalleAsync(form, AlcanceTeams, renovarAnterior);
        if (clave == "meet") return await oauth.CanjearGoogleDetalleAsync(form, renovarAnterior);
        // Zoom: la aplicación va en la autenticación básica.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, "https://zoom.us/oauth/token") { Content = new FormUrlEncodedContent(form) };
        // The client id and secret, joined by a colon and Base64-encoded from UTF-8.
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ZoomId + ":" + ZoomSecreto)));
        using var res = await httpClients.CreateClient().SendAsync(pedido);
        string cuerpo = await res.Content.ReadAsStringAsync();
        if (res.IsSuccessStatusCode) return new AgendaOAuthCanje(AgendaOAuth.Tokens(cuerpo, renovarAnterior), null, AgendaOAuthRechazo.Ninguno);
        MyLogger.logger.Warning($"Agenda: Zoom rechazó el token ({(int)res.StatusCode}). {cuerpo}");
        // A 5xx answer is classed as Pasajero and any other refusal as PorMano; the reason carries
        // the status code.
        return new AgendaOAuthCanje(null, $"Zoom no dio el token ({(int)res.StatusCode})", (int)res.StatusCode >= 500 ? AgendaOAuthRechazo.Pasajero : AgendaOAuthRechazo.PorMano);
    }

    /// <summary>La dirección de la cuenta conectada, según la plataforma.</summary>
    private async Task<string?> CuentaAsync(string clave, string acceso)
    {
        string url = clave switch
        {
            "teams" => "https://graph.microsoft.com/v1.0/me?$select=mail,userPrincipalName",
            "meet" => "https://openidconnect.googleapis.com/v1/userinfo",
            _ => "https://api.zoom.us/v2/users/me"
        };
        var (ok, json, _) = await LlamarAsync(acceso, HttpMethod.Get, url, null);
        if (!ok) return null;
        // The first present field wins: mail, then userPrincipalName, then email. A JSON null also
        // falls through to the next field.
        return (json?["mail"] ?? json?["userPrincipalName"] ?? json?["email"])?.GetValue<string>()?.Trim();
    }

    /// <summary>Dónde se crea (sin código) o se toca (con código) una reunión en cada plataforma.</summary>
    private static (HttpMethod Metodo, string Url) Direccion(string clave, string? codigo, HttpMethod metodo)
    {
        // The meeting code is escaped and appended as a path segment; without a code the address
        // is where new meetings are created. Meet adds conferenceDataVersion=1 only on create, so
        // the conferenceData from Cuerpo is applied. Zoom creates under the user's meetings but
        // edits by meeting id.
        string id = codigo is null ? string.Empty : "/" + Uri.EscapeDataString(codigo);
        return clave switch
        {
            "teams" => (metodo, "https://graph.microsoft.com/v1.0/me/onlineMeetings" + id),
            "meet" => (metodo, "https://www.googleapis.com/calendar/v3/calendars/primary/events" + id + (codigo is null ? "?conferenceDataVersion=1" : string.Empty)),
            _ => (metodo, codigo is null ? "https://api.zoom.us/v2/users/me/meetings" : "https://api.zoom.us/v2/meetings" + id)
        };
    }

    /// <summary>El cuerpo de la reunión (título, comienzo y duración en minutos) en la forma de cada plataforma.</summary>
    private static JsonObject Cuerpo(string clave, string titulo, DateTime inicio, int duracion)
    {
        // Local and unspecified times are converted to UTC, so the trailing Z holds; a start of
        // 14:00 UTC with duracion 45 ends at 14:45.
        DateTime desde = inicio.Kind == DateTimeKind.Utc ? inicio : inicio.ToUniversalTime();
        string d = desde.ToString("yyyy-MM-ddTHH:mm:ssZ"), h = desde.AddMinutes(duracion).ToString("yyyy-MM-ddTHH:mm:ssZ");
        // For Meet, every call builds a new requestId for the conference request.
        return clave switch
        {
            "teams" => new JsonObject { ["subject"] = titulo, ["startDateTime"] = d, ["endDateTime"] = h },
            "meet" => new JsonObject
            {
                ["summary"] = titulo, ["start"] = new JsonObject { ["dateTime"] = d }, ["end"] = new JsonObject { ["dateTime"] = h },
                ["conferenceData"] = new JsonObject { ["createRequest"] = new JsonObject { ["requestId"] = Guid.NewGuid().ToString("N"), ["conferenceSolutionKey"] = new JsonObject { ["type"] = "hangoutsMeet" } } }
            },
            _ => new JsonObject { ["topic"] = titulo, ["type"] = 2, ["start_time"] = d, ["duration"] = duracion }
        };
    }

    /// <summary>Una llamada a la plataforma con el token del usuario. Una reunión que ya no está cuenta como borrada.</summary>
    private async Task<(bool Ok, JsonNode? Json, string? Motivo)> LlamarAsync(string acceso, HttpMethod metodo, string url, JsonObject? cuerpo)
    {
        using var pedido = new HttpRequestMessage(metodo, url);
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", acceso);
        if (cuerpo is not null) pedido.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await httpClients.CreateClient().SendAsync(pedido);
        string texto = await res.Content.ReadAsStringAsync();
        // && binds before ||, so any success, or a DELETE answered with 404, counts as done. An
        // empty body, as after a delete, gives a null Json.
        if (res.IsSuccessStatusCode || metodo == HttpMethod.Delete && res.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (true, texto.Length > 0 ? JsonNode.Parse(texto) : null, null);
        // Only the first 300 characters of the answer are logged, and the caller gets just the
        // status code as the reason.
        MyLogger.logger.Warning($"Agenda: la plataforma respondió {(int)res.StatusCode} a {metodo} {url}: {(texto.Length > 300 ? texto[..300] : texto)}");
        return (false, null, $"respondió {(int)res.StatusCode}");
    }
}
