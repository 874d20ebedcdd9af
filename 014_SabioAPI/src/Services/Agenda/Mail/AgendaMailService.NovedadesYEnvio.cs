/*
 * Gathers what is new across the user's mailboxes, sends agenda notices from a user's own
 * Microsoft or Google account, and keeps an in-memory index of live-notification subscriptions.
 * The news path opens every mailbox at once. For non-Google mailboxes it runs three Graph reads in
 * parallel, and it drops a mailbox that cannot be opened or that fails with a request, JSON,
 * cancellation or invalid-operation error instead of failing the whole answer. Sending uses the
 * first stored account that yields an access token and answers Salio, NoSalio or Incierto, where
 * Incierto means the provider may have sent the mail despite an error. Subscriptions go into the
 * shared Vigentes map so incoming notices can be checked, and setting up live notices is
 * serialized per company and user by a shared semaphore.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Comunes;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        /// <summary>
        /// The call fails only when there is no company context; otherwise it returns Success with
        /// whichever mailboxes answered. Hasta is stamped before any request starts.
        /// </summary>
        public async Task<MailNovedadesDTO> NovedadesAsync(DateTime desdeUtc, CancellationToken ct)
        {
            var dto = new MailNovedadesDTO { Hasta = DateTime.UtcNow };
            var (empresa, usuario) = Contexto();
            if (empresa == null) return Fallar<MailNovedadesDTO>(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            // With no desdeUtc the window is the last five minutes before Hasta; otherwise it
            // starts two minutes before desdeUtc converted to UTC, so results can overlap the
            // previous window. Example: desdeUtc 10:00:00Z gives a filter value of 09:58:00Z.
            var desde = (desdeUtc == default ? dto.Hasta.AddMinutes(-5) : desdeUtc.ToUniversalTime().AddMinutes(-2)).ToString("yyyy-MM-ddTHH:mm:ssZ");
            var buzones = await TodosAsync(empresa, usuario);
            // Cada buzón aparte, que se piden a la vez y el que no se puede abrir no se lleva al resto.
            var por = await Task.WhenAll(buzones.Select(async buzon =>
            {
                try
                {
                    // A null result means the mailbox could not be opened, and it is left out of
                    // the answer.
                    var (a, _) = await AbrirAsync(buzon, ct, true);
                    if (a == null) return null;
                    // Gmail gets the same window as a DateTime rather than the formatted string,
                    // recomputed with the same five-minute or two-minute rule.
                    if (a.Google) return await GmailNovedadAsync(a, buzon, desdeUtc == default ? dto.Hasta.AddMinutes(-5) : desdeUtc.ToUniversalTime().AddMinutes(-2), ct);
                    var nuevos = NuevosDesdeAsync(a, buzon, desde, ct);
                    var entrada = GraphAsync(a.Token, HttpMethod.Get, a.Base + "/mailFolders/inbox?$select=unreadItemCount", null, ct);
                    var otros = GraphAsync(a.Token, HttpMethod.Get, a.Base + "/mailFolders/inbox/messages/$count?$filter=" + Uri.EscapeDataString("inferenceClassification eq 'other' and isRead eq false"), null, ct, false, true);
                    // The three Graph calls run concurrently. Awaiting WhenAll first means the
                    // .Result reads below do not block, and a fault in any of the three reaches
                    // the catch.
                    await Task.WhenAll(nuevos, entrada, otros);
                    // A missing unreadItemCount counts as 0. The $count reply is read as text,
                    // trimmed of whitespace and a leading byte-order mark, and then parsed; a
                    // failed call or unparsable text also gives 0.
                    return new MailNovedadBuzonDTO
                    {
                        Buzon = buzon,
                        NoLeidos = entrada.Result.Json?["unreadItemCount"]?.GetValue<int>() ?? 0,
                        NoLeidosOtros = otros.Result.Ok && int.TryParse(otros.Result.Texto.Trim().TrimStart('\uFEFF'), out var otrosN) ? otrosN : 0,
                        Nuevos = nuevos.Result
                    };
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
                { return null; }
            }));
            // Mailboxes that returned null are dropped. Exception types not listed in the catch
            // still propagate out of WhenAll.
            dto.Buzones = por.Where(f => f != null).Select(f => f!).ToList();
            dto.Success = true;
            return dto;
        }

        /// <summary>
        /// Follows Graph paging from newest to oldest received, reading at most five pages of
        /// MaxParaOrdenar messages each, and keeps what it has gathered when a page fails.
        /// </summary>
        private async Task<List<MailResumenDTO>> NuevosDesdeAsync(Abierto b, string buzon, string desde, CancellationToken ct)
        {
            var nuevos = new List<MailResumenDTO>();
            string? url = b.Base + "/mailFolders/inbox/messages?$top=" + MaxParaOrdenar + "&$select=" + CamposLista + "&$filter=" + Uri.EscapeDataString("receivedDateTime gt " + desde) + "&$orderby=receivedDateTime desc";
            var pagina = 0;
            while (url != null && pagina < 5)
            {
                var r = await GraphAsync(b.Token, HttpMethod.Get, url, null, ct);
                if (!r.Ok) break;
                // Null array entries are skipped, and a reply without a value array adds nothing.
                nuevos.AddRange((r.Json?["value"] as JsonArray)?.Where(v => v != null).Select(v => Resumen<MailResumenDTO>(v!, buzon)) ?? []);
                var sig = r.Json?["@odata.nextLink"]?.GetValue<string>();
                // A nextLink is followed only if SiguienteValido accepts it for this mailbox;
                // otherwise paging ends.
                url = sig != null && SiguienteValido(sig, b) ? sig : null;
                pagina++;
            }
            return nuevos;
        }

        public async Task<bool> PuedeVerCuentasAsync(CancellationToken ct)
        {
            var (empresa, usuario) = Contexto();
            // With no company context the answer is simply false, without an error.
            if (empresa == null) return false;
            // The database context is created for the company and disposed when the call ends.
            using var db = dbFactory.CreateDbContext(empresa);
            return await VeCuentasAsync(db, empresa, usuario, ct);
        }

        /// <summary>
        /// Inserts texto right after the first opening body tag of citado, so it lands above the
        /// quoted content. Example: citado "&lt;html&gt;&lt;body dir=ltr&gt;&lt;p&gt;a&lt;/p&gt;"
        /// and texto "&lt;p&gt;b&lt;/p&gt;" give "&lt;html&gt;&lt;body
        /// dir=ltr&gt;&lt;p&gt;b&lt;/p&gt;&lt;p&gt;a&lt;/p&gt;". Without a body tag, texto is
        /// simply prepended.
        /// </summary>
        private static string ConTextoArriba(string citado, string texto)
        {
            var body = EtiquetaBody().Match(citado);
            return body.Success ? citado.Insert(body.Index + body.Length, texto) : texto + citado;
        }

        [GeneratedRegex("<body[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex EtiquetaBody();

        /// <summary>
        /// Marks the given DTO as failed with the error and returns the same instance, so fields
        /// already filled, such as Hasta, go back to the caller.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }

        private static void Registrar(Exception ex, string que, CancellationToken ct = default)
        {
            // A cancellation is not logged when the passed token was the one cancelled. A
            // TaskCanceledException with an uncancelled token, such as a timeout, is still logged
            // as an error.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) return;
            MyLogger.logger.Error(ex, "Agenda: no se pudo " + que + ".");
        }

        public async Task<AgendaEnvioCuenta> EnviarComoUsuarioAsync(string alias, int usuario, IReadOnlyList<string> para, string asunto, string html, IReadOnlyList<MailAdjuntoNuevoDTO>? adjuntos, CancellationToken ct)
        {
            // Recipients are trimmed, validated and deduplicated ignoring case. An empty list, or
            // one longer than MaxTextoSugeridas, is refused before any account is touched.
            var destinos = para.Select(d => d.Trim()).Where(MailReglas.DireccionValida).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (destinos.Count == 0 || destinos.Count > MaxTextoSugeridas) return AgendaEnvioCuenta.NoSalio;
            // mandando turns true only once a request that could deliver the mail is about to go
            // out; the catch uses it to tell Incierto from NoSalio.
            var mandando = false;
            try
            {
                string? token = null;
                AgendaMailService.Cuenta? desde = null;
                // Only accounts with a stored refresh token are tried, in stored order, and the
                // first one that yields an access token is used.
                foreach (var c in (await LeerAsync(alias, usuario, false)).Cuentas.Where(c => !string.IsNullOrEmpty(c.Tokens?.Renovar)))
                {
                    token = await AccesoAsync(alias, usuario, c.Id, ct);
                    desde = c;
                    if (token != null) break;
                }
                if (token == null || desde == null) return AgendaEnvioCuenta.NoSalio;
                if (desde.Google)
                {
                    mandando = true;
                    return await GmailEnviarComoUsuarioAsync(new Abierto(token, "me", true, desde.Direccion, desde.Nombre), usuario, destinos, asunto, html, adjuntos, ct);
                }
                // For Microsoft the base comes from Base(null), and the address fields of Abierto
                // are left empty.
                var b = new Abierto(token, Base(null), false, "", null);
                var incluidos = adjuntos ?? [];
                var mensaje = new JsonObject
                {
                    ["subject"] = asunto.Trim(),
                    ["body"] = new JsonObject { ["contentType"] = "HTML", ["content"] = html },
                    ["toRecipients"] = new JsonArray(destinos.Select(d => (JsonNode)new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = d } }).ToArray())
                };
                // Compares the total attachment size with 3 MiB (3,145,728 bytes). With no
                // attachments the sum is 0, which takes this single-request path. Example: two 1.5
                // MiB files total exactly 3 MiB and still go inline, while 3 MiB plus one byte
                // takes the draft path.
                if (incluidos.Sum(a => MailReglas.Bytes(a)) <= 3L * 1024 * 1024)
                {
                    // Cabe entero: se manda el aviso con los adjuntos dentro (regla 76).
                    mensaje["attachments"] = new JsonArray(incluidos.Select(a => (JsonNode)AdjuntoGraph(a)).ToArray());
                    mandando = true;
                    // Graph puede aceptar el envío y aun así responder con un timeout o un 502: ahí Microsoft pudo haberlo mandado igual.
                    var enviado = await GraphAsync(b.Token, HttpMethod.Post, b.Base + "/sendMail", new JsonObject { ["message"] = mensaje, ["saveToSentItems"] = true }, ct);
                    if (enviado.Ok) return AgendaEnvioCuenta.Salio;
                    // A 408, 502 or 504 reply means the mail may have gone out anyway, so the
                    // result is Incierto rather than NoSalio, and sending again could duplicate
                    // it.
                    var incierto = RespuestaIncierta(enviado);
                    MyLogger.logger.Warning($"Agenda: {(incierto ? "no se sabe si Microsoft mandó" : "Microsoft no mandó")} un aviso de la agenda desde la cuenta del usuario {usuario} ({(int)enviado.Codigo}): {MensajeGraph(enviado)}");
                    return incierto ? AgendaEnvioCuenta.Incierto : AgendaEnvioCuenta.NoSalio;
                }
                // Con adjuntos de más de 3 MB Graph no arma el mensaje de una sola vuelta: primero el borrador, después cada adjunto y por último el envío.
                var creado = await GraphAsync(b.Token, HttpMethod.Post, b.Base + "/messages", mensaje, ct);
                // The draft is created without attachments. Without its id nothing can be added or
                // sent, and nothing has gone out yet, so the answer is NoSalio.
                if (!creado.Ok || creado.Json?["id"]?.GetValue<string>() is not { } id) return AgendaEnvioCuenta.NoSalio;
                var adjuntos2 = true;
                foreach (var a in incluidos)
                {
                    // Each attachment of up to 3 MiB goes in one POST, and larger ones go through
                    // SubirPorPartesAsync. The loop stops at the first failure.
                    var adjuntado = MailReglas.Bytes(a) <= 3L * 1024 * 1024
                        ? await GraphAsync(b.Token, HttpMethod.Post, b.Base + "/messages/" + Uri.EscapeDataString(id) + "/attachments", AdjuntoGraph(a), ct)
                        : await SubirPorPartesAsync(b, id, a, ct);
                    adjuntos2 = adjuntado.Ok;
                    if (!adjuntos2) break;
                }
                if (adjuntos2)
                {
                    // Desde aquí, si se corta, el aviso pudo haber salido igual.
                    mandando = true;
                    // Sends the finished draft by its id; a definite failure falls through to the
                    // draft deletion below.
                    var enviado = await GraphAsync(b.Token, HttpMethod.Post, b.Base + "/messages/" + Uri.EscapeDataString(id) + "/send", null, ct);
                    if (enviado.Ok) return AgendaEnvioCuenta.Salio;
                    if (RespuestaIncierta(enviado)) { MyLogger.logger.Warning($"Agenda: no se sabe si Microsoft mandó un aviso con adjuntos de la agenda desde la cuenta del usuario {usuario} ({(int)enviado.Codigo})."); return AgendaEnvioCuenta.Incierto; }
                }
                // No salió: se borra el borrador.
                await GraphAsync(b.Token, HttpMethod.Delete, b.Base + "/messages/" + Uri.EscapeDataString(id), null, ct);
                MyLogger.logger.Warning($"Agenda: Microsoft no mandó un aviso con adjuntos de la agenda desde la cuenta del usuario {usuario}.");
                return AgendaEnvioCuenta.NoSalio;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or FormatException)
            {
                // Once mandando is set, an error counts as Incierto unless the caller's token
                // cancelled it or the HttpRequestException shows the connection was never made
                // (see SinConexion). Before mandando, every caught error gives NoSalio.
                if (mandando && (ex is not OperationCanceledException || !ct.IsCancellationRequested) && (ex is not HttpRequestException htre || !SinConexion(htre)))
                {
                    MyLogger.logger.Warning(ex, $"Agenda: no se sabe si Microsoft mandó un aviso de la agenda desde la cuenta del usuario {usuario} (se cortó mientras se mandaba).");
                    return AgendaEnvioCuenta.Incierto;
                }
                Registrar(ex, "mandar un aviso de la agenda desde la cuenta del usuario", ct);
                return AgendaEnvioCuenta.NoSalio;
            }
        }

        /// <summary>Con estos códigos Microsoft pudo haber mandado el aviso igual.</summary>
        private static bool RespuestaIncierta(Respuesta r) => r.Codigo is HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout;

        /// <summary>Con estos errores el pedido no llegó a Microsoft.</summary>
        private static bool SinConexion(HttpRequestException ex) => ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError;

        /// <summary>La suscripción es de la agenda y se creó con este número de usuario y este secreto (regla 76).</summary>
        public static bool SuscripcionConocida(string id, string alias, int usuario, string secreto) => Vigentes.TryGetValue(id, out var s) && s.Usuario == usuario && s.Expira > DateTime.UtcNow && string.Equals(s.Alias, alias, StringComparison.OrdinalIgnoreCase) && Igual(s.Secreto, secreto);

        /// <summary>La suscripción no está en el índice.</summary>
        public static bool SuscripcionDesconocida(string id) => !Vigentes.ContainsKey(id);

        /// <summary>Carga en el índice las suscripciones guardadas de la cuenta.</summary>
        public async Task ConocerSuscripcionesAsync(string alias, int usuario) => IndexarSuscripciones(alias, usuario, await LeerAsync(alias, usuario, false));

        /// <summary>
        /// Indexes every live subscription of every stored account, then hands each account to
        /// IndexarGmail.
        /// </summary>
        private static void IndexarSuscripciones(string alias, int usuario, AgendaMailService.Guardado g)
        {
            foreach (var s in g.Cuentas.SelectMany(c => c.EnVivo)) Indexar(alias, usuario, s);
            foreach (var c in g.Cuentas) IndexarGmail(alias, usuario, c);
        }

        private static void Indexar(string alias, int usuario, AgendaMailService.Suscripcion s)
        {
            // Entries without an id are skipped. An existing id is overwritten with the newer
            // alias, user, secret and expiry.
            if (string.IsNullOrEmpty(s.Id)) return;
            Vigentes[s.Id] = (alias, usuario, s.Secreto, s.VenceUtc);
            // The map is pruned only once it exceeds MaxVigentes, and then only of entries already
            // expired, so it can stay above the limit while all entries are current.
            if (Vigentes.Count <= MaxVigentes) return;
            var ahora = DateTime.UtcNow;
            foreach (var x in Vigentes.Where(x => x.Value.Expira <= ahora).ToList()) Vigentes.TryRemove(x);
        }

        /// <summary>Un candado por empresa y usuario.</summary>
        private static System.Threading.SemaphoreSlim CandadoEnVivo(string alias, int usuario) => Candados.GetOrAdd($"{alias}|{usuario}|envivo", _ => new System.Threading.SemaphoreSlim(1, 1));

        public async Task<bool> EnVivoAsync(string urlApi, CancellationToken ct)
        {
            var (empresa, usuario) = Contexto();
            if (empresa == null) return false;
            // The notification address is built from the API address given by the caller plus
            // RutaAvisos; with no company context the answer is false.
            return await EnVivoAsync(empresa, usuario, oauth.EstaApi(urlApi) + RutaAvisos, ct);
        }

        private async Task<bool> EnVivoAsync(string alias, int usuario, string url, CancellationToken ct)
        {
            // Only an absolute https address that is not loopback is accepted, since the provider
            // must reach it from outside. Otherwise the warning goes through AvisarUnaVez and
            // nothing is set up.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || u.IsLoopback)
            {
                AvisarUnaVez(url, "Agenda · mail: sin aviso al instante, Microsoft no puede avisar a " + url + ". Hace falta la dirección https pública de la API (Settings:Agenda:Videollamadas:UrlPublicaApi).");
                return false;
            }
            var candado = CandadoEnVivo(alias, usuario);
            // WaitAsync sits outside try, so Release runs only after the semaphore was actually
            // taken; a cancellation while waiting throws without releasing. Concurrent calls for
            // the same company and user run AsegurarTodasAsync one at a time.
            await candado.WaitAsync(ct);
            try { return await AsegurarTodasAsync(alias, usuario, url, ct); }
            finally { candado.Release(); }
        }
    }
}
