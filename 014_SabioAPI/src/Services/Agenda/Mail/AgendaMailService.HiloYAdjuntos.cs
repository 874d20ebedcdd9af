/*
 * Reads mail threads and attachments for an agenda mailbox, handling Microsoft Graph accounts here
 * and passing Google accounts to the Gmail methods. HiloAsync fetches the opened message, then its
 * conversation. It builds each message through Resumen and Direcciones, downloads inline images
 * within a byte budget, replaces their cid: references with data URIs, sorts the thread by date
 * and can mark unread messages as read. AdjuntoAsync reads an attachment's metadata before its raw
 * bytes. AdjuntoGraph and SubirPorPartesAsync shape outgoing attachments, the second through a
 * chunked upload session. FotoMicrosoftAsync walks the saved accounts looking for a profile photo.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail;

/// <summary>El correo de la agenda, con dos proveedores bajo el mismo techo: Microsoft Graph y Gmail.
/// Al abrir un mensaje se trae el hilo entero.</summary>
public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    /// <summary>
    /// Builds a summary DTO of type T from one Graph message node. Missing fields fall back to
    /// defaults: an empty subject becomes "(sin asunto)", a missing isRead counts as read, and
    /// blank categories are dropped.
    /// </summary>
    private static T Resumen<T>(JsonNode v, string buzon) where T : MailResumenDTO, new()
    {
        var asunto = v["subject"]?.GetValue<string>();
        return new T
        {
            Id = v["id"]!.GetValue<string>(),
            Buzon = buzon,
            ConversacionId = v["conversationId"]?.GetValue<string>(),
            Asunto = !string.IsNullOrEmpty(asunto) ? asunto : "(sin asunto)",
            De = Direccion(v["from"]),
            Para = Direcciones(v["toRecipients"]),
            Vista = v["bodyPreview"]?.GetValue<string>() ?? string.Empty,
            Fecha = v["receivedDateTime"]?.GetValue<DateTime>() is DateTime recibido
                ? CubosService.AhoraArgentina(recibido.ToUniversalTime())
                : default,
            Leido = v["isRead"]?.GetValue<bool>() ?? true,
            Marcado = v["flag"]?["flagStatus"]?.GetValue<string>() == "flagged",
            Adjuntos = v["hasAttachments"]?.GetValue<bool>() ?? false,
            Importante = v["importance"]?.GetValue<string>() == "high",
            Borrador = v["isDraft"]?.GetValue<bool>() ?? false,
            Otros = v["inferenceClassification"]?.GetValue<string>() == "other",
            Categorias = (v["categories"]?.AsArray() ?? new JsonArray())
                .Select(c => c?.GetValue<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c!)
                .ToList()
        };
    }

    /// <summary>
    /// Returns null when there is no emailAddress object or its address is empty, so callers can
    /// filter those entries out. The display name is optional.
    /// </summary>
    private static MailDireccionDTO? Direccion(JsonNode? n)
    {
        var correo = n?["emailAddress"];
        var direccion = correo?["address"]?.GetValue<string>();
        if (correo == null || string.IsNullOrEmpty(direccion))
            return null;
        return new MailDireccionDTO { Direccion = direccion, Nombre = correo["name"]?.GetValue<string>() };
    }

    /// <summary>
    /// A node that is not an array makes AsArray throw InvalidOperationException, which the catch
    /// in HiloAsync handles. Null entries from Direccion are dropped.
    /// </summary>
    private static List<MailDireccionDTO> Direcciones(JsonNode? n) =>
        (n?.AsArray() ?? new JsonArray())
            .Select(Direccion)
            .Where(d => d != null)
            .Select(d => d!)
            .ToList();

    public async Task<MailHiloDTO> HiloAsync(string buzon, string mensaje, CancellationToken ct, bool marcarLeido = true, bool conImagenes = true, bool bajarIncrustadas = true)
    {
        var dto = new MailHiloDTO();
        // Resolves the mailbox to an account, or returns the error that Fallar copies into the
        // result.
        var (cuenta, error) = await AbrirAsync(buzon, ct, true);
        if (cuenta == null)
            return Fallar(dto, error);
        if (cuenta.Google)
            return await GmailHiloAsync(cuenta, buzon, mensaje, marcarLeido, conImagenes, bajarIncrustadas, ct);

        try
        {
            // Expands attachments with metadata fields only, so content bytes are not part of the
            // listing. Inline images are fetched one by one later.
            var adjuntos = "&$expand=attachments($select=id,name,contentType,size,isInline)";
            var uno = await GraphAsync(cuenta.Token, HttpMethod.Get, $"{cuenta.Base}/messages/{Uri.EscapeDataString(mensaje)}?$select={CamposMensaje}{adjuntos}", null, ct, true, false, false);
            if (!uno.Ok || uno.Json == null)
                return Fallar(dto, ErrorGraph(uno, "abrir el mensaje"));

            var nodos = new List<JsonNode> { uno.Json };
            var conversacion = uno.Json["conversationId"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(conversacion))
            {
                // Single quotes in the conversation id are doubled, as OData string literals
                // require.
                var filtro = Uri.EscapeDataString("receivedDateTime ge 1900-01-01T00:00:00Z and conversationId eq '" + conversacion.Replace("'", "''") + "'");
                // Returns the newest messages first, capped at MaxHilo, so the oldest messages of
                // a long thread are left out.
                var hilo = await GraphAsync(cuenta.Token, HttpMethod.Get, $"{cuenta.Base}/messages?$filter={filtro}&$orderby=receivedDateTime desc&$top={MaxHilo}&$select={CamposMensaje}{adjuntos}", null, ct, true, false, false);
                // If the thread query fails or comes back empty, the thread is just the opened
                // message.
                if (hilo.Ok && hilo.Json?["value"] is JsonArray valores && valores.Count > 0)
                {
                    nodos = valores.Where(n => n != null).Select(n => n!).ToList();
                    var abierto = uno.Json["id"]?.GetValue<string>();
                    // The opened message can fall outside the cap, so it is appended to keep it
                    // visible.
                    if (!nodos.Any(n => n["id"]?.GetValue<string>() == abierto))
                        nodos.Add(uno.Json);
                }
            }

            var incrustadas = new List<(MailMensajeDTO Mensaje, MailAdjuntoDTO Adjunto)>();
            // Running total across the whole thread, not per message, which caps all inline
            // downloads together.
            long bytesIncrustadas = 0;
            foreach (var w in nodos)
            {
                var e = Resumen<MailMensajeDTO>(w, buzon);
                e.Cc = Direcciones(w["ccRecipients"]);
                e.Cco = Direcciones(w["bccRecipients"]);
                e.ResponderA = Direcciones(w["replyTo"]);
                e.Web = w["webLink"]?.GetValue<string>();
                var cuerpo = w["body"]?["content"]?.GetValue<string>() ?? string.Empty;
                // Plain-text bodies are HTML-encoded and wrapped in a pre element, so Html can
                // always be rendered as HTML.
                e.Html = w["body"]?["contentType"]?.GetValue<string>() == "text"
                    ? "<pre style=\"white-space:pre-wrap;font-family:inherit;\">" + WebUtility.HtmlEncode(cuerpo) + "</pre>"
                    : cuerpo;
                // Only messages whose HTML references cid: queue their inline images for download.
                var conCid = e.Html.Contains("cid:", StringComparison.OrdinalIgnoreCase);

                foreach (var ag in w["attachments"] as JsonArray ?? new JsonArray())
                {
                    var id = ag?["id"]?.GetValue<string>();
                    if (string.IsNullOrEmpty(id))
                        continue;
                    var aj = new MailAdjuntoDTO
                    {
                        Id = id,
                        Nombre = ag!["name"]?.GetValue<string>() ?? "adjunto",
                        Tipo = ag["contentType"]?.GetValue<string>(),
                        Bytes = ag["size"]?.GetValue<long>() ?? 0L
                    };
                    // Non-inline attachments go to Archivos. Inline ones are only queued when
                    // images are wanted and the size fits the remaining budget; otherwise they are
                    // neither downloaded nor listed. If the budget were 1000, images of 600 and
                    // 600 bytes would queue only the first, and a later 300-byte image would still
                    // fit, since each one is checked on its own.
                    if (!(ag["isInline"]?.GetValue<bool>() ?? false))
                        e.Archivos.Add(aj);
                    else if (conImagenes && bajarIncrustadas && conCid && bytesIncrustadas + aj.Bytes <= MaxBytesIncrustadas)
                    {
                        bytesIncrustadas += aj.Bytes;
                        incrustadas.Add((e, aj));
                    }
                }
                dto.Mensajes.Add(e);
            }

            // Downloads run in parallel, and each result keeps the message and attachment it
            // belongs to.
            var bajadas = await Task.WhenAll(incrustadas.Select(async x =>
            {
                var respuesta = await GraphAsync(cuenta.Token, HttpMethod.Get, $"{cuenta.Base}/messages/{Uri.EscapeDataString(x.Mensaje.Id)}/attachments/{Uri.EscapeDataString(x.Adjunto.Id)}", null, ct, false, false, false);
                return (x.Mensaje, x.Adjunto, Respuesta: respuesta);
            }));
            foreach (var (m, adj, respuesta) in bajadas)
            {
                // A failed download or a missing contentId leaves the cid: reference untouched.
                if (!respuesta.Ok)
                    continue;
                var cid = respuesta.Json?["contentId"]?.GetValue<string>();
                if (string.IsNullOrEmpty(cid))
                    continue;
                var contenido = respuesta.Json!["contentBytes"]?.GetValue<string>();
                // Angle brackets are trimmed from contentId before matching. The match ignores
                // case, and the type defaults to image/png.
                if (contenido != null)
                    m.Html = m.Html.Replace("cid:" + cid.Trim('<', '>'), "data:" + (adj.Tipo ?? "image/png") + ";base64," + contenido, StringComparison.OrdinalIgnoreCase);
            }

            // Sorting happens here because the thread arrived newest first and the opened message
            // may have been appended. The subject comes from the newest message.
            dto.Mensajes = dto.Mensajes.OrderBy(m => m.Fecha).ToList();
            dto.Asunto = dto.Mensajes.LastOrDefault()?.Asunto ?? "(sin asunto)";

            if (marcarLeido)
            {
                // At most 20 messages are marked per call. The PATCH results are not checked, and
                // Leido is set locally in any case.
                var noLeidos = dto.Mensajes.Where(m => !m.Leido).Take(20).ToList();
                await Task.WhenAll(noLeidos.Select(m =>
                    GraphAsync(cuenta.Token, HttpMethod.Patch, cuenta.Base + "/messages/" + Uri.EscapeDataString(m.Id), new JsonObject { ["isRead"] = true }, ct, false, false, false)));
                noLeidos.ForEach(m => m.Leido = true);
            }

            dto.Success = true;
            return dto;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
        {
            Registrar(ex, "abrir un mail", ct);
            return Fallar(dto, CreateGenericError("No se pudo hablar con Microsoft. Probá de nuevo en un rato.", ex, 500));
        }
    }

    /// <summary>
    /// Returns the content, file name and content type, or null for any failure.
    /// </summary>
    public async Task<(byte[], string, string)?> AdjuntoAsync(string buzon, string mensaje, string adjunto, CancellationToken ct)
    {
        var (cuenta, _) = await AbrirAsync(buzon, ct, true);
        if (cuenta == null)
            return null;
        if (cuenta.Google)
            return await GmailAdjuntoAsync(cuenta, mensaje, adjunto, ct);

        try
        {
            var url = $"{cuenta.Base}/messages/{Uri.EscapeDataString(mensaje)}/attachments/{Uri.EscapeDataString(adjunto)}";
            var meta = await GraphAsync(cuenta.Token, HttpMethod.Get, url + "?$select=id,name,contentType,size", null, ct, false, false, false);
            if (!meta.Ok || meta.Json == null)
                return null;

            var tipoOData = meta.Json["@odata.type"]?.GetValue<string>() ?? string.Empty;
            // Reference attachments have no content to download, so null is returned.
            if (tipoOData.EndsWith("referenceAttachment", StringComparison.OrdinalIgnoreCase))
                return null;

            var nombreOriginal = meta.Json["name"]?.GetValue<string>();
            var nombre = !string.IsNullOrEmpty(nombreOriginal) ? nombreOriginal : "adjunto";
            var tipo = meta.Json["contentType"]?.GetValue<string>() ?? "application/octet-stream";
            // Attached messages are served as .eml with message/rfc822. The extension is added
            // only when it is missing.
            if (tipoOData.EndsWith("itemAttachment", StringComparison.OrdinalIgnoreCase))
            {
                nombre = nombre.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) ? nombre : nombre + ".eml";
                tipo = "message/rfc822";
            }

            // Requests /$value for the raw content and reads the result from Bytes rather than
            // Json.
            var contenido = await GraphAsync(cuenta.Token, HttpMethod.Get, url + "/$value", null, ct, false, false, true);
            if (!contenido.Ok || contenido.Bytes == null)
                return null;
            return (contenido.Bytes, nombre, tipo);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
        {
            Registrar(ex, "bajar un adjunto del mail", ct);
            return null;
        }
    }

    /// <summary>
    /// Shapes an attachment for sending inline as base64. The name is trimmed, and a blank type
    /// becomes application/octet-stream.
    /// </summary>
    private static JsonObject AdjuntoGraph(MailAdjuntoNuevoDTO a) => new()
    {
        ["@odata.type"] = "#microsoft.graph.fileAttachment",
        ["name"] = a.Nombre.Trim(),
        ["contentType"] = string.IsNullOrWhiteSpace(a.Tipo) ? "application/octet-stream" : a.Tipo,
        ["contentBytes"] = a.Base64
    };

    /// <summary>
    /// Decodes the base64 content, opens an upload session for the message, then PUTs the bytes in
    /// ParteSubida-sized chunks.
    /// </summary>
    private async Task<Respuesta> SubirPorPartesAsync(Abierto cuenta, string mensaje, MailAdjuntoNuevoDTO a, CancellationToken ct)
    {
        var bytes = Convert.FromBase64String(a.Base64);
        var sesion = await GraphAsync(cuenta.Token, HttpMethod.Post, cuenta.Base + "/messages/" + Uri.EscapeDataString(mensaje) + "/attachments/createUploadSession", new JsonObject
        {
            ["AttachmentItem"] = new JsonObject
            {
                ["attachmentType"] = "file",
                ["name"] = a.Nombre.Trim(),
                ["size"] = bytes.Length,
                ["contentType"] = string.IsNullOrWhiteSpace(a.Tipo) ? "application/octet-stream" : a.Tipo
            }
        }, ct, false, false, false);

        // If the session fails or has no uploadUrl, the session response itself is returned.
        var url = sesion.Ok ? sesion.Json?["uploadUrl"]?.GetValue<string>() : null;
        if (url == null)
            return sesion;

        // The chunk requests go to uploadUrl without an Authorization header.
        var http = httpClientFactory.CreateClient();
        for (var desde = 0; desde < bytes.Length; desde += ParteSubida)
        {
            // If ParteSubida were 4 and the file 10 bytes, the chunks would be 0-3, 4-7 and 8-9,
            // each labelled with the total of 10.
            var largo = Math.Min(ParteSubida, bytes.Length - desde);
            using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(bytes, desde, largo) };
            req.Content.Headers.ContentRange = new ContentRangeHeaderValue(desde, desde + largo - 1, bytes.Length);
            using var res = await http.SendAsync(req, ct);
            // The first failed chunk stops the upload and returns that response's status and body.
            if (!res.IsSuccessStatusCode)
                return new Respuesta(res.StatusCode, null, await res.Content.ReadAsStringAsync(ct), null);
        }
        // An empty file makes no PUT at all and still reports OK.
        return new Respuesta(HttpStatusCode.OK, null, string.Empty, null);
    }

    /// <summary>
    /// Despite the name, Google accounts are tried as well; the first photo found wins.
    /// </summary>
    public async Task<byte[]?> FotoMicrosoftAsync(CancellationToken ct)
    {
        var (alias, usuario) = Contexto();
        if (alias == null)
            return null;

        var guardado = await LeerAsync(alias, usuario, false);
        // Only accounts with a saved refresh token are tried. AccesoAsync is passed default
        // instead of ct.
        foreach (var c in guardado.Cuentas.Where(c => !string.IsNullOrEmpty(c.Tokens?.Renovar)))
        {
            var token = await AccesoAsync(alias, usuario, c.Id, default);
            if (token == null)
                continue;
            try
            {
                if (c.Google)
                {
                    var foto = await FotoGoogleAsync(token, ct);
                    if (foto != null)
                        return foto;
                    continue;
                }
                // Tries the 240x240 photo first, then the default size.
                foreach (var ruta in new[] { "me/photos/240x240/$value", "me/photo/$value" })
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, Graph + ruta);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using var res = await httpClientFactory.CreateClient().SendAsync(req, ct);
                    if (!res.IsSuccessStatusCode)
                        continue;
                    var bytes = await res.Content.ReadAsByteArrayAsync(ct);
                    // Empty responses and photos over 8 MiB are rejected, and the next route or
                    // account is tried.
                    if (bytes.Length > 0 && bytes.Length <= 8 * 1024 * 1024)
                        return bytes;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // The failure is logged, and the loop moves on to the next account.
                Registrar(ex, "traer la foto de perfil de Microsoft", ct);
            }
        }
        return null;
    }
}
