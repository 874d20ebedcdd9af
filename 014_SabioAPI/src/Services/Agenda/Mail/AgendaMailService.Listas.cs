/*
 * Reads Gmail and Microsoft Graph mailboxes and shapes the results into the agenda's DTOs: paged
 * message lists, searches, folder counts, per-sender summaries, unsubscribe candidates, new-mail
 * notices and sent threads still awaiting a reply. Each entry point first has an opened mailbox
 * (Abierto); a Google flag on it picks the Gmail REST path over the Graph path. Gmail work follows
 * one pattern: get message ids from a query, load their metadata in bulk, then map each one with
 * ResumenGmail using the label-name map from EtiquetasGmailAsync. Failures come back as a DTO
 * marked by Fallar rather than as exceptions, except in the photo and send helpers, which return
 * null or a send outcome.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using MimeKit;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>Las listas de mensajes y carpetas (Graph y Gmail) y lo que lee Gmail para limpiar, ordenar, esperar y avisar.</summary>
public sealed partial class AgendaMailService
{
    /// <summary>
    /// Query-string suffix that limits Gmail metadata to the headers the cleanup needs, so each
    /// message carries sender, subject and its List-Unsubscribe headers.
    /// </summary>
    private const string EncabezadosBaja = "metadataHeaders=From&metadataHeaders=Subject&metadataHeaders=List-Unsubscribe&metadataHeaders=List-Unsubscribe-Post";

    /// <summary>Un envío automático (respuesta de ausencia, aviso sin respuesta) no espera contestación.</summary>
    private static bool EsAutomatico(MailResumenDTO m)
    {
        // A null subject becomes empty so the prefix checks below cannot throw.
        var asunto = m.Asunto ?? string.Empty;
        var de = EmailDe(m.De);
        // Subject prefixes are compared case-insensitively. For example, "auto: sin respuesta"
        // matches "Auto:", and a sender beginning "No-Reply" matches the no-reply check.
        return new[] { "Respuesta automática", "Automatic reply", "Auto:", "Fuera de la oficina", "Out of office" }.Any(p => asunto.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || de.StartsWith("noreply", StringComparison.OrdinalIgnoreCase) || de.StartsWith("no-reply", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Una página de mensajes de una carpeta (o de todo el buzón si hay búsqueda), con los filtros pedidos.</summary>
    private async Task<MailListaDTO> ListaAsync(string buzon, string carpeta, string foco, string buscar, MailFiltro filtro, string siguiente, CancellationToken ct, string? etiqueta = null)
    {
        var dto = new MailListaDTO();
        // The third argument to AbrirAsync is passed as true here. A null mailbox means opening
        // failed, and its error becomes the failed DTO.
        var (b, error) = await AbrirAsync(buzon, ct, true);
        if (b == null) return Fallar(dto, error!);
        if (b.Google)
        {
            // Builds one Gmail search string from the non-null parts joined by spaces. For
            // example, foco "focused" with NoLeidos and no label, search or archive gives
            // "category:primary is:unread".
            var consulta = string.Join(' ', new[]
            {
                foco == "other" ? "{category:promotions category:social category:updates category:forums}" : foco == "focused" ? "category:primary" : null,
                filtro switch { MailFiltro.NoLeidos => "is:unread", MailFiltro.Marcados => "is:starred", MailFiltro.Adjuntos => "has:attachment", _ => null },
                string.IsNullOrWhiteSpace(etiqueta) ? null : $"label:\"{etiqueta}\"",
                carpeta == "archive" ? "-in:inbox -in:sent -in:drafts" : null,
                string.IsNullOrWhiteSpace(buscar) ? null : buscar
            }.Where(x => x != null));
            // A folder label is applied only when there is no search text, so a search covers the
            // whole mailbox.
            var etiquetaId = string.IsNullOrWhiteSpace(buscar) ? EtiquetaGmail(carpeta) : null;
            // Asks for at most 50 ids. The Gmail page token from the previous call is passed back
            // unchanged in siguiente.
            var r = await GmailAsync(b, HttpMethod.Get, $"messages?maxResults=50&q={Uri.EscapeDataString(consulta)}"
                + (etiquetaId is null ? "" : $"&labelIds={Uri.EscapeDataString(etiquetaId)}") + (string.IsNullOrEmpty(siguiente) ? "" : $"&pageToken={Uri.EscapeDataString(siguiente)}"), null, ct);
            if (!r.Ok) return Fallar(dto, ErrorGmail(r, "leer los mensajes"));
            var nombres = await EtiquetasGmailAsync(b, ct);
            // Entries without an id are dropped before metadata is requested.
            var ids = (r.Json?["messages"] as JsonArray ?? []).Select(m => m?["id"]?.GetValue<string>()).Where(i => i != null).Select(i => i!).ToList();
            // Results are re-sorted newest first by Fecha, so the display order never depends on
            // the order in which metadata arrives.
            dto.Mensajes = (await MetadatosGmailAsync(b, ids, ct)).Select(m => ResumenGmail<MailResumenDTO>(m, buzon, nombres)).OrderByDescending(m => m.Fecha).ToList();
            dto.Siguiente = r.Json?["nextPageToken"]?.GetValue<string>();
            dto.Success = true;
            return dto;
        }
        // On Graph, siguiente holds the full @odata.nextLink URL, so the next page reuses it as is
        // and skips building a query.
        var url = siguiente;
        if (string.IsNullOrEmpty(url))
        {
            // Graph filter clauses are combined with "and". Single quotes in a category name are
            // doubled so they stay inside the OData string literal.
            var filtros = new[]
            {
                foco is "other" or "focused" ? $"inferenceClassification eq '{foco}'" : null,
                filtro switch { MailFiltro.NoLeidos => "isRead eq false", MailFiltro.Marcados => "flag/flagStatus eq 'flagged'", MailFiltro.Adjuntos => "hasAttachments eq true", _ => null },
                string.IsNullOrWhiteSpace(etiqueta) ? null : $"categories/any(c:c eq '{etiqueta.Replace("'", "''")}')"
            }.Where(x => x != null).ToList();
            // Without search text, the query targets the given folder (inbox when blank) and sorts
            // by receivedDateTime desc. With search text, it targets all messages, strips double
            // quotes from the term and wraps it as one quoted phrase, and adds no $orderby.
            url = (string.IsNullOrWhiteSpace(buscar) ? $"{b.Base}/mailFolders/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(carpeta) ? "inbox" : carpeta)}/messages" : $"{b.Base}/messages")
                + $"?$select={CamposLista}&$top=50"
                + (string.IsNullOrWhiteSpace(buscar) ? "&$orderby=receivedDateTime desc" : "&$search=" + Uri.EscapeDataString("\"" + buscar.Replace("\"", "") + "\""))
                + (filtros.Count == 0 ? "" : "&$filter=" + Uri.EscapeDataString(string.Join(" and ", filtros)));
        }
        var g = await GraphAsync(b.Token, HttpMethod.Get, url, null, ct);
        if (!g.Ok) return Fallar(dto, ErrorGraph(g, "leer los mensajes"));
        // Unlike the Gmail branch, the order the server returned is kept.
        dto.Mensajes = (g.Json?["value"] as JsonArray ?? []).Where(v => v != null).Select(v => Resumen<MailResumenDTO>(v!, buzon)).ToList();
        dto.Siguiente = g.Json?["@odata.nextLink"]?.GetValue<string>();
        dto.Success = true;
        return dto;
    }

    /// <summary>Busca en Gmail: la consulta KQL participants:x pasa a la de Gmail (de, para o copia).</summary>
    private async Task<MailListaDTO> GmailBuscarAsync(Abierto b, string buzon, string kql, CancellationToken ct)
    {
        var dto = new MailListaDTO();
        // Rewrites each participants:X term into a Gmail OR group. For example, "participants:a@b"
        // becomes "{from:a@b to:a@b cc:a@b}"; other text passes through unchanged.
        var consulta = System.Text.RegularExpressions.Regex.Replace(kql ?? string.Empty, @"participants:(\S+)", "{from:$1 to:$1 cc:$1}");
        var (ids, fallo) = await IdsGmailAsync(b, consulta, 50, ct);
        if (fallo != null) return Fallar(dto, ErrorGmail(fallo, "buscar los mensajes"));
        var nombres = await EtiquetasGmailAsync(b, ct);
        dto.Mensajes = (await MetadatosGmailAsync(b, ids, ct)).Select(m => ResumenGmail<MailResumenDTO>(m, buzon, nombres)).OrderByDescending(m => m.Fecha).ToList();
        dto.Success = true;
        return dto;
    }

    /// <summary>Las carpetas de Gmail: las del sistema y las etiquetas propias, con sus no leídos y totales; y los no leídos de Otros.</summary>
    private async Task<MailCarpetasDTO> GmailCarpetasAsync(Abierto b, CancellationToken ct)
    {
        var dto = new MailCarpetasDTO();
        // The label map is refreshed here, while the other paths reuse it, so folder names match
        // the current labels.
        var nombres = await EtiquetasGmailAsync(b, ct, refrescar: true);
        // Sends one request per label, all in parallel, to get its unread and total counters.
        var leidas = await Task.WhenAll(nombres.Keys.Select(id => GmailAsync(b, HttpMethod.Get, "labels/" + Uri.EscapeDataString(id), null, ct)));
        var conteo = new ConteoCarpetas
        {
            numeros = leidas.Where(r => r.Ok && r.Json?["id"] != null).ToDictionary(r => r.Json!["id"]!.GetValue<string>(),
                r => (r.Json!["messagesUnread"]?.GetValue<int>() ?? 0, r.Json["messagesTotal"]?.GetValue<int>() ?? 0))
        };
        // System folders come first in SistemaGmail order, then user labels (type "user"). Both
        // take their counts from the same map.
        dto.Carpetas = SistemaGmail.Select(conteo.CarpetaDe)
            .Concat(leidas.Where(r => r.Ok && r.Json?["type"]?.GetValue<string>() == "user")
                .Select(r => conteo.Carpeta(r.Json!["id"]!.GetValue<string>(), r.Json["name"]?.GetValue<string>() ?? string.Empty, null)))
            .ToList();
        // Adds up the unread count of each Otros tab. A tab that is missing from the map counts as
        // 0 through GetValueOrDefault.
        dto.OtrosNoLeidos = PestanasOtros.Sum(p => conteo.numeros.GetValueOrDefault(p).Item1);
        dto.Success = true;
        return dto;
    }

    /// <summary>Lo de la bandeja de Gmail (hasta 300) con la baja que ofrece cada mail, para la limpieza.</summary>
    private async Task<(List<(Revisado Revisado, Desuscripcion Baja)> Revisados, ErrorModelDTO? Error)> RevisarGmailAsync(Abierto b, CancellationToken ct)
    {
        // Reviews up to 300 inbox messages. On failure, an empty list is returned together with
        // the error.
        var (ids, fallo) = await IdsGmailAsync(b, "in:inbox", 300, ct);
        if (fallo != null) return ([], ErrorGmail(fallo, "leer la bandeja de entrada"));
        return ((await MetadatosGmailAsync(b, ids, ct, EncabezadosBaja)).Select(m =>
        {
            var (direccion, nombre) = RemitenteGmail(m);
            var etiquetas = (m["labelIds"] as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? string.Empty).ToList();
            // A message counts as read when it lacks the UNREAD label. Its unsubscribe option is
            // read from its own payload headers through BajaDe.
            return (new Revisado(m["id"]!.GetValue<string>(), direccion, nombre ?? string.Empty, Encabezado(m["payload"], "Subject") ?? string.Empty,
                !etiquetas.Contains("UNREAD"), LlegoGmail(m), EsOtrosGmail(etiquetas)), BajaDe(h => Encabezado(m["payload"], h)));
        }).Where(x => x.Item1.Direccion.Length > 0).ToList(), null);
    }

    /// <summary>Los remitentes de lo último de la bandeja de Gmail (hasta 300), como los de Outlook; las categorías son las etiquetas propias.</summary>
    private async Task<(List<MailRemitente> Lista, int Revisados, ErrorModelDTO? Error)> RemitentesGmailAsync(Abierto b, CancellationToken ct)
    {
        // Scans the same 300-message inbox window as the cleanup. Senders are grouped by exact
        // address string.
        var (ids, fallo) = await IdsGmailAsync(b, "in:inbox", 300, ct);
        if (fallo != null) return (null, 0, ErrorGmail(fallo, "leer la bandeja de entrada"));
        var nombres = await EtiquetasGmailAsync(b, ct);
        var mensajes = (await MetadatosGmailAsync(b, ids, ct)).Select(m =>
        {
            var (direccion, nombre) = RemitenteGmail(m);
            var etiquetas = (m["labelIds"] as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? string.Empty).ToList();
            return (Correo: direccion, Nombre: nombre, Asunto: Encabezado(m["payload"], "Subject")?.Trim(), Leido: !etiquetas.Contains("UNREAD"), Otros: EsOtrosGmail(etiquetas),
                Categorias: etiquetas.Where(nombres.ContainsKey).Where(e => !e.StartsWith("CATEGORY_") && !SistemaGmail.Any(s => s.Id == e)).Select(e => nombres[e]).ToList());
        }).Where(m => m.Correo.Length > 0).ToList();
        // Per sender: the first non-empty display name, the message count, the unread count, the
        // Otros count, up to three distinct subjects, and label counts merged case-insensitively.
        // Senders are listed by message count, highest first.
        var lista = mensajes.GroupBy(m => m.Correo).Select(g => new MailRemitente(g.Key, g.Select(m => m.Nombre).FirstOrDefault(n => !string.IsNullOrEmpty(n)), g.Count(),
                g.Count(m => !m.Leido), g.Count(m => m.Otros), g.Select(m => m.Asunto).Where(a => !string.IsNullOrEmpty(a)).Distinct().Take(3).ToList()!,
                g.SelectMany(m => m.Categorias).GroupBy(c => c, StringComparer.OrdinalIgnoreCase).ToDictionary(c => c.Key, c => c.Count(), StringComparer.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.Cantidad).ToList();
        // The second value counts the messages that had a sender, not every id fetched.
        return (lista, mensajes.Count, null);
    }

    /// <summary>Las bajas de los grupos de mails de Outlook, leídas con el turno compartido.</summary>
    private Task<Dictionary<string, Desuscripcion>> PedirDeDosEnDosAsync(Abierto b, SemaphoreSlim turno, List<(string Clave, List<Revisado> Recientes)> grupos, string propia, CancellationToken ct)
        => new DesuscripcionesGraph { propia = propia, turno = turno, origen = new ClasificacionGraph { b = b, servicio = this, ct = ct } }.ResolverAsync(grupos);

    private sealed partial class DesuscripcionesGraph
    {
        /// <summary>La baja de un remitente: la del más reciente de sus dos últimos mails ajenos que la ofrezca.</summary>
        internal async Task<(string, Desuscripcion)> ResolverGrupoAsync((string, List<Revisado>) grupo)
        {
            // Only the two newest messages that pass EsAjena are tried. The first one whose
            // unsubscribe result has Hay true wins; otherwise the sender gets null.
            foreach (var m in grupo.Item2.Where(EsAjena).OrderByDescending(m => m.Fecha).Take(2))
                if (await LeerBajaAsync(origen.b, m.Id, PedirAsync) is { Hay: true } baja) return (grupo.Item1, baja);
            return (grupo.Item1, null);
        }
    }

    /// <summary>La foto de la cuenta de Google (People API), o null si no tiene.</summary>
    private async Task<byte[]?> FotoGoogleAsync(string token, CancellationToken ct)
    {
        var http = httpClientFactory.CreateClient();
        using var pedido = new HttpRequestMessage(HttpMethod.Get, "https://people.googleapis.com/v1/people/me?personFields=photos");
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var r = await http.SendAsync(pedido, ct);
        if (!r.IsSuccessStatusCode) return null;
        // Skips photo entries flagged default: true. If all entries are flagged, the URL is null
        // and nothing is downloaded.
        var url = (JsonNode.Parse(await r.Content.ReadAsStringAsync(ct))?["photos"] as JsonArray ?? [])
            .FirstOrDefault(p => p?["default"]?.GetValue<bool>() != true)?["url"]?.GetValue<string>();
        return url == null ? null : await http.GetByteArrayAsync(url, ct);
    }

    /// <summary>Manda por Gmail un aviso desde la cuenta del usuario; un corte o un 502/504 deja el envío en duda.</summary>
    private async Task<AgendaEnvioCuenta> GmailEnviarComoUsuarioAsync(Abierto b, int usuario, List<string> destinos, string asunto, string html, IReadOnlyList<MailAdjuntoNuevoDTO>? adjuntos, CancellationToken ct)
    {
        var mime = new MimeMessage { Subject = asunto.Trim() };
        mime.From.Add(new MailboxAddress(b.Nombre ?? string.Empty, b.Direccion));
        // Each destination is parsed as a mailbox, so a malformed address throws before anything
        // is sent.
        mime.To.AddRange(destinos.Select(d => MailboxAddress.Parse(d)));
        var cuerpo = new BodyBuilder { HtmlBody = html };
        foreach (var a in adjuntos ?? [])
            cuerpo.Attachments.Add(a.Nombre.Trim(), Convert.FromBase64String(a.Base64), ContentType.Parse(string.IsNullOrWhiteSpace(a.Tipo) ? "application/octet-stream" : a.Tipo));
        mime.Body = cuerpo.ToMessageBody();
        using var flujo = new MemoryStream();
        await mime.WriteToAsync(flujo, ct);
        // Gmail's raw field takes base64url, so '+' and '/' are swapped for '-' and '_' and
        // trailing '=' padding is removed.
        var raw = Convert.ToBase64String(flujo.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var r = await GmailAsync(b, HttpMethod.Post, "messages/send", Json(new JsonObject { ["raw"] = raw }), ct);
        if (r.Ok) return AgendaEnvioCuenta.Salio;
        MyLogger.logger.Warning($"Agenda: Google no mandó un aviso de la agenda desde la cuenta del usuario {usuario} ({(int)r.Codigo}): {MensajeGmail(r)}");
        return RespuestaIncierta(r) ? AgendaEnvioCuenta.Incierto : AgendaEnvioCuenta.NoSalio;
    }

    /// <summary>Las novedades de un buzón de Gmail: no leídos de la bandeja y de Otros, y lo llegado desde <paramref name="desdeUtc"/>.</summary>
    private async Task<MailNovedadBuzonDTO> GmailNovedadAsync(Abierto b, string buzon, DateTime desdeUtc, CancellationToken ct)
    {
        // The unread count comes from the INBOX label counter. If that request fails, NoLeidos
        // falls back to 0.
        var entrada = await GmailAsync(b, HttpMethod.Get, "labels/INBOX", null, ct);
        // Otros unread is counted from ids, so it is capped by the 500 passed.
        var otros = await IdsGmailAsync(b, "in:inbox is:unread {category:promotions category:social category:updates category:forums}", 500, ct);
        // after: takes Unix seconds. For example, a desdeUtc one hour after the epoch gives
        // "after:3600". Any error from this query is ignored.
        var (ids, _) = await IdsGmailAsync(b, $"in:inbox after:{new DateTimeOffset(desdeUtc, TimeSpan.Zero).ToUnixTimeSeconds()}", 50, ct);
        var nombres = await EtiquetasGmailAsync(b, ct);
        return new MailNovedadBuzonDTO
        {
            Buzon = buzon,
            NoLeidos = entrada.Json?["messagesUnread"]?.GetValue<int>() ?? 0,
            NoLeidosOtros = otros.Ids.Count,
            Nuevos = (await MetadatosGmailAsync(b, ids, ct)).Select(m => ResumenGmail<MailResumenDTO>(m, buzon, nombres)).Where(m => m.Fecha >= desdeUtc).ToList()
        };
    }

    /// <summary>Lo mandado en los últimos 30 días que sigue sin respuesta en Gmail: hilos cuyo último mensaje es propio y no automático.</summary>
    private async Task<MailListaDTO> EsperandoGmailAsync(Abierto b, string buzon, CancellationToken ct)
    {
        var dto = new MailListaDTO();
        // Starts from sent messages of the last 30 days, capped at MaxEnviadosEsperando, and
        // collapses them into distinct threads.
        var (ids, fallo) = await IdsGmailAsync(b, "in:sent newer_than:30d", MaxEnviadosEsperando, ct);
        if (fallo != null) return Fallar(dto, ErrorGmail(fallo, "leer los enviados"));
        var hilos = (await MetadatosGmailAsync(b, ids, ct)).Select(m => m["threadId"]?.GetValue<string>()).Where(h => h != null).Distinct().ToList();
        var nombres = await EtiquetasGmailAsync(b, ct);
        // Reads every thread in parallel with list headers only, and keeps the last message of
        // each.
        var leidos = await Task.WhenAll(hilos.Select(h => GmailAsync(b, HttpMethod.Get, $"threads/{Uri.EscapeDataString(h!)}?format=metadata&{EncabezadosLista}", null, ct)));
        dto.Mensajes = leidos.Where(r => r.Ok).Select(r => (r.Json?["messages"] as JsonArray)?.LastOrDefault()).Where(m => m != null)
            .Select(m => ResumenGmail<MailResumenDTO>(m!, buzon, nombres))
            .Where(m => string.Equals(EmailDe(m.De), b.Direccion, StringComparison.OrdinalIgnoreCase) && !EsAutomatico(m))
            .OrderByDescending(m => m.Fecha).ToList();
        dto.Success = true;
        return dto;
    }
}
