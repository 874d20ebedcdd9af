/*
 * Handles the OAuth side of agenda video calls with Microsoft and Google. It reads each app's
 * credentials from appsettings, falling back to the shared Comunes configuration. It works out
 * this server's public address, the callback URLs and which return addresses are allowed. It posts
 * codes or refresh tokens to each token endpoint and turns a rejection into a log entry, a
 * readable reason and a class. Firmar builds the signed `state` and Verificar or RuteoValido check
 * it; the PKCE verifier is recomputed from that state, so nothing is stored. Cifrar and Descifrar
 * encrypt saved tokens with AES-GCM, and pending connections wait in a process-wide dictionary
 * until taken once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace SabioAPI.Services.Agenda {

  /// <summary>El OAuth de las videollamadas de la agenda: la aplicación de Microsoft y la de Google de este
  /// servidor, las direcciones de vuelta, el canje de los códigos, las conexiones pendientes, el cifrado de
  /// los tokens guardados y la firma del `state`.</summary>
  public sealed class AgendaOAuth {

    /// <summary>Cuánto vale un pedido.</summary>
    public static readonly System.TimeSpan VidaDelPedido = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Fallback settings from Comunes. Valor uses one of these only when the matching appsettings
    /// key is missing or blank.
    /// </summary>
    public static readonly Comunes.Models.VideollamadasConfig DeSabio = new Comunes.Models.VideollamadasConfig();
    /// <summary>
    /// Second-level labels that Sitio treats as part of a two-letter country suffix. The set
    /// ignores case, so "COM" also matches.
    /// </summary>
    private static readonly HashSet<string> SegundosNiveles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "com", "net", "org", "gob", "gov", "edu", "co", "mil", "int", "ac", "tur", "coop", "mutual"
    };

    /// <summary>Cuánto espera una conexión pendiente a que la tomen.</summary>
    public static readonly TimeSpan VidaConexionPendiente = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Shared by every instance in the process. Each entry maps a random code to the connection and
    /// its UTC expiry, and codes are compared exactly, case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (AgendaConexionPendiente Conexion, DateTime Vence)> Pendientes
      = new ConcurrentDictionary<string, (AgendaConexionPendiente Conexion, DateTime Vence)>(StringComparer.Ordinal);

    private readonly IConfiguration configuracion;
    private readonly IHttpClientFactory clientesHttp;

    /// <summary>Un pedido es liviano, pero guardarlos sin tope es con el que más se llena la
    /// memoria de este servidor: apenas se pasa del tope se limpian los vencidos y, si todavía
    /// sigue, se van los más viejos.</summary>
    private const int MaxConexionesPendientes = 500;

    public AgendaOAuth(IConfiguration configuration, IHttpClientFactory httpClients) {
      configuracion = configuration;
      clientesHttp  = httpClients;
    }

    // Settings:Agenda:Videollamadas:Microsoft:ClientId|ClientSecret|Tenant, y Google:ClientId|ClientSecret,
    // en el appsettings; si no están, lo que traiga la configuración de Comunes.
    public string Valor(string clave, string deSabio)
      => configuracion[$"Settings:Agenda:Videollamadas:{clave}"]?.Trim() is { Length: > 0 } v ? v
       : deSabio?.Trim() is { Length: > 0 } d                                                  ? d
         : null;

    /// <summary>
    /// Each property reads the configuration again on every access, so a changed appsettings value
    /// takes effect without a restart.
    /// </summary>
    public string MicrosoftId      => Valor("Microsoft:ClientId",     DeSabio.Microsoft.ClientId);
    public string MicrosoftSecreto => Valor("Microsoft:ClientSecret", DeSabio.Microsoft.ClientSecret);
    /// <summary>
    /// With no tenant set anywhere, the token URL uses "common".
    /// </summary>
    public string MicrosoftTenant  => Valor("Microsoft:Tenant",       DeSabio.Microsoft.Tenant) ?? "common";
    /// <summary>
    /// Both the id and the secret must resolve. A whitespace-only value counts as missing, because
    /// Valor trims it to empty and returns null.
    /// </summary>
    public bool   MicrosoftConfigurada => MicrosoftId is not null && MicrosoftSecreto is not null;

    public string GoogleId        => Valor("Google:ClientId",        DeSabio.Google.ClientId);
    public string GoogleSecreto   => Valor("Google:ClientSecret",    DeSabio.Google.ClientSecret);
    public bool   GoogleConfigurada => GoogleId is not null && GoogleSecreto is not null;

    /// <summary>La cuenta de servicio de Google.</summary>
    public string GoogleCuentaServicio {
      get {
        string v = Valor("Google:CuentaServicio", DeSabio.Google.CuentaServicio);
        // A value that starts with '{' is taken as raw JSON. Anything else is read as base64 of
        // UTF-8 text, and a value that is not valid base64 gives null instead of throwing.
        if (v is null || v.StartsWith('{')) return v;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch (FormatException) { return null; }
      }
    }

    /// <summary>Cómo se llega a este servidor desde afuera (Settings:UrlPublicaApi). Sin el dato, null.</summary>
    public string UrlPublicaApi => configuracion["Settings:UrlPublicaApi"]?.Trim() is { Length: > 0 } v ? v : null;

    /// <summary>La dirección de este servidor: la pública si está cargada; si no, la que llegó, pasada a
    /// https cuando es http en el puerto de siempre y con un nombre de dominio.</summary>
    public string EstaApi(string urlApi)
      => (UrlPublicaApi ?? ConHttps(urlApi)).TrimEnd('/');

    private static string ConHttps(string url)
      => Uri.TryCreate(url, UriKind.Absolute, out Uri u) && u.Scheme == Uri.UriSchemeHttp && u.IsDefaultPort
         && !u.IsLoopback && u.HostNameType == UriHostNameType.Dns && u.Host.Contains('.')
           ? $"https://{u.Host}{u.AbsolutePath}"
           : url;

    /// <summary>Si la dirección es la de este servidor: la autoridad (puerto incluido) tiene que coincidir,
    /// sin distinguir mayúsculas.</summary>
    public bool EsEstaApi(string url, string urlApi)
      => Uri.TryCreate(url, UriKind.Absolute, out Uri u)
         && Uri.TryCreate(EstaApi(urlApi), UriKind.Absolute, out Uri a)
         && string.Equals(u.Authority, a.Authority, StringComparison.OrdinalIgnoreCase);

    /// <summary>La central que atiende las vueltas: la cargada en UrlCentral o, si no, este servidor.</summary>
    public string Central(string urlApi) => (Valor("UrlCentral", DeSabio.UrlCentral) ?? EstaApi(urlApi)).TrimEnd('/');

    /// <summary>
    /// Central has its trailing slash trimmed, so these paths always join with a single slash.
    /// </summary>
    public string RedireccionMicrosoft(string urlApi) => $"{Central(urlApi)}/agenda/videollamadas/teams/volver";
    public string RedireccionGoogle(string urlApi)    => $"{Central(urlApi)}/agenda/videollamadas/meet/volver";

    /// <summary>Adónde volver después de conectar, sin consulta ni fragmento. Solo http o https y sin
    /// credenciales (`usuario@host`). Con el portal declarado, tiene que tener su mismo origen; sin él,
    /// tiene que ser del mismo sitio que este servidor.</summary>
    public string Vuelta(string volver, string urlApi) {
      // GetLeftPart(Path) drops the query and fragment. A relative URL, another scheme or a URL
      // with user info gives null here.
      string v = Uri.TryCreate(volver, UriKind.Absolute, out Uri v0) && v0.Scheme is "http" or "https" && string.IsNullOrEmpty(v0.UserInfo)
        ? v0.GetLeftPart(UriPartial.Path) : null;
      if (v is null) return null;
      string p = configuracion["Settings:Agenda:UrlPortal"]?.Trim();
      // Si el portal está declarado, la vuelta cae exactamente ahí y no donde la dirija el pedido.
      // Sin eso, tiene que ser del mismo sitio que este servidor.

      if (p is not { Length: > 0 }) {
        // The check uses the original Uri v0, not the trimmed string, and compares it against
        // EstaApi, so UrlPublicaApi decides the site when it is set.
        return Uri.TryCreate(EstaApi(urlApi), UriKind.Absolute, out Uri api) && MismoSitio(api, v0) ? v : null;
      }
      if (!Uri.TryCreate(p, UriKind.Absolute, out Uri s) || !string.Equals(s.GetLeftPart(UriPartial.Authority), v0.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) {
        return null;
      }
      return v;

    }

    /// <summary>Si dos direcciones son del mismo sitio: coincide el dominio registrable. Con una IP o una
    /// dirección local, solo valen las dos locales o el mismo host.</summary>
    private static bool MismoSitio(Uri a, Uri b) {
      // A local function. An IP host has no registrable domain, so those cases fall back to an
      // exact host match, or count as equal when both hosts are loopback.
      bool Ip(Uri u) => u.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6;
      if (Ip(a) || Ip(b) || a.IsLoopback || b.IsLoopback) return a.IsLoopback && b.IsLoopback || string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
      // When Sitio(a.Host) is null, as for a single-label host, the pattern fails and the two are
      // not the same site.
      return Sitio(a.Host) is string sa && string.Equals(sa, Sitio(b.Host), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El dominio registrable: las dos últimas etiquetas, o tres cuando bajo el país hay un
    /// segundo nivel conocido (com.ar, gob.ar).</summary>
    private static string Sitio(string host) {
      // A trailing dot in a fully qualified name is removed before splitting, so "example.com."
      // and "example.com" give the same labels.
      string[] h = host.TrimEnd('.').Split('.');
      if (h.Length < 2) return null;
      // Worked example: "app.example.com.ar" splits into [app, example, com, ar]. The last label
      // has two letters and "com" is in the set, so it takes three labels, "example.com.ar". For
      // "api.example.com" the last label has three letters, so it takes two, "example.com".
      int tomar = h.Length >= 3 && h[^1].Length == 2 && SegundosNiveles.Contains(h[^2]) ? 3 : 2;
      return string.Join('.', h[^tomar..]);
    }

    /// <summary>Guarda una conexión a la espera de que la tomen y devuelve el código con que se la toma.</summary>
    public static string GuardarConexionPendiente(AgendaConexionPendiente conexion) {
      DateTime ahora = DateTime.UtcNow;
      // Cleanup runs only once the cap is reached. Expired entries go first. Only if the count is
      // still at or above the cap are the entries closest to expiry removed, enough to leave room
      // for the new one.
      if (Pendientes.Count >= MaxConexionesPendientes) {
        foreach (var vencida in Pendientes.Where(x => x.Value.Vence <= ahora).ToList()) Pendientes.TryRemove(vencida);
        // Worked example: 500 entries with none expired gives Take(1), leaving 499 before the
        // insert. If removing expired entries left 300, Take gets a negative count and removes
        // nothing.
        foreach (var vieja in Pendientes.OrderBy(x => x.Value.Vence).Take(Pendientes.Count - MaxConexionesPendientes + 1).ToList()) Pendientes.TryRemove(vieja);
      }
      // 32 random bytes become a 43-character base64url code. That code is URL-safe and is the
      // only key to the entry.
      string codigo = Base64Url(RandomNumberGenerator.GetBytes(32));
      // The indexer overwrites silently. A random 32-byte code makes a collision with an existing
      // key practically impossible.
      Pendientes[codigo] = (conexion, ahora + VidaConexionPendiente);
      return codigo;
    }

    /// <summary>Toma una sola vez la conexión pendiente del código, si todavía no venció.</summary>
    public static AgendaConexionPendiente TomarConexionPendiente(string codigo)
      => !string.IsNullOrEmpty(codigo) && Pendientes.TryRemove(codigo, out var pendiente) && pendiente.Vence > DateTime.UtcNow
           ? pendiente.Conexion
           : null;

    /// <summary>Cuánto espera este servidor el canje del código en Microsoft o en Google: una conexión
    /// que se cuelga no deja al pedido ocupado para siempre.</summary>
    private static readonly TimeSpan EsperaCanje = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A wrapper that keeps only the tokens and the reason, dropping the rejection class.
    /// </summary>
    public async Task<(AgendaOAuthTokens tokens, string motivo)> CanjearMicrosoftAsync(Dictionary<string, string> form, string alcance, string renovarAnterior, CancellationToken ct = default) {
      var canje = await CanjearMicrosoftDetalleAsync(form, alcance, renovarAnterior, ct);
      return (canje.Tokens, canje.Motivo);
    }

    /// <summary>Arma y manda el canje a Microsoft con la aplicación de este servidor. El motivo, para el
    /// administrador, sale de lo que Microsoft mismo respondió.</summary>
    public async Task<AgendaOAuthCanje> CanjearMicrosoftDetalleAsync(Dictionary<string, string> form, string alcance, string renovarAnterior, CancellationToken ct = default) {
      // Returns without any network call. Class Otro marks this as neither temporary nor fixable
      // by reconnecting.
      if (!MicrosoftConfigurada) {
        MyLogger.logger.Error($"Agenda: no se pidió el token a Microsoft: falta ClientId o ClientSecret en Settings:Agenda:Videollamadas:Microsoft. servidor={Environment.MachineName}");
        return new AgendaOAuthCanje(null, "este servidor no tiene cargada la aplicación de Microsoft (ClientId y ClientSecret)", AgendaOAuthRechazo.Otro);
      }
      // These keys are written into the caller's dictionary, so that dictionary carries the
      // credentials and scope after the call.
      form["client_id"]     = MicrosoftId;
      form["client_secret"] = MicrosoftSecreto;
      form["scope"]         = alcance;
      var http = clientesHttp.CreateClient();
      // The linked source is cancelled either by the caller's token or after EsperaCanje. The
      // resulting cancellation exception is not caught here and reaches the caller.
      using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
      corte.CancelAfter(EsperaCanje);
      using HttpResponseMessage res = await http.PostAsync($"https://login.microsoftonline.com/{Uri.EscapeDataString(MicrosoftTenant)}/oauth2/v2.0/token", new FormUrlEncodedContent(form), corte.Token);
      string cuerpo = await res.Content.ReadAsStringAsync(corte.Token);
      // Tokens can still return null when a 2xx body has no access_token. Tokens also throws if
      // the body is not JSON.
      if (res.IsSuccessStatusCode) return new AgendaOAuthCanje(Tokens(cuerpo, renovarAnterior), null, AgendaOAuthRechazo.Ninguno);
      var motivo = RegistrarRechazo(form, (int)res.StatusCode, cuerpo);
      return new AgendaOAuthCanje(null, motivo.Motivo, Clase((int)res.StatusCode, motivo.Error));
    }

    /// <summary>Lo mismo para Google, con la aplicación de Google de este servidor.</summary>
    public async Task<AgendaOAuthCanje> CanjearGoogleDetalleAsync(Dictionary<string, string> form, string renovarAnterior, CancellationToken ct = default) {
      // Same early return as Microsoft, logged as an error that names the missing settings and the
      // machine.
      if (!GoogleConfigurada) {
        MyLogger.logger.Error($"Agenda: no se pidió el token a Google: falta ClientId o ClientSecret en Settings:Agenda:Videollamadas:Google. servidor={Environment.MachineName}");
        return new AgendaOAuthCanje(null, "este servidor no tiene cargada la aplicación de Google (ClientId y ClientSecret)", AgendaOAuthRechazo.Otro);
      }
      form["client_id"] = GoogleId;
      form["client_secret"] = GoogleSecreto;
      var http = clientesHttp.CreateClient();
      using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
      corte.CancelAfter(EsperaCanje);
      using HttpResponseMessage res = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(form), corte.Token);
      string cuerpo = await res.Content.ReadAsStringAsync(corte.Token);
      if (res.IsSuccessStatusCode) return new AgendaOAuthCanje(Tokens(cuerpo, renovarAnterior), null, AgendaOAuthRechazo.Ninguno);
      string code = null, desc = null;
      try {
        // Unlike the Microsoft path, each field is read with TryGetValue, so a non-string "error"
        // leaves code null instead of throwing.
        JsonNode error = JsonNode.Parse(cuerpo);
        code = error?["error"] is JsonValue c && c.TryGetValue<string>(out string s) ? s : null;
        desc = error?["error_description"] is JsonValue d && d.TryGetValue<string>(out string t) ? t : null;

      } catch (JsonException) {}
      // An authorization_code grant is the first connection and is logged as an error. A refresh
      // is logged as a warning.
      bool conexion = form.GetValueOrDefault("grant_type") == "authorization_code";
      string cuenta = $"Agenda: Google rechazó el token al {(conexion ? "conectar" : "renovar")} ({(int)res.StatusCode} {code}). {desc} | client_id={form.GetValueOrDefault("client_id")} redirect_uri={form.GetValueOrDefault("redirect_uri")} servidor={Environment.MachineName}";
      if (conexion) MyLogger.logger.Error(cuenta); else MyLogger.logger.Warning(cuenta);
      int code_estado = (int)res.StatusCode;
      // 429 or any 5xx is temporary. Unlike Clase, invalid_grant counts as needing a reconnect
      // whatever the status. Everything else is Otro.
      AgendaOAuthRechazo code_clase = code_estado == 429 || code_estado >= 500 ? AgendaOAuthRechazo.Pasajero : code is "invalid_grant" ? AgendaOAuthRechazo.PorMano : AgendaOAuthRechazo.Otro;
      string code_motivo = code switch {
        "invalid_grant"        => "el permiso venció o se revocó: tocá Conectar de nuevo",
        "invalid_client"       => "Google no reconoce la aplicación: revisá ClientId y ClientSecret",
        "redirect_uri_mismatch"=> "la dirección de vuelta no está registrada en la aplicación de Google",
        _                      => desc ?? "Google no dio el motivo"
      };
      // The reason ends with Google's error code, or the HTTP status when there is none, for
      // example "... (invalid_grant)" or "... (503)".
      return new AgendaOAuthCanje(null, $"{code_motivo} ({code ?? code_estado.ToString()})", code_clase);
    }

    /// <summary>De qué lado cae un rechazo. Lo pasajero no tiene que ponerse a la espera: con un reintento,
    /// o la próxima vez que se usa, sigue. Lo de la mano, en cambio, depende de que alguien la ponga.</summary>
    private static AgendaOAuthRechazo Clase(int estado, string error)
      => estado == 429 || estado >= 500 || error is "temporarily_unavailable"
           ? AgendaOAuthRechazo.Pasajero
           : estado == 400 && error is "invalid_grant" or "interaction_required" ? AgendaOAuthRechazo.PorMano : AgendaOAuthRechazo.Otro;

    /// <summary>
    /// Deja en la bitácora el porqué, del lado de nosotros. Para la persona de a pie,
    /// mejor armar el mensaje acá que mostrarle el de Microsoft: es nuestro idioma y lo
    /// entiende quien tenga que arreglarlo sin mirar la consola. Se busca por el AADSTS,
    /// que no cambia con el idioma ni con el texto de Microsoft. Devuelve el motivo y el error.
    /// </summary>
    private (string Motivo, string Error) RegistrarRechazo(Dictionary<string, string> form, int estado, string cuerpo) {
      // A body that is not JSON leaves error null, so every field below comes out null and the log
      // shows up to 300 characters of the raw body instead.
      JsonObject error = null;
      try { error = JsonNode.Parse(cuerpo) as JsonObject; } catch (JsonException) {}
      string code  = error?["error"]?.GetValue<string>();
      // Only the first line of the description is kept, for both the log and Motivo.
      string desc  = error?["error_description"]?.GetValue<string>()?.Split('\n')[0].Trim();
      // Only the first entry of error_codes is used, prefixed with "AADSTS" to match the cases in
      // Motivo.
      string aadsts = error?["error_codes"] is JsonArray cs && cs.Count > 0 ? $"AADSTS{cs[0]}" : null;
      bool conexion = form.GetValueOrDefault("grant_type") == "authorization_code";
      // The log line includes the client id, tenant and redirect URI from the form, and the
      // correlation and trace ids from Microsoft's body. It does not include the secret.
      string cuenta = $"Agenda: Microsoft rechazó el token al {(conexion ? "conectar" : "renovar")} ({estado} {code} {aadsts}). {desc ?? (cuerpo.Length > 300 ? cuerpo[..300] : cuerpo)} | correlation_id={error?["correlation_id"]?.GetValue<string>()} trace_id={error?["trace_id"]?.GetValue<string>()} | client_id={form.GetValueOrDefault("client_id")} tenant={MicrosoftTenant} redirect_uri={form.GetValueOrDefault("redirect_uri")} servidor={Environment.MachineName}";
      if (conexion) MyLogger.logger.Error(cuenta); else MyLogger.logger.Warning(cuenta);
      return (Motivo(aadsts, code, desc), code);
    }

    // El motivo que vale para la persona. Los que tienen un dueño fijo no dependen del idioma ni
    // repiten la descripción de Microsoft. La descripción queda, acortada, para los que
    // no estaban previstos.
    private static string Motivo(string codigo, string error, string descripcion) {
      // For AADSTS900144 the missing parameter name is read from the description. If the
      // description contains "parameter: 'client_secret'", faltante is "client_secret". Without a
      // match, Value is empty and the message says "un dato".
      string faltante = codigo is "AADSTS900144" && descripcion is not null ? Regex.Match(descripcion, @"parameter: '([^']+)'").Groups[1].Value : string.Empty;
      string motivo = codigo switch {
        "AADSTS900144"                   => $"al pedido le faltó {(faltante.Length > 0 ? $"'{faltante}'" : "un dato")}: lo canjeó un servidor sin ClientId o ClientSecret cargado",
        "AADSTS7000215" or "AADSTS7000222" => "el secreto de la aplicación no es válido o venció: en ClientSecret va el Valor del secreto, no su Id",
        "AADSTS700016"                    => "Microsoft no encuentra la aplicación con ese ClientId (Id. de aplicación de Entra)",
        "AADSTS54005" or "AADSTS70008"       => "el código de Microsoft ya se usó o venció: tocá Conectar de nuevo",
        "AADSTS501481" or "AADSTS50148"   => "la vuelta la atendió otro servidor: revisá Settings:UrlPublicaApi en este servidor",
        "AADSTS500113" or "AADSTS50011"   => "la dirección de vuelta no coincide con la registrada en Entra",
        "AADSTS65001" or "AADSTS90094"    => "falta el consentimiento de un administrador de la organización",
        _                                => descripcion is { Length: > 0 } d ? d.Split(" Trace ID")[0].Trim() : "Microsoft no dio el motivo"
      };
      // Worked example: code AADSTS70008 gives "el código de Microsoft ya se usó o venció: tocá
      // Conectar de nuevo (AADSTS70008)". With no AADSTS code it shows the OAuth error, and with
      // neither it shows "sin código".
      return $"{motivo} ({codigo ?? error ?? "sin código"})";
    }

    /// <summary>
    /// Also public static. A body without access_token gives null rather than tokens with an empty
    /// access value.
    /// </summary>
    public static AgendaOAuthTokens Tokens(string cuerpo, string renovarAnterior) {
      JsonNode t = JsonNode.Parse(cuerpo);
      string acceso = t["access_token"]?.GetValue<string>();
      if (string.IsNullOrWhiteSpace(acceso)) return null;
      // With no expires_in the token is assumed to last 3600 seconds. With expires_in 3599,
      // VenceUtc is the current UTC time plus 3599 seconds.
      int segundos = t["expires_in"]?.GetValue<int>() ?? 3600;
      return new AgendaOAuthTokens {
        Acceso = acceso,
        // Si no renueva, se sigue con el que ya había.
        Renovar = t["refresh_token"]?.GetValue<string>() ?? renovarAnterior,
        VenceUtc = DateTime.UtcNow.AddSeconds(segundos)
      };
    }

    // Llave fija del ruteo entre centrales: la misma en todos los servidores, para que cualquiera
    // pueda comprobar adónde va una vuelta.
    public static readonly byte[] LlaveRuteo = SHA256.HashData(Encoding.UTF8.GetBytes("sabio-agenda-video-ruteo|2026-09"));

    /// <summary>Llave derivada de Settings:Llave con un uso propio para cada cosa: no se usa la misma
    /// llave para dos cosas. Si es la de fábrica o está vacía, se avisa una sola vez.</summary>
    private byte[] Llave(string uso) {
      // The key is derived again from the configuration on each call, so every use ("tokens",
      // "state", "pkce" or a caller's own) gets its own 32-byte SHA-256 key.
      string secreto = configuracion["Settings:Llave"] ?? string.Empty;
      // Interlocked.Exchange lets only the first call that sees the default or empty secret write
      // the warning, even across threads. Later calls skip it.
      if ((secreto.Length == 0 || secreto == LlaveDeFabrica) && Interlocked.Exchange(ref _avisoLlave, 1) == 0) {
        MyLogger.logger.Warning("Agenda: Settings:Llave es la de fábrica (o está vacía): los tokens guardados de mail y videollamadas quedan expuestos a quien lea la base. Hay que cambiarla en el appsettings (también firma las sesiones: todos vuelven a entrar y hay que reconectar las cuentas de mail y videollamadas).");
      }
      return SHA256.HashData(Encoding.UTF8.GetBytes($"sabio-agenda-video|{uso}|{secreto}"));
    }

    /// <summary>
    /// The default value of Llave in a new Comunes Settings, used only for the comparison above.
    /// </summary>
    private static readonly string LlaveDeFabrica = new Comunes.Models.Settings().Llave;
    // Marca, como en las cuentas de mail, para reconocer lo ya atado a su fila de los que venían
    // sueltos: el formato viejo todavía se abre, pero apenas alguien los guarda otra vez se marcan.
    private const string PrefijoAtado = "v2:";
    /// <summary>
    /// 0 until the warning has been written once, then 1 for the rest of the process.
    /// </summary>
    private static int _avisoLlave;

    // AES-GCM: nonce (12), etiqueta (16) y cifrado, en base64. Con fila, el dato queda atado a ella
    // como datos asociados.
    public string Cifrar(string texto, string uso = "tokens", string fila = null) {
      // t is the plaintext, n the 12-byte random nonce, e the 16-byte tag and c the ciphertext.
      // GCM ciphertext has the same length as the plaintext.
      byte[] t = Encoding.UTF8.GetBytes(texto), n = RandomNumberGenerator.GetBytes(12), e = new byte[16], c = new byte[t.Length];
      // The row text becomes associated data. It is not stored, so the same row must be given
      // again to decrypt.
      byte[] np = fila is null ? null : Encoding.UTF8.GetBytes(fila);
      using (var a = new AesGcm(Llave(uso), 16)) a.Encrypt(n, t, c, e, np);
      // Layout: nonce, then tag, then ciphertext, which is why Descifrar needs at least 28 bytes
      // and reads from those offsets.
      string s = Convert.ToBase64String([.. n, .. e, .. c]);
      return (fila is null ? s : $"{PrefijoAtado}{s}");
    }

    public string Descifrar(string guardado, string uso = "tokens", string fila = null) {
      // Data without the "v2:" prefix is decrypted with no associated data, even if a row is
      // given, so older values still open.
      bool atado = guardado.StartsWith(PrefijoAtado, StringComparison.Ordinal);
      if (atado && fila is null) throw new CryptographicException("El dato está atado a una fila y no se dijo cuál.");
      byte[] todo = Convert.FromBase64String(atado ? guardado[PrefijoAtado.Length..] : guardado);
      if (todo.Length < 28) throw new CryptographicException("El dato cifrado está incompleto.");
      byte[] texto = new byte[todo.Length - 28];
      // Decrypt throws a CryptographicException when the key, the row or the bytes do not match
      // the tag. Nothing partial is returned.
      using (var a = new AesGcm(Llave(uso), 16)) a.Decrypt(todo.AsSpan(0, 12), todo.AsSpan(28), todo.AsSpan(12, 16), texto, atado ? Encoding.UTF8.GetBytes(fila) : null);
      return Encoding.UTF8.GetString(texto);
    }

    // El `state` lleva la carga en base64url, su firma con la llave del state y otra con la del ruteo.

    /// <summary>
    /// Arma el `state` con la carga y sus dos firmas.
    /// </summary>
    public string Firmar(JsonObject datos) {
      // The payload is base64url of the JSON. Base64url never contains '.', so splitting on dots
      // always yields exactly the three parts.
      string carga = Base64Url(Encoding.UTF8.GetBytes(datos.ToJsonString()));
      // Both HMACs cover the ASCII of the encoded payload, not the raw JSON, so they check exactly
      // the text that travels.
      return carga + "." + Base64Url(HMACSHA256.HashData(Llave("state"), Encoding.ASCII.GetBytes(carga))) + "." + Base64Url(HMACSHA256.HashData(LlaveRuteo, Encoding.ASCII.GetBytes(carga)));
    }

    /// <summary>La carga del `state` si la firma cuadra y no venció; si no, null.</summary>
    public JsonObject Verificar(string state) {
      // A null state becomes empty, which splits into one part and fails the length check.
      string[] partes = (state ?? string.Empty).Split('.');
      // Firmado con la llave del state.
      if (partes.Length != 3
          || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Base64Url(HMACSHA256.HashData(Llave("state"), Encoding.ASCII.GetBytes(partes[0])))), Encoding.ASCII.GetBytes(partes[1])))
            return null;
      
      JsonObject dato = Carga(state);
      // "e" is an expiry in UTC ticks. If it is missing, the lifted comparison is false and the
      // result is null.
      return dato?["e"]?.GetValue<long>() > DateTime.UtcNow.Ticks ? dato : null;
    }

    /// <summary>
    /// Si el `state` lleva la firma del ruteo y apunta a una central por https, sin credenciales
    /// y que no sea local.
    /// </summary>
    public static bool RuteoValido(string state) {
      // Checks only the third part, signed with LlaveRuteo, so any server can check it without the
      // state key.
      string[] p = state.Split('.');
      if (p.Length != 3 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Base64Url(HMACSHA256.HashData(LlaveRuteo, Encoding.ASCII.GetBytes(p[0])))), Encoding.ASCII.GetBytes(p[2]))) return false;
      // Reads only "o" and accepts only an absolute https URL without user info and not loopback.
      return Carga(state)?["o"] is JsonValue j && j.TryGetValue<string>(out string s)
        && Uri.TryCreate(s, UriKind.Absolute, out Uri u) && u.Scheme is "https" && string.IsNullOrEmpty(u.UserInfo) && !u.IsLoopback;
    }

    /// <summary>La carga del `state`, sin comprobar ninguna firma.</summary>
    public static JsonObject Carga(string state) {
      // Used by both verifiers after their signature checks. Called directly, it trusts the
      // payload as it stands.
      string[] partes = (state ?? string.Empty).Split('.');
      if (partes.Length != 3) return null;
      // Bad base64, bad JSON, or JSON that is not an object all give null rather than throwing.
      try { return JsonNode.Parse(Encoding.UTF8.GetString(DeBase64Url(partes[0]))) as JsonObject; }
      catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Standard base64 with padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] DeBase64Url(string s) {
      s = s.Replace('-', '+').Replace('_', '/');
      // Puts the padding back. For example, a 22-character string gets "==" and a 24-character one
      // gets none.
      return Convert.FromBase64String(s.PadRight(s.Length + ((4 - s.Length % 4) % 4), '='));
    }

    /// <summary>
    /// El verificador del PKCE = base64url del HMAC del `state` con una llave propia del servidor:
    /// no hace falta guardarlo, se vuelve a calcular.
    /// </summary>
    public string Verificador(string state) => Base64Url(HMACSHA256.HashData(Llave("pkce"), Encoding.ASCII.GetBytes(state)));
    /// <summary>
    /// The challenge is base64url of SHA-256 over the verifier, with method S256. At exchange time
    /// Verificador is called again with the same state to send the matching verifier.
    /// </summary>
    public string Pkce(string state) => "&code_challenge=" + Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Verificador(state)))) + "&code_challenge_method=S256";
  }
}
