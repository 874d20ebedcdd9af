/*
 * Reads Gmail messages and threads through GmailAsync and turns them into the DTOs the client
 * shows. Opening a message first looks up its thread, loads the whole thread, and flattens each
 * message's MIME part tree with Aplanar. From those parts it builds an HTML body and sorts named
 * parts into listed attachments or embedded images. It then downloads the embedded images in
 * parallel to inline them as data URIs, and finally marks unread messages as read. Smaller helpers
 * fetch one attachment by part id, parse the raw original with MimeKit, find the draft holding a
 * message, read part file names and copy threading headers between MimeKit messages.
 */
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;

namespace SabioAPI.Services.Agenda.Mail;

public sealed partial class AgendaMailService : ServiceErrorBase, IAgendaMailService
{
    // Ver el mail completo: el cliente pide uno abierto y acá se arma el hilo
    // entero, con el HTML de cada mensaje y sus archivos adjuntos.
    private async Task<MailHiloDTO> GmailHiloAsync(Abierto b,
        string buzon, string mensaje, bool marcarLeido = true, bool conImagenes = true, bool bajarIncrustadas = true,
        CancellationToken ct = default)
    {
        // The DTO is created before the try so the early failures and the catch all hand the same
        // object to Fallar.
        var dto = new MailHiloDTO();
        try
        {
            // The client passes a message id, so this first call is used only to read its
            // threadId.
            var miembro = await GmailAsync(b, HttpMethod.Get,
                "messages/" + Uri.EscapeDataString(mensaje) + "?format=minimal", null, ct);
            // A failed call or a missing threadId both leave idHilo null, which reports the error
            // from the first response.
            var idHilo = miembro.Ok ? miembro.Json?["threadId"]?.GetValue<string>() : null;
            if (idHilo is null)
                return Fallar(dto, ErrorGmail(miembro, "abrir el mensaje"));

            var hilo = await GmailAsync(b, HttpMethod.Get,
                "threads/" + Uri.EscapeDataString(idHilo) + "?format=full", null, ct);
            if (!hilo.Ok)
                return Fallar(dto, ErrorGmail(hilo, "abrir la conversación"));

            // Los de la papelera del hilo se dejan afuera: ya están borrados en
            // Gmail, no tiene sentido mostrarlos. El que se abrió siempre queda.
            var nodos = (hilo.Json?["messages"]?.AsArray() ?? [])
                .Where(n => n != null)
                .Select(n => n!)
                .Where(n => n["id"]?.GetValue<string>() == mensaje
                    || ((n["labelIds"]?.AsArray() ?? []).Any(e => e?.GetValue<string>() == "TRASH") == false))
                .ToList();

            // Un hilo larguísimo se acorta: se quitan los más viejos.
            if (nodos.Count > MaxHilo)
                nodos = nodos.TakeLast(MaxHilo).ToList();

            // Hasta el tope de bytes las imágenes se incrustan; el resto sale
            // igual, pero sin incrustar.
            var incrustadas = 0L;
            // Images are only queued here, with their message DTO, so all downloads can run
            // together after the loop and rewrite that DTO's Html.
            var incrustar = new List<(MailMensajeDTO mail, string cid, string mime, string parte, string idMensaje)>();
            // Las etiquetas del usuario se nombran ya acá — una por mensaje
            // hubiera pedido esta lista una y otra vez.
            var nombres = await EtiquetasGmailAsync(b, ct, false);
            foreach (var n in nodos)
            {
                // ResumenGmail fills the shared summary fields; the lines below add what only the
                // full view needs.
                var m = ResumenGmail<MailMensajeDTO>(n, buzon, nombres);
                var carga = n["payload"];
                m.Cc = DireccionesGmail(Encabezado(carga, "Cc"));
                m.Cco = DireccionesGmail(Encabezado(carga, "Bcc"));
                m.ResponderA = DireccionesGmail(Encabezado(carga, "Reply-To"));
                // Both the mailbox address and the message id are escaped before going into the
                // web link.
                m.Web = "https://mail.google.com/mail/u/" + Uri.EscapeDataString(b.Direccion)
                    + "/#all/" + Uri.EscapeDataString(m.Id);

                var partes = new List<JsonNode>();
                // The payload itself goes in first, so partes also holds container parts like
                // multipart nodes.
                Aplanar(carga, partes);
                m.Html = await CuerpoGmailAsync(b, m.Id, partes, ct);

                // Checked once per message, before any cid: reference is replaced.
                var hayCid = m.Html.Contains("cid:", StringComparison.OrdinalIgnoreCase);
                // Only parts with a non-empty filename can be attachments or embedded images;
                // unnamed parts were already used for the body.
                foreach (var p in partes.Where(p => p["filename"]?.GetValue<string>() is { Length: > 0 }))
                {
                    // Content-ID values come wrapped in angle brackets, which are trimmed so they
                    // match the bare cid: references in the HTML.
                    var cid = Encabezado(p, "Content-ID")?.Trim('<', '>', ' ');
                    var attachmentId = p["body"]?["attachmentId"]?.GetValue<string>();
                    var mime = p["mimeType"]?.GetValue<string>() ?? "application/octet-stream";
                    var tamano = p["body"]?["size"]?.GetValue<long>() ?? 0;

                    // Una parte inline que el cuerpo referencia por cid: va
                    // embebida en el mensaje, no en la bandeja de adjuntos.
                    var referenciado = cid is not null
                        && (Encabezado(p, "Content-Disposition") ?? "inline")
                            .StartsWith("inline", StringComparison.OrdinalIgnoreCase)
                        && m.Html.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase);
                    // A part counts as embedded only with a Content-ID, a disposition that is
                    // inline or absent, and a matching cid: in the HTML. Anything else, including
                    // an inline image the HTML never mentions, is listed as a download with its
                    // partId as Id.
                    if (!referenciado)
                    {
                        m.Archivos.Add(new MailAdjuntoDTO
                        {
                            Id = p["partId"]?.GetValue<string>() ?? string.Empty,
                            Nombre = p["filename"]!.GetValue<string>(),
                            Tipo = mime,
                            Bytes = tamano,
                        });
                    }
                    else if (conImagenes && bajarIncrustadas && hayCid
                        && attachmentId is not null && incrustadas + tamano <= MaxBytesIncrustadas)
                    {
                        // The byte cap is checked per image, not as a stop. With the total 100
                        // bytes under MaxBytesIncrustadas, a 200-byte image is skipped and keeps
                        // its cid: link, while a later 80-byte one is still queued.
                        incrustadas += tamano;
                        // The attachmentId travels in the parte slot and the message id alongside,
                        // as the download URL needs both.
                        incrustar.Add((m, cid!, mime, attachmentId, m.Id));
                    }
                }

                // The message is added now; its Html is rewritten later through the reference held
                // in incrustar.
                dto.Mensajes.Add(m);
            }

            // Las imágenes embebidas se traen en paralelo y se incrustan ya
            // como data: — el cliente nunca tiene que volver por ellas.
            foreach (var (mail, cid, mime, z) in await Task.WhenAll(
                incrustar.Select(async x =>
                {
                    // WhenAll keeps input order; an exception of the kinds caught below from any
                    // download fails the whole thread.
                    var z = await GmailAsync(b, HttpMethod.Get,
                        "messages/" + Uri.EscapeDataString(x.idMensaje)
                            + "/attachments/" + Uri.EscapeDataString(x.parte), null, ct);
                    return (x.mail, x.cid, x.mime, z);
                })))
            {
                // A failed download is skipped, leaving that image as an unresolved cid: link.
                if (!z.Ok)
                    continue;
                var datos = z.Json?["data"]?.GetValue<string>();
                if (datos is null)
                    continue;
                // The attachment data is decoded by DeBase64Gmail and re-encoded as standard
                // base64 for the data URI. Every occurrence is replaced, ignoring case.
                mail.Html = mail.Html.Replace("cid:" + cid, "data:" + mime + ";base64,"
                    + Convert.ToBase64String(DeBase64Gmail(datos)), StringComparison.OrdinalIgnoreCase);
            }

            // Sorting after all messages are built makes the subject come from the newest message;
            // OrderBy is stable for equal dates.
            dto.Mensajes = dto.Mensajes.OrderBy(m => m.Fecha).ToList();
            dto.Asunto = dto.Mensajes.LastOrDefault()?.Asunto ?? "(sin asunto)";

            // Abrir el hilo lleva el leído a Gmail.
            if (marcarLeido)
            {
                // Only unread ids are sent, all in one batchModify call.
                var sinLeer = dto.Mensajes.Where(m => !m.Leido).Select(m => m.Id).ToList();
                if (sinLeer.Count > 0)
                {
                    // Removing the UNREAD label is how Gmail records a message as read.
                    var marcado = await GmailAsync(b, HttpMethod.Post, "messages/batchModify",
                        Json(new JsonObject
                        {
                            ["ids"] = new JsonArray(sinLeer.Select(id => (JsonNode)id).ToArray()),
                            ["removeLabelIds"] = new JsonArray("UNREAD"),
                        }), ct);
                    // Si falla queda como estaba — se intenta de nuevo al abrir.
                    if (marcado.Ok)
                        dto.Mensajes.ForEach(m => m.Leido = true);
                }
            }

            dto.Success = true;
            return dto;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
            or InvalidOperationException or FormatException)
        {
            Registrar(ex, "abrir un mail de Gmail", ct);
            // Exception types outside the filter are not caught here and reach the caller.
            return Fallar(dto, CreateGenericError("No se pudo hablar con Google. Probá de nuevo en un rato.", ex, StatusCodes.Status500InternalServerError));
        }
    }

    // El árbol de partes del mensaje, aplanado: cada parte antes que sus hijas.
    private static void Aplanar(JsonNode? parte, List<JsonNode> partes)
    {
        // A missing payload simply yields an empty list.
        if (parte is null)
            return;
        partes.Add(parte);
        foreach (var hija in parte["parts"]?.AsArray() ?? [])
            Aplanar(hija, partes);
    }

    private async Task<string> CuerpoGmailAsync(Abierto b,
        string mensaje, List<JsonNode> partes, CancellationToken ct)
    {
        // El cuerpo sale de las partes sin nombre de archivo. Va el HTML, que
        // conserva el formato; si hay varias partes HTML se juntan, y el texto
        // solo entra si no hubo ninguna.
        var cuerpo = partes.Where(p => p["filename"]?.GetValue<string>() is not { Length: > 0 }).ToList();
        // MIME types are compared exactly and case-sensitively.
        var html = cuerpo.Where(p => p["mimeType"]?.GetValue<string>() == "text/html").ToList();
        // For a multipart/alternative with text/plain and text/html, only the HTML part is used.
        var partesRelevantes = html.Count > 0
            ? html
            : cuerpo.Where(p => p["mimeType"]?.GetValue<string>() == "text/plain").ToList();
        var textos = new List<string>();
        foreach (var p in partesRelevantes)
        {
            byte[]? bytes = null;
            var datos = p["body"]?["data"]?.GetValue<string>();
            if (datos is { Length: > 0 })
            {
                bytes = DeBase64Gmail(datos);
            }
            else
            {
                // When a body has no inline data but an attachmentId, it takes one extra request.
                var attachmentId = p["body"]?["attachmentId"]?.GetValue<string>();
                if (attachmentId is not null)
                {
                    var adj = await GmailAsync(b, HttpMethod.Get,
                        "messages/" + Uri.EscapeDataString(mensaje)
                            + "/attachments/" + Uri.EscapeDataString(attachmentId), null, ct);
                    // A failed fetch leaves bytes null, and that part is dropped without an error.
                    if (adj.Ok && adj.Json?["data"]?.GetValue<string>() is string datosAdj)
                        bytes = DeBase64Gmail(datosAdj);
                }
            }
            if (bytes is not null)
                textos.Add(Texto(bytes, Encabezado(p, "Content-Type")));
        }
        // Con HTML el mensaje se muestra tal cual; solo sin HTML el texto va
        // escapado y con sus saltos de línea.
        if (html.Count > 0)
            return string.Join("<hr>", textos);
        // Plain text parts are joined with a blank line and HTML-encoded, so any markup in them
        // shows literally.
        return textos.Count == 0
            ? string.Empty
            : "<pre style=\"white-space:pre-wrap;font-family:inherit;\">"
                + System.Net.WebUtility.HtmlEncode(string.Join("\n\n", textos)) + "</pre>";
    }

    // Lo que pide el charset, si lo hay, con reserva por si ese nombre no existe
    // para .NET — peor sería que un mensaje en latín-1 dejara de verse entero.
    private static string Texto(byte[] bytes, string? tipo)
    {
        // A missing or unparsable header, or one with no charset, falls back to UTF-8.
        var charset = tipo is not null && MimeKit.ContentType.TryParse(tipo, out var ct) ? ct.Charset : null;
        if (string.IsNullOrWhiteSpace(charset))
            return System.Text.Encoding.UTF8.GetString(bytes);
        try
        {
            return System.Text.Encoding.GetEncoding(charset).GetString(bytes);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // A charset name containing 1252 or 8859, such as iso-8859-15, falls back to Latin1;
            // any other unknown name falls back to UTF-8.
            return (charset.Contains("1252", StringComparison.Ordinal)
                || charset.Contains("8859", StringComparison.Ordinal)
                    ? System.Text.Encoding.Latin1 : System.Text.Encoding.UTF8).GetString(bytes);
        }
    }

    // Un adjunto concreto del mensaje, por su id de parte.
    private async Task<(byte[] datos, string nombre, string tipo)?> GmailAdjuntoAsync(
        Abierto b, string mensaje, string parte, CancellationToken ct)
    {
        try
        {
            // The full format is needed to get the part tree with its partIds.
            var miembro = await GmailAsync(b, HttpMethod.Get,
                "messages/" + Uri.EscapeDataString(mensaje) + "?format=full", null, ct);
            if (!miembro.Ok)
                return null;
            var partes = new List<JsonNode>();
            Aplanar(miembro.Json?["payload"], partes);
            // The part id must match exactly; no match returns null, as every failure here does.
            var p = partes.FirstOrDefault(x => x["partId"]?.GetValue<string>() == parte);
            if (p is null)
                return null;
            // Una parte sin nombre se baja igual, como "adjunto", para que la
            // descarga tenga un nombre de archivo.
            var nombre = p["filename"]?.GetValue<string>() is { Length: > 0 } fn ? fn : "adjunto";
            var tipo = p["mimeType"]?.GetValue<string>() ?? "application/octet-stream";
            var datos = p["body"]?["data"]?.GetValue<string>();
            // A small part carries its data inline and needs no second request.
            if (datos is { Length: > 0 })
                return (DeBase64Gmail(datos), nombre, tipo);
            var id = p["body"]?["attachmentId"]?.GetValue<string>();
            if (id is null)
                return null;
            var adj = await GmailAsync(b, HttpMethod.Get,
                "messages/" + Uri.EscapeDataString(mensaje) + "/attachments/"
                    + Uri.EscapeDataString(id), null, ct);
            return adj.Ok && adj.Json?["data"]?.GetValue<string>() is string d
                ? (DeBase64Gmail(d), nombre, tipo) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
            or InvalidOperationException or FormatException)
        {
            // Errors are logged and turned into null, so callers see the same result as for a
            // missing part.
            Registrar(ex, "bajar un adjunto de Gmail", ct);
            return null;
        }
    }

    /// <summary>
    /// The raw format returns the whole message encoded, which is decoded and parsed with MimeKit;
    /// the threadId is returned with it.
    /// </summary>
    private async Task<OriginalGmail> OriginalGmailAsync(Abierto b,
        string id, CancellationToken ct)
    {
        var r = await GmailAsync(b, HttpMethod.Get, "messages/" + Uri.EscapeDataString(id) + "?format=raw", null, ct);
        if (!r.Ok || r.Json?["raw"]?.GetValue<string>() is not { } raw)
            return new OriginalGmail(null, null, ErrorGmail(r, "leer el mensaje original"));
        // The stream lives until the method ends, after LoadAsync has finished parsing it.
        using var flujo = new MemoryStream(DeBase64Gmail(raw));
        var mensaje = await MimeMessage.LoadAsync(flujo, ct);
        return new OriginalGmail(mensaje, r.Json?["threadId"]?.GetValue<string>(), null);
    }

    // Busca el borrador que contiene el mensaje y trae su original; se miran
    // hasta cinco páginas de borradores.
    private async Task<(string? borrador, OriginalGmail? original, ErrorModelDTO? error)> BorradorGmailAsync(
        Abierto b, string mensaje, CancellationToken ct)
    {
        string? pagina = null;
        var veces = 0;
        // Five pages of up to 500 cover at most 2500 drafts; a message beyond that is reported as
        // not found.
        while (veces < 5)
        {
            var r = await GmailAsync(b, HttpMethod.Get,
                "drafts?maxResults=500" + (pagina is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pagina)), null, ct);
            if (!r.Ok)
                return (null, null, ErrorGmail(r, "leer los borradores"));
            // Drafts are matched by the id of the message they contain, not by draft id.
            var borrador = (r.Json?["drafts"]?.AsArray() ?? [])
                .FirstOrDefault(d => d?["message"]?["id"]?.GetValue<string>() == mensaje)?["id"]?.GetValue<string>();
            if (borrador is not null)
            {
                var original = await OriginalGmailAsync(b, mensaje, ct);
                // If the original cannot be read, its error is returned and the draft id is
                // dropped.
                return original.Error is not null ? (null, null, original.Error) : (borrador, original, null);
            }
            // No nextPageToken means this was the last page, so the search ends early.
            pagina = r.Json?["nextPageToken"]?.GetValue<string>();
            if (pagina is null)
                break;
            veces++;
        }
        return (null, null, CreateNotFoundError("Ese borrador ya no está: puede que lo hayan mandado o borrado."));
    }

    // Los nombres de los adjuntos de la bandeja: el cliente los manda por id de
    // parte, así que se vuelven a leer del mensaje.
    private async Task<HashSet<string>> NombresDePartesAsync(Abierto b,
        string mensaje, List<string> partes, CancellationToken ct)
    {
        // An empty list skips the request entirely.
        if (partes.Count == 0)
            return [];
        var r = await GmailAsync(b, HttpMethod.Get, "messages/" + Uri.EscapeDataString(mensaje) + "?format=full", null, ct);
        var nodos = new List<JsonNode>();
        Aplanar(r.Json?["payload"], nodos);
        // Matching parts without a filename add an empty name, and the set merges duplicate names.
        return nodos.Where(p => partes.Contains(p["partId"]?.GetValue<string>() ?? string.Empty))
            .Select(p => p["filename"]?.GetValue<string>() ?? string.Empty)
            .ToHashSet(StringComparer.Ordinal);
    }

    // El nombre de archivo de una parte MIME, o vacío si no trae.
    private static string NombreDe(MimeEntity a)
        => a is MimePart parte ? parte.FileName ?? string.Empty : a.ContentDisposition?.FileName ?? string.Empty;

    // Pasa al mensaje nuevo las cabeceras que lo ubican en el mismo hilo.
    private static void CopiarHilo(MimeMessage de, MimeMessage a)
    {
        // References already present in the target are kept, and the source's are appended after
        // them.
        a.InReplyTo = de.InReplyTo;
        foreach (var referencia in de.References)
            a.References.Add(referencia);
    }
}
