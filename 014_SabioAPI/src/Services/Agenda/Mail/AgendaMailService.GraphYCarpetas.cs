/*
 * Reads mail folders and message lists from Microsoft Graph for the agenda's connected accounts.
 * AbrirAsync turns a "cuenta|dirección" mailbox string into a token and a base path, and every
 * later Graph call through GraphAsync uses both. GraphAsync holds a turn for the whole call and
 * retries on throttling. CarpetasAsync keeps each mailbox's known folder ids in the shared
 * Conocidas cache. In "*" mode, MensajesAsync merges several mailboxes and tracks paging with a
 * Base64 JSON cursor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail
{
    public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
    {
        // Una llamada a Graph: devuelve el código, el cuerpo (si vino JSON) y el
        // texto en crudo. No lanza por un código no-2xx: eso lo leen quienes llaman.
        private async Task<Respuesta> GraphAsync(string token, HttpMethod metodo, string url, JsonNode cuerpo, CancellationToken ct, bool html = false, bool eventual = false, bool bytes = false)
        {
            var http = httpClientFactory.CreateClient();
            // The turn taken here is released in the outer finally, so every exit path gives it
            // back, including a cancelled wait or a throw.
            var turno = TomarTurno(token, url);
            try
            {
                // Attempts 1 to 3 may retry after a 429 or 503, and the fourth attempt returns
                // whatever Graph answers, so at most four requests are sent.
                for (int intento = 1; ; intento++)
                {
                    // A new request message is built on each pass because an HttpRequestMessage
                    // cannot be sent twice; a relative url is prefixed with Graph.
                    using var req = new HttpRequestMessage(metodo, url.StartsWith("https://", StringComparison.Ordinal) ? url : Graph + url);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // With immutable ids, an item keeps the same id after it is moved between
                    // folders.
                    req.Headers.Add("Prefer", "IdType=\"ImmutableId\"");
                    // Pide el cuerpo del mensaje en HTML.
                    if (html) req.Headers.Add("Prefer", "outlook.body-content-type=\"html\"");
                    // Graph requires this header for $count and advanced filter queries, such as
                    // the unread "other" count.
                    if (eventual) req.Headers.Add("ConsistencyLevel", "eventual");
                    if (cuerpo != null) req.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
                    // A slot from turno.Lugares is held only while the request is sent, so the
                    // retry wait and the body read do not hold it.
                    await turno.Lugares.WaitAsync(ct);
                    HttpResponseMessage res;
                        try { res = await http.SendAsync(req, ct); }
                        finally { turno.Lugares.Release(); }
                    using (res)
                    {
                        if ((res.StatusCode == HttpStatusCode.TooManyRequests || res.StatusCode == HttpStatusCode.ServiceUnavailable) && intento < 4)
                        {
                            // Retry-After is used when Graph sends it; otherwise the wait grows
                            // with the attempt, at 2, 4 and then 6 seconds, and it never exceeds
                            // EsperaMaxGraph.
                            var espera = res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(intento * 2);
                            await Task.Delay(espera > EsperaMaxGraph ? EsperaMaxGraph : espera, ct);
                            continue;
                        }
                        // Only successful byte downloads skip text parsing; an error answer falls
                        // through, so its message can still be read.
                        if (bytes && res.IsSuccessStatusCode)
                            return new Respuesta(res.StatusCode, null, string.Empty, await res.Content.ReadAsByteArrayAsync(ct));
                        var texto = await res.Content.ReadAsStringAsync(ct);
                        JsonNode json = null;
                        // The body is parsed only when it is non-empty and the content type
                        // mentions json. A parse failure leaves Json null but keeps Texto.
                        if (texto.Length > 0 && res.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
                            try { json = JsonNode.Parse(texto); } catch (JsonException) { }
                        return new Respuesta(res.StatusCode, json, texto, null);
                    }
                }
            }
            finally { SoltarTurno(turno); }
        }

        // El mensaje de error que trae Graph o, si no trae ninguno, el código.
        private static string MensajeGraph(Respuesta r)
        {
            // Reads error.message from Graph's JSON. A 404 with no body gives "respondió 404".
            var mensaje = r.Json?["error"]?["message"]?.GetValue<string>();
            return string.IsNullOrEmpty(mensaje) ? $"respondió {(int)r.Codigo}" : mensaje;
        }

        // El buzón con el que hacemos la llamada: el propio, o uno compartido.
        private static string Base(string compartido)
            => compartido != null ? "users/" + Uri.EscapeDataString(compartido) : "me";

        private async Task<(Abierto Abierto, ErrorModelDTO Error)> AbrirAsync(string buzon, CancellationToken ct = default, bool admiteGoogle = false)
        {
            var (alias, usuario) = Contexto();
            // A missing company alias means there is no usable context, so no account lookup is
            // tried.
            return alias == null ? (null, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario.")) : await AbrirAsync(alias, usuario, buzon, ct, admiteGoogle);
        }

        private async Task<(Abierto Abierto, ErrorModelDTO Error)> AbrirAsync(string alias, int usuario, string buzon, CancellationToken ct = default, bool admiteGoogle = false)
        {
            var partes = (buzon ?? string.Empty).Split('|', 2);
            var guardado = await LeerAsync(alias, usuario, fresca: false);
            var cuenta = guardado.Cuentas.FirstOrDefault(g => g.Id == partes[0]);
            if (cuenta == null) return (null, CreateNotFoundError("Esa cuenta ya no está conectada."));
            if (cuenta.Google && !admiteGoogle)
                // Lo que no se puede hacer con cuentas de Gmail devuelve un mensaje
                // que lo nombra en lugar del genérico.
                return (null, CreateParameterError("Esto todavía es sólo para las cuentas de Microsoft: en Gmail no está."));
            // "cuenta|dirección" es un buzón compartido de esa cuenta; sin
            // dirección, el buzón propio.
            var compartido = partes.Length == 2 ? partes[1] : null;
            // A shared address must still be in the account's added mailboxes, compared without
            // regard to case.
            if (compartido != null && !cuenta.Buzones.Any(b => string.Equals(b.Direccion, compartido, StringComparison.OrdinalIgnoreCase)))
                return (null, CreateNotFoundError("Ese buzón ya no está agregado."));
            var token = await AccesoAsync(alias, usuario, cuenta.Id, ct);
            // A null token means the account cannot be used now; SinPermisoAsync builds the error
            // for that account.
            if (token == null) return (null, await SinPermisoAsync(alias, usuario, cuenta));
            // A shared Gmail mailbox is opened by its own path, and its result is returned as it
            // comes.
            if (cuenta.Google && compartido != null) return await AbrirCompartidoGmailAsync(cuenta, compartido, ct);
            return (new Abierto(token, Base(compartido), cuenta.Google, cuenta.Direccion, cuenta.Nombre), null);
        }

        private static ErrorModelDTO ErrorGraph(Respuesta r, string que)
        {
            // Not found, forbidden and unauthorized each get their own message. Any other code is
            // logged with at most 300 characters of body and answered as a 502.
            if (r.Codigo == HttpStatusCode.NotFound) return CreateNotFoundError("No se encontró: puede que lo hayan movido o borrado (" + que + ").");
            if (r.Codigo == HttpStatusCode.Forbidden) return CreateParameterError("No tenés permiso para " + que + " en este buzón.");
            if (r.Codigo == HttpStatusCode.Unauthorized) return CreateParameterError("La cuenta perdió el permiso: volvé a conectarla.");
            MyLogger.logger.Warning($"Agenda · mail: Graph no dejó {que} ({(int)r.Codigo}): {(r.Texto.Length > 300 ? r.Texto.Substring(0, 300) : r.Texto)}");
            return CreateGenericError("Microsoft no dejó " + que + ": " + MensajeGraph(r), null, 502);
        }

        public async Task<MailCarpetasDTO> CarpetasAsync(string buzon, CancellationToken ct)
        {
            var dto = new MailCarpetasDTO();
            var (abierto, error) = await AbrirAsync(buzon, ct, admiteGoogle: true);
            if (abierto == null) return Fallar(dto, error);
            // Gmail accounts go to their own listing before any Graph cache or request is touched.
            if (abierto.Google) return await GmailCarpetasAsync(abierto, ct);
            try
            {
                // Las carpetas conocidas de cada buzón se buscan una sola vez y se
                // recuerdan mientras se haya hallado alguna.
                var claveBuzon = Contexto().Item1 + "|" + buzon;
                // The cache key joins the company alias with the raw mailbox string, so each
                // shared mailbox has its own entry.
                if (!Conocidas.TryGetValue(claveBuzon, out var conocidas))
                {
                    var halladas = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                    // All known-folder lookups run at once and write into one
                    // ConcurrentDictionary, which is why a plain dictionary is not used.
                    await Task.WhenAll(MailCarpetas.Orden.Select(clave => BuscarConocidaAsync(abierto, clave, halladas, ct)));
                    conocidas = halladas;
                    // An empty result is not cached, so the lookups run again on the next call.
                    if (!halladas.IsEmpty) Conocidas[claveBuzon] = halladas;
                }
                // Only one page of up to 250 top-level folders is read here.
                var carpetas = await GraphAsync(abierto.Token, HttpMethod.Get,
                    abierto.Base + "/mailFolders?$select=id,displayName,childFolderCount,unreadItemCount,totalItemCount&$top=250", null, ct);
                if (!carpetas.Ok) return Fallar(dto, ErrorGraph(carpetas, "leer las carpetas"));
                // The unread "other" count starts now without being awaited, so it runs alongside
                // the folder walk and is awaited after it.
                var otrosPedido = GraphAsync(abierto.Token, HttpMethod.Get,
                    abierto.Base + "/mailFolders/inbox/messages/$count?$filter=" + Uri.EscapeDataString("inferenceClassification eq 'other' and isRead eq false"), null, ct, eventual: true);
                // Outbox is hidden unless it holds messages.
                dto.Carpetas = Ordenar(await CarpetasAsync(abierto, conocidas, carpetas.Json?["value"]?.AsArray(), 1, ct)).Where(c => c.Clave != "outbox" || c.Total > 0).ToList();
                var otros = await otrosPedido;
                // $count answers as plain text, so surrounding spaces and a BOM are removed before
                // parsing; if the request or parse fails, OtrosNoLeidos keeps its default.
                if (otros.Ok && int.TryParse(otros.Texto.Trim().TrimStart('\uFEFF'), out var otrosNoLeidos)) dto.OtrosNoLeidos = otrosNoLeidos;
                dto.Success = true;
                return dto;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
            {
                Registrar(ex, "leer las carpetas del mail", ct);
                return Fallar(dto, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex, 500));
            }
        }

        // Una página que viene como dirección completa sólo se sigue si es de Graph.
        private bool PaginaDeGraph(string pagina)
        {
            if (pagina == null || !pagina.StartsWith("https://", StringComparison.Ordinal)) return true;
            return Uri.TryCreate(pagina, UriKind.Absolute, out var u) && Uri.TryCreate(Graph, UriKind.Absolute, out var g)
                && string.Equals(u.Host, g.Host, StringComparison.OrdinalIgnoreCase) && u.Port == g.Port;
        }

        private static List<MailCarpetaDTO> Ordenar(List<MailCarpetaDTO> carpetas)
            => carpetas.OrderBy(c => c.Clave == null ? int.MaxValue : Array.IndexOf(MailCarpetas.Orden, c.Clave)).ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();

        public async Task<MailListaDTO> MensajesAsync(string buzon, string carpeta, string foco, string buscar, MailFiltro filtro, string siguiente, CancellationToken ct, string etiqueta = null)
        {
            if (buzon != "*")
            {
                // With a single mailbox, the page url is checked first and then passed to
                // ListaAsync unchanged.
                if (!PaginaDeGraph(siguiente)) return Fallar(new MailListaDTO(), CreateParameterError("La página pedida no es válida."));
                return await ListaAsync(buzon, carpeta, foco, buscar, filtro, siguiente, ct, etiqueta);
            }
            // 'siguiente' es, en el modo «Todos», la posición por buzón: un JSON en
            // Base64; en los demás, la dirección de la página que dio Graph, tal cual.
            var (alias, usuario) = Contexto();
            if (alias == null) return Fallar(new MailListaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            var todos = await TodosAsync(alias, usuario);
            Dictionary<string, CursorBuzon> por;
            // With no cursor, every mailbox starts at its first page with nothing yet shown.
            if (string.IsNullOrWhiteSpace(siguiente))
                por = todos.ToDictionary(b => b, _ => new CursorBuzon(null, 0));
            else
                try
                {
                    // Para cada buzón, la página de Graph por la que va y cuántos
                    // mensajes de ella ya se mostraron.
                    var texto = Encoding.UTF8.GetString(Convert.FromBase64String(siguiente));
                    // Cursor entries for mailboxes no longer connected, null entries and negative
                    // Vistos are dropped, so a stale cursor cannot reach a removed account.
                    por = (JsonSerializer.Deserialize<Dictionary<string, CursorBuzon>>(texto) ?? new Dictionary<string, CursorBuzon>())
                        .Where(x => todos.Contains(x.Key) && x.Value is { Vistos: >= 0 }).ToDictionary(x => x.Key, x => x.Value);
                }
                catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException)
                { return Fallar(new MailListaDTO(), CreateParameterError("La página pedida no es válida.")); }
            // Every page inside the cursor is checked the same way as a single-mailbox page.
            if (por.Values.Any(c => !PaginaDeGraph(c.Pagina)))
                return Fallar(new MailListaDTO(), CreateParameterError("La página pedida no es válida."));
            // All mailboxes are fetched in parallel, each from its own page.
            var ruedas = await Task.WhenAll(por.Select(async p => (p.Key, p.Value, await ListaAsync(p.Key, carpeta, foco, buscar, filtro, p.Value.Pagina, ct, etiqueta))));
            var fallaron = ruedas.Where(x => !x.Item3.Success).Select(x => x.Item1).ToList();
            // The first Vistos messages of each page were already shown on an earlier call, so
            // they are skipped.
            var ganados = ruedas.Where(x => x.Item3.Success).Select(x => (x.Item1, x.Item2, x.Item3.Mensajes.Skip(x.Item2.Vistos).ToList(), x.Item3.Siguiente)).ToList();
            // When every mailbox failed, the first failure is returned, carrying the list of
            // failed mailboxes.
            if (ganados.Count == 0 && ruedas.Length > 0) { ruedas[0].Item3.BuzonesConError = fallaron; return ruedas[0].Item3; }
            // El corte: entre los buzones que tienen más páginas, la fecha más
            // reciente de su mensaje más viejo; lo anterior queda para después.
            var corte = ganados.Where(x => x.Item4 != null && x.Item3.Count > 0).Select(x => x.Item3.Min(m => m.Fecha)).DefaultIfEmpty(DateTime.MinValue).Max();
            var mezclados = new List<MailResumenDTO>();
            var nuevos = new Dictionary<string, CursorBuzon>();
            foreach (var (b, c, mensajes, sig) in ganados)
            {
                // Counts the leading messages at or after the cut, stopping at the first older
                // one.
                var esperan = mensajes.TakeWhile(m => m.Fecha >= corte).Count();
                mezclados.AddRange(mensajes.Take(esperan));
                // When messages remain, the same page is kept with Vistos advanced: a page of 25
                // with 10 taken from Vistos 0 resumes at Vistos 10. An emptied page moves to the
                // next page at 0, and a mailbox with no next page leaves the cursor.
                if (esperan < mensajes.Count) nuevos[b] = c with { Vistos = c.Vistos + esperan };
                else if (sig != null) nuevos[b] = new CursorBuzon(sig, 0);
            }
            // Siguiente is null once no mailbox has anything left. The merged messages are sorted
            // newest first across mailboxes.
            return new MailListaDTO { Success = true, Mensajes = mezclados.OrderByDescending(m => m.Fecha).ToList(),
                Siguiente = nuevos.Count == 0 ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(nuevos))), BuzonesConError = fallaron };
        }
    }
}
