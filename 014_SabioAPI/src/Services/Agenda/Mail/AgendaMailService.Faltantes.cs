/*
 * Mailbox operations that work on both Gmail and Outlook through Microsoft Graph. Each public
 * method opens the requested mailbox with AbrirAsync, then branches on b.Google to call the Gmail
 * API through GmailAsync or Graph through GraphAsync. Results come back in DTOs: Listo sets
 * Success, and Fallar records an error. HTTP failures become errors instead of exceptions, apart
 * from the exception types EnviarAsync catches and logs. Ordering state (per-mailbox Auto and
 * UltimoUtc, plus the user's own labels) is read with LeerAsync and OrdenEstadoAsync and changed
 * inside ConFilaAsync. Per-message Outlook calls run in parallel, limited by a SemaphoreSlim of 3.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MimeKit;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>Los miembros de IAgendaMailService que ninguna pieza tenía, escritos de sus llamadores sobre Graph y Gmail.</summary>
public sealed partial class AgendaMailService
{
    /// <summary>Lleva al archivo todo lo que está en la bandeja del remitente pedido.</summary>
    public async Task<MailArchivarRemitenteDTO> ArchivarRemitenteAsync(MailBajaRequestDTO request, CancellationToken ct)
    {
        var dto = new MailArchivarRemitenteDTO();
        // The sender address is trimmed and lowercased before it is used as a filter.
        var direccion = request?.Direccion?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(direccion)) return Fallar(dto, CreateParameterError("Elegí el remitente."));
        var (b, error) = await AbrirAsync(request!.Buzon, ct, true);
        if (b == null) return Fallar(dto, error!);
        if (b.Google)
        {
            // Gmail archives on its own path and reports how many messages it moved.
            var (movidos, e) = await ArchivarRemitenteGmailAsync(b, direccion, ct);
            if (e != null) return Fallar(dto, e);
            dto.Movidos = movidos;
        }
        else
        {
            // On Outlook, one page of at most 500 inbox message ids from that sender is fetched.
            // Those ids are then archived through AccionAsync, which opens the mailbox again.
            var lista = await GraphAsync(b.Token, HttpMethod.Get, b.Base + $"/mailFolders/inbox/messages?$filter={FiltroRemitente(direccion)}&$select=id&$top=500", null, ct);
            if (!lista.Ok) return Fallar(dto, ErrorGraph(lista, "buscar los mails del remitente"));
            // Missing or empty ids are skipped, and Movidos counts the ids handed to the archive
            // action.
            var ids = (lista.Json?["value"] as JsonArray ?? []).Select(v => v?["id"]?.GetValue<string>()).Where(i => !string.IsNullOrEmpty(i)).ToList();
            var r = await AccionAsync(new MailAccionRequestDTO { Buzon = request.Buzon, Accion = MailAccion.Archivar, Ids = ids! }, ct);
            if (!r.Success) return Fallar(dto, r.Error);
            dto.Movidos = ids.Count;
        }
        dto.Success = true;
        return dto;
    }

    /// <summary>Aplica una acción a los mensajes pedidos: en Outlook de a tres a la vez por Graph, en Gmail por sus etiquetas o la papelera.</summary>
    public async Task<ResponseModelDTO> AccionAsync(MailAccionRequestDTO request, CancellationToken ct)
    {
        var dto = new ResponseModelDTO();
        if (request?.Ids == null || request.Ids.Count == 0) return Fallar(dto, CreateParameterError("Elegí algún mensaje."));
        var (b, error) = await AbrirAsync(request.Buzon, ct, true);
        if (b == null) return Fallar(dto, error!);
        // Blank and repeated ids are dropped before acting, so the same message is never changed
        // twice.
        var ids = request.Ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
        if (b.Google)
        {
            if (request.Accion == MailAccion.Eliminar)
            {
                // A Gmail delete moves each message to the trash one at a time. PapeleraGmail
                // counts the failures, and its mala field supplies the error message.
                var papelera = new PapeleraGmail { servicio = this, b = b, accion = request.Accion, ct = ct };
                foreach (var id in ids) await papelera.AplicarAsync(id);
                return papelera.fallas == 0 ? Listo(dto) : Fallar(dto, ErrorGmail(papelera.mala, "mover a la papelera"));
            }
            // Every other Gmail action becomes labels to add and remove. For example, Archivar
            // removes INBOX, and NoDeseado adds SPAM and removes INBOX. Mover adds the label
            // EtiquetaGmail resolves, or only removes INBOX when it resolves none. Any other
            // action, including EliminarDefinitivo, falls to the last arm, which puts the message
            // back in INBOX and removes SPAM and TRASH.
            var (poner, sacar) = request.Accion switch
            {
                MailAccion.Leido => (new string[0], new[] { "UNREAD" }),
                MailAccion.NoLeido => (new[] { "UNREAD" }, new string[0]),
                MailAccion.Marcar => (new[] { "STARRED" }, new string[0]),
                MailAccion.Desmarcar => (new string[0], new[] { "STARRED" }),
                MailAccion.Archivar => (new string[0], new[] { "INBOX" }),
                MailAccion.NoDeseado => (new[] { "SPAM" }, new[] { "INBOX" }),
                MailAccion.Mover => EtiquetaGmail(request.Carpeta ?? string.Empty) is { } destino ? (new[] { destino }, new[] { "INBOX" }) : (new string[0], new[] { "INBOX" }),
                _ => (new[] { "INBOX" }, new[] { "SPAM", "TRASH" })
            };
            // EliminarDefinitivo deletes permanently with batchDelete and ignores the labels
            // computed above. Every other action is one batchModify over all ids.
            var r = request.Accion == MailAccion.EliminarDefinitivo
                ? await GmailAsync(b, HttpMethod.Post, "messages/batchDelete", () => JsonContent.Create(new { ids }), ct)
                : await GmailAsync(b, HttpMethod.Post, "messages/batchModify", () => JsonContent.Create(new { ids, addLabelIds = poner, removeLabelIds = sacar }), ct);
            return r.Ok ? Listo(dto) : Fallar(dto, ErrorGmail(r, "cambiar los mensajes"));
        }
        // On Outlook, each id is its own Graph call, with at most three in flight at once. The
        // action fails if any call failed, and one failed response supplies the message.
        using var turno = new SemaphoreSlim(3);
        var lote = new LoteAccionGraph { turno = turno, pedido = new AccionGraphPendiente { request = request, ct = ct, servicio = this, b = b } };
        await Task.WhenAll(ids.Select(lote.AplicarAsync));
        return lote.fallas == 0 ? Listo(dto) : Fallar(dto, ErrorGraph(lote.mala, "cambiar los mensajes"));
    }

    private static ResponseModelDTO Listo(ResponseModelDTO dto) { dto.Success = true; return dto; }

    /// <summary>Enciende o apaga el orden automático del buzón.</summary>
    public async Task<ResponseModelDTO> OrdenAutoAsync(MailOrdenAutoRequestDTO request)
    {
        var dto = new ResponseModelDTO();
        var (alias, usuario) = Contexto();
        if (alias == null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        if (string.IsNullOrWhiteSpace(request?.Buzon)) return Fallar(dto, CreateParameterError("Elegí un buzón para ordenar."));
        try
        {
            var hecho = await ConFilaAsync(alias, usuario, g =>
            {
                // The mailbox key is split at the first '|': the part before it picks the account,
                // and OrdenPara receives the full key.
                var cuenta = g.Cuentas.FirstOrDefault(c => c.Id == request.Buzon.Split('|', 2)[0]);
                var orden = cuenta == null ? null : OrdenPara(cuenta, request.Buzon);
                if (orden != null) orden.Auto = request.Auto;
                // Both values of the returned pair are whether the mailbox's order was found.
                // hecho is false when the account or the order no longer exists.
                return Task.FromResult((orden != null, orden != null));
            });
            return hecho ? Listo(dto) : Fallar(dto, CreateNotFoundError("Ese buzón ya no está conectado."));
        }
        catch (FilaLlenaException fl) { return Fallar(dto, CreateParameterError(fl.Message)); }
    }

    /// <summary>Pone o quita una etiqueta propia a los mensajes pedidos; al poner una de las nuestras, saca las otras nuestras y lo recuerda del remitente.</summary>
    public async Task<ResponseModelDTO> EtiquetarAsync(MailEtiquetarRequestDTO request, CancellationToken ct)
    {
        var dto = new ResponseModelDTO();
        var (alias, usuario) = Contexto();
        if (alias == null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        var etiqueta = request?.Etiqueta?.Trim();
        // Both a non-blank label and at least one id are required.
        if (string.IsNullOrEmpty(etiqueta) || request!.Ids.Count == 0) return Fallar(dto, CreateParameterError("Elegí los mensajes y la etiqueta."));
        var (b, error) = await AbrirAsync(request.Buzon, ct, true);
        if (b == null) return Fallar(dto, error!);
        // estado can be null when the mailbox has no ordering state. The null checks below then
        // fall back to an empty label list.
        var estado = await OrdenEstadoAsync(alias, usuario, request.Buzon);
        using var turno = new SemaphoreSlim(3);
        var e = new Etiquetado
        {
            servicio = this, abierto = b, request = request, etiqueta = etiqueta, estado = estado, turno = turno, ct = ct,
            deSelrovik = (estado?.Etiquetas.Select(x => x.Nombre) ?? []).Append("Para responder").ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
        // Messages are loaded through ParaOrdenarAsync so each one carries its sender address. On
        // Outlook, ids that fail to load are dropped.
        var mensajes = await ParaOrdenarAsync(alias, usuario, request.Buzon, request.Ids, ct);
        if (b.Google)
            await CambiarGmailAsync(b, [.. mensajes.Select(e.CambioDe)], ColoresDe(estado?.Etiquetas), ct);
        else
            await Task.WhenAll(mensajes.Select(e.PonerAsync));
        // Remembering runs only when putting one of our labels, and messages without a sender
        // address are left out.
        if (request.Poner && e.deSelrovik.Contains(etiqueta) && mensajes.Count > 0)
            await RecordarAsync(alias, usuario, request.Buzon, mensajes.Where(m => m.Direccion.Length > 0).Select(e.AprendidoDe));
        // The request succeeds unless every message failed. For example, 2 failures out of 3 still
        // succeed, but 3 out of 3 fail.
        return e.fallas == 0 || e.fallas < mensajes.Count ? Listo(dto) : Fallar(dto, CreateGenericError("No se pudo etiquetar los mensajes.", null, 500));
    }

    /// <summary>
    /// The Graph fields requested here map one-to-one onto the MailParaOrdenar built at the end of
    /// the method.
    /// </summary>
    private const string CamposParaOrdenar = "id,from,subject,bodyPreview,inferenceClassification,categories,isRead,receivedDateTime";

    /// <summary>Los mensajes de la bandeja como se le muestran al modelo: los pedidos, o sin ids los llegados desde la última marca de orden (hasta 50).</summary>
    public async Task<List<MailParaOrdenar>> ParaOrdenarAsync(string alias, int usuario, string buzon, IReadOnlyCollection<string> ids, CancellationToken ct)
    {
        // The mailbox is opened with an explicit alias and user instead of Contexto. If it cannot
        // be opened, the result is an empty list.
        var (b, _) = await AbrirAsync(alias, usuario, buzon, ct, true);
        if (b == null) return [];
        // desde is the UltimoUtc of this mailbox's order, or null when the account or its order is
        // missing.
        var desde = (await LeerAsync(alias, usuario)).Cuentas.FirstOrDefault(c => c.Id == buzon.Split('|', 2)[0]) is { } cuenta
            ? OrdenDe(cuenta, buzon)?.UltimoUtc : null;
        if (b.Google)
        {
            // On Gmail, given ids are used as they are. Without ids, the inbox is searched after
            // desde, converted to Unix seconds, for at most 50 ids.
            var lista = ids?.ToList() ?? (await IdsGmailAsync(b, "in:inbox" + (desde is { } d ? $" after:{new DateTimeOffset(d).ToUnixTimeSeconds()}" : ""), 50, ct)).Ids;
            var nombres = await EtiquetasGmailAsync(b, ct);
            return (await MetadatosGmailAsync(b, lista, ct)).Select(m =>
            {
                var (direccion, nombre) = RemitenteGmail(m);
                // Gmail label ids are translated to names through the map fetched above, and ids
                // with no name are dropped. A message counts as read unless it carries UNREAD.
                var etiquetas = (m["labelIds"]?.AsArray() ?? []).Select(x => x?.GetValue<string>() ?? string.Empty).ToList();
                return new MailParaOrdenar(m["id"]!.GetValue<string>(), direccion, nombre ?? string.Empty, Encabezado(m["payload"], "Subject") ?? string.Empty,
                    m["snippet"]?.GetValue<string>() ?? string.Empty, EsOtrosGmail(etiquetas),
                    etiquetas.Select(x => nombres.GetValueOrDefault(x)).Where(x => !string.IsNullOrEmpty(x)).ToList()!, !etiquetas.Contains("UNREAD"), LlegoGmail(m));
            }).ToList();
        }
        IEnumerable<JsonNode?> valores;
        // On Outlook with ids, there is one GET per distinct id, all run in parallel, and failed
        // responses are dropped.
        if (ids != null)
            valores = (await Task.WhenAll(ids.Distinct().Select(id => GraphAsync(b.Token, HttpMethod.Get, $"{b.Base}/messages/{Uri.EscapeDataString(id)}?$select={CamposParaOrdenar}", null, ct))))
                .Where(r => r.Ok).Select(r => r.Json);
        else
        {
            // Without ids, the filter keeps messages received after desde, written in UTC to the
            // second with a Z suffix. Without desde there is no filter, only the newest 50.
            var filtro = desde is { } d ? "&$filter=" + Uri.EscapeDataString("receivedDateTime gt " + d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")) : "";
            var r = await GraphAsync(b.Token, HttpMethod.Get, $"{b.Base}/mailFolders/inbox/messages?$select={CamposParaOrdenar}&$orderby=receivedDateTime desc&$top=50{filtro}", null, ct);
            // A failed listing yields no messages instead of an error.
            valores = r.Ok ? (r.Json?["value"] as JsonArray ?? []) : [];
        }
        // Sender addresses are trimmed and lowercased. An inferenceClassification of "other" sets
        // the flag, and a missing receivedDateTime falls back to the current UTC time.
        return valores.Where(v => v != null).Select(v => new MailParaOrdenar(
            v!["id"]?.GetValue<string>() ?? string.Empty,
            (v["from"]?["emailAddress"]?["address"]?.GetValue<string>() ?? string.Empty).Trim().ToLowerInvariant(),
            v["from"]?["emailAddress"]?["name"]?.GetValue<string>() ?? string.Empty,
            v["subject"]?.GetValue<string>() ?? string.Empty,
            v["bodyPreview"]?.GetValue<string>() ?? string.Empty,
            v["inferenceClassification"]?.GetValue<string>() == "other",
            (v["categories"] as JsonArray ?? []).Select(c => c?.GetValue<string>() ?? string.Empty).Where(c => c.Length > 0).ToList(),
            v["isRead"]?.GetValue<bool>() ?? false,
            v["receivedDateTime"]?.GetValue<DateTime>().ToUniversalTime() ?? DateTime.UtcNow)).ToList();
    }

    /// <summary>Cuántos mails sin leer marcados "Para responder" tiene el usuario en las bandejas con orden automático: la insignia de los avisos.</summary>
    public async Task<int> NoLeidosPrioritariosAsync(string alias, int usuario, CancellationToken ct)
    {
        var total = 0;
        // Only mailboxes with automatic ordering are counted, and any that fail to open are
        // skipped.
        foreach (var buzon in await BuzonesConOrdenAutoAsync(alias, usuario))
        {
            var (b, _) = await AbrirAsync(alias, usuario, buzon, ct, true);
            if (b == null) continue;
            if (b.Google)
            {
                // Gmail counts one page of up to 500 unread inbox messages carrying the "Para
                // responder" label. Graph below counts unread inbox messages with that category,
                // also capped at 500 per mailbox.
                var r = await GmailAsync(b, HttpMethod.Get, "messages?maxResults=500&q=" + Uri.EscapeDataString("in:inbox is:unread label:\"Para responder\""), null, ct);
                if (r.Ok) total += (r.Json?["messages"] as JsonArray)?.Count ?? 0;
                continue;
            }
            var g = await GraphAsync(b.Token, HttpMethod.Get, $"{b.Base}/mailFolders/inbox/messages?$select=id&$top=500&$filter="
                + Uri.EscapeDataString("isRead eq false and categories/any(c:c eq 'Para responder')"), null, ct);
            // A failed call adds nothing to the total.
            if (g.Ok) total += (g.Json?["value"] as JsonArray)?.Count ?? 0;
        }
        return total;
    }

    /// <summary>Sugerencias de destinatarios: usuarios y contactos de la empresa que calzan con el texto y, salvo <paramref name="sinBuzon"/>, los que aparecen en los buzones; se guardan VidaSugerencias.</summary>
    public async Task<MailContactosDTO> SugerenciasAsync(string texto, bool sinBuzon, CancellationToken ct)
    {
        var dto = new MailContactosDTO();
        var palabras = Palabras(texto);
        // An empty text, or a first word shorter than two characters, returns success with no
        // options.
        if (palabras.Count == 0 || palabras[0].Length < 2) { dto.Success = true; return dto; }
        var (alias, usuario) = Contexto();
        if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
        // The cache key combines company, user, sinBuzon and the lowercased words, so the same
        // search with or without mailbox contacts is cached separately.
        var clave = $"{alias}|{usuario}|{sinBuzon}|{string.Join(' ', palabras).ToLowerInvariant()}";
        // A cached list is reused while it is younger than VidaSugerencias.
        if (Sugeridas.TryGetValue(clave, out var vista) && vista.Cuando + VidaSugerencias > DateTime.UtcNow) { dto.Opciones = vista.Lista; dto.Success = true; return dto; }

        using var db = dbFactory.CreateDbContext(alias);
        // Only the first word reaches the database, as a LIKE pattern built by PatronSinTildes.
        // Every word is then checked in memory with Coincide.
        var patron = "%" + PatronSinTildes(palabras[0]) + "%";
        // Candidates are users whose Habili is not true and who have an email matching by email or
        // name, capped at MaxTextoSugeridas rows.
        var usuarios = (await db.Usuarios.AsNoTracking().Where(u => u.Habili != true && u.Email != null && (EF.Functions.Like(u.Email, patron) || EF.Functions.Like(u.Nombre, patron)))
            .Select(u => new { u.Email, u.Nombre }).Take(MaxTextoSugeridas).ToListAsync(ct)).Select(u => (u.Email, u.Nombre));
        // One user can yield several addresses through DireccionesDeUsuario.
        var lista = usuarios.SelectMany(Selectores.Instancia.DireccionesDeUsuario).Where(d => Coincide(d, palabras)).ToList();
        if (!sinBuzon) lista.AddRange((await ContactosAsync(texto, ct)).Opciones);
        // Only valid addresses are kept, de-duplicated ignoring case with the first occurrence
        // winning, so company users come before mailbox contacts. At most 8 are returned.
        dto.Opciones = lista.Where(d => MailReglas.DireccionValida(d.Direccion)).DistinctBy(d => d.Direccion, StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        // Each cache miss overwrites the entry with the current time.
        Sugeridas[clave] = (dto.Opciones, DateTime.UtcNow);
        dto.Success = true;
        return dto;
    }

    /// <summary>Manda (o guarda en borradores) un mail nuevo, una respuesta o un reenvío desde el buzón pedido.</summary>
    public async Task<MailEnviarDTO> EnviarAsync(MailEnviarRequestDTO request, CancellationToken ct)
    {
        var dto = new MailEnviarDTO();
        if (request == null) return Fallar(dto, CreateParameterError("Falta el mensaje."));
        if (MailReglas.ValidarEnvio(request) is { } invalido) return Fallar(dto, CreateParameterError(invalido));
        var (b, error) = await AbrirAsync(request.Buzon, ct, true);
        if (b == null) return Fallar(dto, error!);
        try
        {
            if (b.Google) return await EnviarGmailAsync(b, request, dto, ct);
            // The Graph payload carries the HTML body and the three recipient lists. The subject
            // is added only when it is not blank, so a blank subject leaves the draft's existing
            // one untouched.
            var mensaje = new JsonObject
            {
                ["body"] = new JsonObject { ["contentType"] = "HTML", ["content"] = request.Html ?? string.Empty },
                ["toRecipients"] = DestinatariosJson(request.Para),
                ["ccRecipients"] = DestinatariosJson(request.Cc),
                ["bccRecipients"] = DestinatariosJson(request.Cco)
            };
            if (!string.IsNullOrWhiteSpace(request.Asunto)) mensaje["subject"] = request.Asunto;
            string? id = request.BorradorId;
            // Without a draft id, a draft is created first. createReply, createReplyAll or
            // createForward start from the original when the mode and MensajeId are set; otherwise
            // a blank message is created. The content is then patched onto it.
            if (id == null)
            {
                var accion = request.Modo switch { MailModo.Responder => "/createReply", MailModo.ResponderTodos => "/createReplyAll", MailModo.Reenviar => "/createForward", _ => null };
                var creado = accion != null && !string.IsNullOrEmpty(request.MensajeId)
                    ? await GraphAsync(b.Token, HttpMethod.Post, $"{b.Base}/messages/{Uri.EscapeDataString(request.MensajeId)}{accion}", new JsonObject(), ct)
                    : await GraphAsync(b.Token, HttpMethod.Post, $"{b.Base}/messages", new JsonObject(), ct);
                if (!creado.Ok) return Fallar(dto, ErrorGraph(creado, "armar el mail"));
                id = creado.Json?["id"]?.GetValue<string>();
            }
            var url = $"{b.Base}/messages/{Uri.EscapeDataString(id!)}";
            var cambio = await GraphAsync(b.Token, HttpMethod.Patch, url, mensaje, ct);
            if (!cambio.Ok) return Fallar(dto, ErrorGraph(cambio, "armar el mail"));
            // Draft attachments whose name appears in QuitarAdjuntos are deleted one at a time.
            if (request.QuitarAdjuntos.Count > 0)
            {
                var puestos = await GraphAsync(b.Token, HttpMethod.Get, url + "/attachments?$select=id,name", null, ct);
                foreach (var a in (puestos.Json?["value"] as JsonArray ?? []).Where(a => request.QuitarAdjuntos.Contains(a?["name"]?.GetValue<string>() ?? string.Empty)))
                    await GraphAsync(b.Token, HttpMethod.Delete, url + "/attachments/" + Uri.EscapeDataString(a!["id"]!.GetValue<string>()), null, ct);
            }
            foreach (var a in request.Adjuntos)
            {
                // Attachments up to MaxBytesDirecto go in a single POST, and larger ones are
                // uploaded in parts. The first failure returns early, and the draft stays in
                // place.
                var puesto = MailReglas.Bytes(a) <= MailReglas.MaxBytesDirecto
                    ? await GraphAsync(b.Token, HttpMethod.Post, url + "/attachments", AdjuntoGraph(a), ct)
                    : await SubirPorPartesAsync(b, id!, a, ct);
                if (!puesto.Ok) return Fallar(dto, ErrorGraph(puesto, "adjuntar " + a.Nombre));
            }
            dto.Id = id;
            // Borrador stops after saving; otherwise the draft is sent.
            if (!request.Borrador)
            {
                var envio = await GraphAsync(b.Token, HttpMethod.Post, url + "/send", null, ct);
                if (!envio.Ok) return Fallar(dto, ErrorGraph(envio, "mandar el mail"));
                dto.Mensaje = "Mail enviado.";
            }
            else dto.Mensaje = "Guardado en borradores.";
            dto.Success = true;
            return dto;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException or FormatException)
        {
            Registrar(ex, "mandar un mail", ct);
            return Fallar(dto, CreateGenericError("No se pudo mandar el mail. Probá de nuevo en un rato.", ex, 500));
        }
    }

    /// <summary>El envío por Gmail: arma el MIME (en la conversación del original si responde o reenvía) y lo manda o lo guarda como borrador.</summary>
    private async Task<MailEnviarDTO> EnviarGmailAsync(Abierto b, MailEnviarRequestDTO request, MailEnviarDTO dto, CancellationToken ct)
    {
        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(b.Nombre ?? string.Empty, b.Direccion));
        mime.To.AddRange(request.Para.Select(d => new MailboxAddress(d.Nombre ?? string.Empty, d.Direccion)));
        mime.Cc.AddRange(request.Cc.Select(d => new MailboxAddress(d.Nombre ?? string.Empty, d.Direccion)));
        mime.Bcc.AddRange(request.Cco.Select(d => new MailboxAddress(d.Nombre ?? string.Empty, d.Direccion)));
        mime.Subject = request.Asunto ?? string.Empty;
        string? hilo = null;
        // For a reply or forward with an id, the original supplies the thread id. A blank subject
        // becomes "Re: " or "Fwd: " plus the original's subject.
        if (request.Modo != MailModo.Nuevo && !string.IsNullOrEmpty(request.MensajeId))
        {
            var original = await OriginalGmailAsync(b, request.MensajeId, ct);
            if (original.Error != null) return Fallar(dto, original.Error);
            hilo = original.Hilo;
            if (string.IsNullOrWhiteSpace(mime.Subject)) mime.Subject = (request.Modo == MailModo.Reenviar ? "Fwd: " : "Re: ") + original.Mime.Subject;
            // Replies, but not forwards, set In-Reply-To and extend References with the original's
            // references plus its Message-Id, so mail clients keep the conversation threaded.
            if (request.Modo != MailModo.Reenviar && original.Mime.MessageId != null)
            {
                mime.InReplyTo = original.Mime.MessageId;
                mime.References.AddRange(original.Mime.References);
                mime.References.Add(original.Mime.MessageId);
            }
        }
        var cuerpo = new BodyBuilder { HtmlBody = request.Html ?? string.Empty };
        foreach (var a in request.Adjuntos)
            cuerpo.Attachments.Add(a.Nombre.Trim(), Convert.FromBase64String(a.Base64), ContentType.Parse(string.IsNullOrWhiteSpace(a.Tipo) ? "application/octet-stream" : a.Tipo));
        mime.Body = cuerpo.ToMessageBody();
        using var flujo = new MemoryStream();
        await mime.WriteToAsync(flujo, ct);
        // Gmail expects base64url without padding, which is why '+' and '/' are swapped and
        // trailing '=' is trimmed.
        var raw = Convert.ToBase64String(flujo.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // threadId is added only when the original's thread is known.
        var mensaje = hilo == null ? (object)new { raw } : new { raw, threadId = hilo };
        Respuesta r;
        // There are four cases: update an existing draft (PUT), create a draft, send an existing
        // draft through drafts/send, or send directly through messages/send.
        if (request.Borrador)
            r = request.BorradorId != null
                ? await GmailAsync(b, HttpMethod.Put, "drafts/" + Uri.EscapeDataString(request.BorradorId), () => JsonContent.Create(new { id = request.BorradorId, message = mensaje }), ct)
                : await GmailAsync(b, HttpMethod.Post, "drafts", () => JsonContent.Create(new { message = mensaje }), ct);
        else
            r = request.BorradorId != null
                ? await GmailAsync(b, HttpMethod.Post, "drafts/send", () => JsonContent.Create(new { id = request.BorradorId, message = mensaje }), ct)
                : await GmailAsync(b, HttpMethod.Post, "messages/send", () => JsonContent.Create(mensaje), ct);
        if (!r.Ok) return Fallar(dto, ErrorGmail(r, request.Borrador ? "guardar el borrador" : "mandar el mail"));
        dto.Id = request.Borrador ? r.Json?["id"]?.GetValue<string>() : r.Json?["id"]?.GetValue<string>();
        dto.Mensaje = request.Borrador ? "Guardado en borradores." : "Mail enviado.";
        dto.Success = true;
        return dto;
    }
}
