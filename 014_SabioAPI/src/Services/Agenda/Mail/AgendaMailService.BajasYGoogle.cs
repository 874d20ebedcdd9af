/*
 * Handles the agenda's mail work: taking down live Graph change subscriptions, listing sent mails
 * still waiting for a reply, connecting a Gmail account through Google's consent, and making
 * throttled Gmail REST calls. Stored accounts and tokens come from LeerAsync and AccesoAsync and
 * feed GraphAsync or GmailAsync, whose responses are turned into DTOs, or into errors through
 * Fallar, ErrorGraph and ErrorGmail. The static collections Vigentes, Avisados and TurnosGmail are
 * shared by every request in the process. DejarSinAvisoAsync takes the per-user lock from
 * CandadoEnVivo before running BajarTodasAsync.
 */
namespace SabioAPI.Services.Agenda.Mail;

using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

/// <summary>
/// Correo: varios buzones — Microsoft 365 por Graph y
/// Gmail por su REST —, todo por HttpClient con el token del dueño.
/// </summary>
public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// For each saved account that has live subscriptions, asks Graph to delete them, drops them
    /// from Vigentes and queues a change with null for that account and mailbox; every change is
    /// then saved in a single call.
    /// </summary>
    private async System.Threading.Tasks.Task BajarTodasAsync(string alias, int usuario, System.Threading.CancellationToken ct)
    {
        var guardado = await LeerAsync(alias, usuario, true);
        var cambios = new List<CambioSuscripcion>();
        foreach (var cuenta in guardado.Cuentas.Where(c => c.EnVivo.Count > 0))
        {
            var token = await AccesoAsync(alias, usuario, cuenta.Id, ct);
            await BajarAsync(token, cuenta.EnVivo);
            // The local cleanup runs even when BajarAsync made no remote call or the deletion
            // failed, so the saved file stops listing the subscription anyway.
            foreach (var s in cuenta.EnVivo)
            {
                Vigentes.TryRemove(s.Id, out _);
                cambios.Add(new(cuenta.Id, s.Buzon, null));
            }
        }
        // Runs even when no account had live subscriptions, in which case the list of changes is
        // empty.
        await GuardarSuscripcionesAsync(alias, usuario, cambios);
    }
    private async System.Threading.Tasks.Task DejarSinAvisoAsync(string alias, int usuario, System.Threading.CancellationToken ct)
    {
        var candado = CandadoEnVivo(alias, usuario);
        // The wait is outside the try, so a cancelled wait never reaches Release on a lock it did
        // not get.
        await candado.WaitAsync(ct);
        try
        {
            await BajarTodasAsync(alias, usuario, ct);
        }
        finally
        {
            candado.Release();
        }
    }
    /// <summary>Avisa a Graph de dejar las vigencias; si no deja, igual se borra del archivo.</summary>
    private async System.Threading.Tasks.Task BajarAsync(string? token, IEnumerable<Suscripcion> suscripciones)
    {
        // With no token there is no remote call, and the caller still removes the subscriptions
        // locally.
        if (token is null) return;
        foreach (var s in suscripciones)
        {
            try
            {
                // The deletion gets no caller token and its status code is ignored; network and
                // timeout errors are swallowed per subscription so one failure does not stop the
                // rest, while other exceptions propagate.
                await GraphAsync(token, HttpMethod.Delete, $"subscriptions/{Uri.EscapeDataString(s.Id)}", null, default);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
    }
    /// <summary>Cuándo se vence una vigencia por la respuesta de Graph.</summary>
    private static DateTime? Vence(Respuesta r)
        => r.Json?["expirationDateTime"]?.GetValue<DateTime>().ToUniversalTime();

    /// <summary>
    /// Ordinal and case-insensitive; two nulls count as equal.
    /// </summary>
    private static bool MismoBuzon(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares the UTF-8 bytes with FixedTimeEquals, so for equal lengths the time taken does not
    /// depend on where the bytes differ.
    /// </summary>
    private static bool Igual(string a, string b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    /// <summary>Avisa un renglón distinto cada vez, y el mismo solo una vez mientras vive.</summary>
    private static void AvisarUnaVez(string clave, string mensaje)
    {
        // Avisados is never cleared here, so each key logs at most once for the life of the
        // process.
        if (Avisados.TryAdd(clave, 0))
            MyLogger.logger.Warning(mensaje);
    }

    public async System.Threading.Tasks.Task<MailListaDTO> EsperandoAsync(string buzon, System.Threading.CancellationToken ct)
    {
        // "*" means every mailbox of the current user; any other value is a single mailbox.
        if (buzon != "*")
            // Un solo buzón: sus mails que esperan respuesta.
            return await EsperandoEnAsync(buzon, ct);

        // Todos: cada buzón por su cuenta y se juntan las esperas.
        var (alias, usuario) = Contexto();
        if (alias is null)
            return Fallar(new MailListaDTO(), ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        var buzones = await TodosAsync(alias, usuario);
        // All mailboxes are queried at the same time, and Juntar merges the results in the order
        // of buzones.
        var cargas = await System.Threading.Tasks.Task.WhenAll(buzones.Select(b => EsperandoEnAsync(b, ct)));
        return Juntar(buzones, cargas, false);
    }
    
    private async System.Threading.Tasks.Task<MailListaDTO> EsperandoEnAsync(string buzon, System.Threading.CancellationToken ct)
    {
        var dto = new MailListaDTO();
        // Gmail mailboxes take their own path; the rest of this method talks to Graph.
        var (b, fallo) = await AbrirAsync(buzon, ct, true);
        if (b is null) return Fallar(dto, fallo!);
        if (b.Google)
            return await EsperandoGmailAsync(b, buzon, ct);
        try
        {
            var ahora = DateTime.UtcNow;
            // ahora is UTC, so the literal Z is correct; the window is the last 30 days.
            var desde = ahora.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var propia = (await DireccionAsync(buzon)).Trim().ToLowerInvariant();
            // Todo el Sent Items del mes, enviado a otros: de ahí sale
            // la lista de hilos y el último enviado de cada uno.
            var r = await GraphAsync(b.Token, HttpMethod.Get,
                $"{b.Base}/mailFolders/sentitems/messages?$filter={Uri.EscapeDataString("sentDateTime ge " + desde)}"
                + $"&$orderby=sentDateTime desc&$top={MaxEnviadosEsperando}&$select={CamposLista},sentDateTime", null, ct);
            if (!r.Ok) return Fallar(dto, ErrorGraph(r, "leer los enviados"));
            // Drops meeting messages, keeps only the newest send of each conversation, then
            // removes automatic sends and entries whose De is the mailbox's own address.
            var candidatos = ((r.Json?["value"] as JsonArray) ?? new JsonArray())
                .Where(v => v is not null && v["@odata.type"]?.GetValue<string>()?.Contains("eventMessage", StringComparison.OrdinalIgnoreCase) != true)
                // Un envío automático no se muestra.
                .Select(v => (v, c: v["conversationId"]?.GetValue<string>(), sent: v["sentDateTime"]?.GetValue<DateTime>().ToUniversalTime()))
                .Where(x => x.sent is not null && !string.IsNullOrEmpty(x.c))
                .GroupBy(x => x.c!).Select(g => g.MaxBy(x => x.sent)!)
                .Select(x => new Envio(Resumen<MailResumenDTO>(x.v!, buzon), x.c!, x.sent!.Value))
                .Where(e => !EsAutomatico(e.Mensaje)
                    && !string.Equals(EmailDe(e.Mensaje.De), propia, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // With nothing sent, the result is a success with no messages.
            if (candidatos.Count == 0) { dto.Success = true; return dto; }
            // Starting from the oldest send lets one query of received mail cover every thread.
            var desdeHilo = candidatos.Min(e => e.Enviado);
            // El último recibido de cada hilo, desde el envío más viejo.
            var (ultimas, cubiertoDesde, fuera) = await UltimosPorConversacionAsync(b,
                desdeHilo.ToString("yyyy-MM-ddTHH:mm:ssZ"), propia, ct);
            if (fuera is not null) return Fallar(dto, ErrorGraph(fuera, "leer los mensajes recibidos"));
            // Los más nuevos primero y hasta cierto número: cada
            // conversación de afuera necesita su búsqueda.
            var sueltos = candidatos.Where(e => !ultimas.TryGetValue(e.Conversacion, out var mia) || (mia <= e.Enviado))
                .OrderByDescending(e => e.Enviado).ToList();
            // Only the newest MaxConversacionesSueltas threads are checked, in parallel; the rest
            // are discarded rather than shown unchecked.
            var rtas = await System.Threading.Tasks.Task.WhenAll(sueltos.Take(MaxConversacionesSueltas)
                .Select(async e => (e, await EnEntrantesAsync(e, propia, b, ct))));
            // A check that returns true or null discards the thread; only a definite false keeps
            // it.
            var descartar = sueltos.Skip(MaxConversacionesSueltas).Select(e => e.Conversacion)
                .Concat(rtas.Where(x => x.Item2 != false).Select(x => x.e.Conversacion))
                .ToHashSet(StringComparer.Ordinal);
            // Sends older than the range the received-mail query covered are left out; a null
            // cubiertoDesde sets no limit. Oldest first.
            dto.Mensajes = sueltos.Where(e => !descartar.Contains(e.Conversacion) && e.Enviado >= (cubiertoDesde ?? DateTime.MinValue))
                .Select(e => e.Mensaje).OrderBy(m => m.Fecha).ToList();
            dto.Success = true;
            return dto;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException or FormatException)
        {
            Registrar(e, "leer los mails que esperan respuesta", ct);
            return Fallar(dto, ServiceErrorBase.CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", e, 500));
        }
    }

    /// <summary>El nombre de la etiqueta: la del sistema, el id o el nombre de lo que creaste.</summary>
    private static string? EtiquetaGmail(string carpeta)
    {
        // An empty folder means the inbox, and archive has no label because archived Gmail mail is
        // simply out of the inbox.
        if (string.IsNullOrWhiteSpace(carpeta)) return "INBOX";
        if (carpeta == "archive") return null; // archivado = sin entrada
        // Matches either element of a SistemaGmail pair and returns the second; with no match the
        // default pair has a null second element, so the name is used as given.
        return SistemaGmail.FirstOrDefault(x => x.Item1 == carpeta || x.Item2 == carpeta).Item2 ?? carpeta;
    }

    /// <summary>Adónde va Google y vuelve con el permiso; el state va con su verificador PKCE.
    /// login_hint, si se sabe, lo trae directo esa casilla y se saltea el elegir de la cuenta.</summary>
    private string UrlConectarGoogle(string urlApi, string state, string? pista)
        => "https://accounts.google.com/o/oauth2/v2/auth?client_id=" + Uri.EscapeDataString(oauth.GoogleId)
            + "&redirect_uri=" + Uri.EscapeDataString(oauth.RedireccionGoogle(urlApi))
            + "&response_type=code&access_type=offline&prompt=consent&scope=" + Uri.EscapeDataString(AlcanceGoogle)
            + "&state=" + Uri.EscapeDataString(state) + oauth.Pkce(state)
            + (pista is null ? "" : "&login_hint=" + Uri.EscapeDataString(pista));

    /// <summary>El consentimiento de Google vuelve acá: se canjea y la cuenta queda guardada.</summary>
    private async System.Threading.Tasks.Task<AgendaVideoVuelta> VolverGoogleAsync(string alias, int usuario, string code, string state, string? volver, string urlApi)
    {
        try
        {
            // The verifier is looked up by the same state that built the consent URL.
            var canje = await oauth.CanjearGoogleDetalleAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code,
                ["redirect_uri"] = oauth.RedireccionGoogle(urlApi), ["code_verifier"] = oauth.Verificador(state)
            }, null, default);
            if (canje.Tokens is null)
                return new(false, "Google no aceptó la conexión: " + canje.Motivo + ".", volver);
            var tokens = canje.Tokens;
            // Without a refresh token the connection could not outlive the access token, so it is
            // refused.
            if (string.IsNullOrEmpty(tokens.Renovar))
                return new(false, "Google no dio el permiso para seguir conectado. Tocá Conectar de nuevo.", volver);
            // La casilla y el nombre de la cuenta: qué se conectó.
            var token = new Abierto(tokens.Acceso, "me", true, "");
            var perfil = await GmailAsync(token, System.Net.Http.HttpMethod.Get, "profile", null, default);
            // A 403 here means the Gmail scope was not ticked on the consent screen.
            if (perfil.Codigo == System.Net.HttpStatusCode.Forbidden)
                return new(false, "No se dio el permiso para leer el mail: tocá Conectar de nuevo y marcá la casilla de Gmail.", volver);
            var direccion = perfil.Json?["emailAddress"]?.GetValue<string>()?.Trim();
            if (!perfil.Ok || string.IsNullOrEmpty(direccion))
                return new(false, "Google no dijo qué cuenta es. Probá de nuevo.", volver);
            // The absolute URL passes through GmailAsync unchanged; the display name is optional
            // and stays null on failure.
            var nombres = await GmailAsync(token, System.Net.Http.HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo", null, default);
            var presencia = nombres.Ok ? nombres.Json?["name"]?.GetValue<string>() : null;
            // The account is stored as a pending connection and the returned cookie travels back
            // in the result.
            var cookie = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente(
                alias, usuario, "mail", new ConexionMail(direccion, presencia, tokens, false, true)));
            return new(true, "Google dio el permiso para " + direccion + ".", volver, null, true, cookie);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            Registrar(e, "conectar una cuenta de Gmail");
            return new(false, "No se pudo hablar con Google. Probá de nuevo en un rato.", volver);
        }
    }

    /// <summary>Una llamada a Gmail con el token del buzón: a lo sumo ocho a la vez por
    /// casilla y, si Google frena por cuota, hasta tres reintentos con su espera.</summary>
    private async System.Threading.Tasks.Task<Respuesta> GmailAsync(Abierto b, System.Net.Http.HttpMethod metodo, string url, Func<System.Net.Http.HttpContent>? cuerpo, System.Threading.CancellationToken ct)
    {
        var cliente = httpClientFactory.CreateClient();
        // Up to eight calls run at once per mailbox address, or per token hash when the address is
        // empty.
        var turno = TurnosGmail.GetOrAdd(string.IsNullOrEmpty(b.Direccion) ? Huella(b.Token) : b.Direccion,
            _ => new System.Threading.SemaphoreSlim(8, 8));
        for (var intento = 1; ; intento++)
        {
            // A request message cannot be sent twice, so it and its body are rebuilt on every
            // attempt.
            using var req = new System.Net.Http.HttpRequestMessage(metodo, url.StartsWith("https://", StringComparison.Ordinal) ? url : GmailApi + url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", b.Token);
            if (cuerpo is not null) req.Content = cuerpo();
            // The slot is held only while sending; reading the body and the retry wait happen
            // after Release.
            await turno.WaitAsync(ct);
            System.Net.Http.HttpResponseMessage enviado;
            try
            {
                enviado = await cliente.SendAsync(req, ct);
            }
            finally
            {
                turno.Release();
            }
            using var res = enviado;
            var texto = await res.Content.ReadAsStringAsync(ct);
            // Throttling is 429, 503, or a 403 whose body mentions RateLimitExceeded.
            var frenado = res.StatusCode is System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.ServiceUnavailable
                || (res.StatusCode == System.Net.HttpStatusCode.Forbidden && texto.Contains("RateLimitExceeded", StringComparison.OrdinalIgnoreCase));
            // Attempts 1 to 3 retry, so at most four calls; a throttled fourth response is
            // returned as is.
            if (frenado && intento < 4)
            {
                // Without Retry-After the waits are 2, 4 and 6 seconds, each capped at
                // EsperaMaxGraph.
                var espera = res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(intento * 2);
                await System.Threading.Tasks.Task.Delay(espera > EsperaMaxGraph ? EsperaMaxGraph : espera, ct);
                continue;
            }
            JsonNode? json = null;
            // JSON is parsed only when the body is non-empty and the media type says json; a parse
            // error leaves it null while Texto keeps the raw body.
            if (texto.Length > 0 && res.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
            {
                try { json = JsonNode.Parse(texto); }
                catch (JsonException) { }
            }
            return new Respuesta(res.StatusCode, json, texto, null);
        }
    }

    /// <summary>
    /// A factory rather than content, so every retry gets a fresh body.
    /// </summary>
    private static Func<System.Net.Http.HttpContent> Json(JsonNode cuerpo)
        => () => new System.Net.Http.StringContent(cuerpo.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

    private static string MensajeGmail(Respuesta r)
    {
        var msg = r.Json?["error"]?["message"]?.GetValue<string>();
        // Falls back to the status number, such as "respondió 429", when Google gives no message.
        return string.IsNullOrEmpty(msg) ? $"respondió {(int)r.Codigo}" : msg;
    }

    private static QuataTia.DTOs.DTOModels.ErrorModelDTO ErrorGmail(Respuesta r, string que)
    {
        if (r.Codigo == System.Net.HttpStatusCode.NotFound) return CreateNotFoundError($"No se encontró: puede que lo hayan movido o borrado ({que}).");
        if (r.Codigo == System.Net.HttpStatusCode.Unauthorized) return CreateParameterError("La cuenta de Google perdió el permiso: volvé a conectarla.");
        if (r.Codigo == System.Net.HttpStatusCode.Forbidden) return CreateParameterError($"Google no dio permiso para {que}: volvé a conectar la cuenta y marcá la casilla de Gmail.");
        // Unmapped codes are logged with at most 300 characters of the body and reported as 502.
        MyLogger.logger.Warning($"Agenda · mail: Gmail no dejó {que} ({(int)r.Codigo}): {(r.Texto.Length > 300 ? r.Texto[..300] : r.Texto)}");
        return CreateGenericError($"Google no dejó {que}: {MensajeGmail(r)}", null, 502);
    }

    private static byte[] DeBase64Gmail(string s)
    {
        // Turns base64url into standard base64 and pads to a multiple of four: a length of 6 gets
        // "==", a length of 8 gets nothing.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
