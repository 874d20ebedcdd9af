/*
 * Answers three actions of an agent tool against public YouTube endpoints without credentials.
 * ExecuteAsync dispatches on `accion`: channel listing and search both go through CanalAsync,
 * which turns a handle, address or UC id into a channel id, reads that channel's Atom feed and,
 * for a search, keeps only entries that contain every normalized word. The video action goes
 * through VideoAsync, which tries the Android player endpoint, then the player JSON embedded in
 * the watch page, then oEmbed for title and channel alone. When a player response is found, a
 * caption track is chosen and parsed into timestamped segments. Failures the helpers do not catch
 * reach ExecuteAsync, which turns the listed exception types into an error result.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Comunes;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// YouTube público, sin credenciales.
///  - `canal`: los últimos videos de un canal (el de la empresa por defecto, si está configurado), por el feed Atom.
///  - `buscar`: entre esos videos, los que tienen un tema en el título o la descripción.
///  - `video`: la ficha de un video (link o id): título, canal, duración, vistas, descripción y, si tiene
///    subtítulos, la transcripción con la marca de tiempo de cada tramo.
///
/// La ficha sale del reproductor de Android; si no responde, de la página del video, y como último recurso de oEmbed.
/// </summary>
public sealed partial class YouTubeTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor's Name.
    /// </summary>
    public const string ToolName = "youtube";

    /// <summary>
    /// Supplies every HttpClient; Cliente() adds a timeout and browser headers to each client it
    /// creates, while the Android player call uses a bare client from the factory.
    /// </summary>
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Read only through CanalPorDefecto.
    /// </summary>
    private readonly IConfiguration _configuration;

    public YouTubeTool(IHttpClientFactory http, IConfiguration configuration)
    {
        this._http = http;
        this._configuration = configuration;
        // The schema requires only `accion`; each action checks its own parameters at run time,
        // e.g. a missing `video` yields an error result from VideoAsync.
        this.Descriptor = new ToolDescriptor()
        {
            Name = ToolName,
            Description =
                "YouTube público. `accion`:\r\n" +
                "- canal: los últimos videos de un canal (`canal`: @handle, dirección o id UC…; vacío = el de la empresa si está\r\n" +
                "  configurado): título, link, fecha, vistas y descripción.\r\n" +
                "- buscar: entre los videos de ese canal, los que tienen `texto` en el título o la descripción.\r\n" +
                "- video: los datos de un video (`video`: link o id) y, con `transcripcion` true (por defecto), lo que se dice,\r\n" +
                "  con la marca de tiempo de cada tramo (`idioma`: es por defecto). Para citar un momento: link&t=SEGUNDOSs.\r\n" +
                "Para enlazarlo en la ayuda: ::youtube[link] Título. Si el canal de la empresa no está configurado y no lo\r\n" +
                "sabés, buscalo con la búsqueda web.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("canal", "buscar", "video"),
                },
                ["canal"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "@handle, https://www.youtube.com/@… o el id UC… del canal.",
                },
                ["texto"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Qué buscar (buscar).",
                },
                ["video"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Link o id del video (video).",
                },
                ["transcripcion"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Traer lo que se dice (video). Default true.",
                },
                ["idioma"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Idioma de la transcripción (es, en…). Default es.",
                },
            },
                ["required"] = new JsonArray("accion"),
            },
            Category = ToolCategory.ReadOnly,
            Grupo = GruposDeTools.Web,
            Limits = new ToolLimits(40000, 45),
        };
    }

    public ToolDescriptor Descriptor { get; }

    private string CanalPorDefecto => _configuration["Settings:SabioIA:CanalYouTube"]?.Trim() is { Length: > 0 } v ? v : null;

    /// <summary>
    /// Sent both as clientVersion in the player request body and inside the Android User-Agent, so
    /// one change updates both.
    /// </summary>
    private const string VersionAndroid = "20.10.38";

    /// <summary>
    /// A missing or unknown `accion` gets the channel label, matching the default branch of
    /// ExecuteAsync.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var accion = ToolArguments.GetString(arguments, "accion");
        return accion switch
        {
            "video" => "Mirando el video de YouTube",
            "buscar" => $"Buscando «{ToolArguments.GetString(arguments, "texto")}» en YouTube",
            _ => "Mirando el canal de YouTube",
        };
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Any value other than "video" and "buscar", null included, runs the plain channel
            // listing.
            var accion = ToolArguments.GetString(arguments, "accion");
            return accion switch
            {
                "video" => await VideoAsync(arguments, cancellationToken),
                "buscar" => await CanalAsync(arguments, ToolArguments.GetString(arguments, "texto"), cancellationToken),
                _ => await CanalAsync(arguments, null, cancellationToken),
            };
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or System.Xml.XmlException)
        {
            // Only HTTP failures, timeouts or cancellations, and malformed JSON or XML reach here;
            // any other exception propagates to the caller.
            MyLogger.logger.Warning(ex, "YouTube: no se pudo leer");
            return ToolResult.Error($"YouTube no respondió como esperaba ({ex.GetType().Name}). Probá con la búsqueda web.");
        }
    }

    private async Task<ToolResult> CanalAsync(JsonElement arguments, string? texto, CancellationToken ct)
    {
        // A channel passed in the arguments wins over the configured default.
        var dadoPorLaTranca = ToolArguments.GetString(arguments, "canal")?.Trim();
        var canal = !string.IsNullOrEmpty(dadoPorLaTranca) ? dadoPorLaTranca : CanalPorDefecto;
        if (string.IsNullOrEmpty(canal))
        {
            return ToolResult.Error(
                "No hay un canal configurado para la empresa (Settings:SabioIA:CanalYouTube). " +
                "Pasame el @handle o buscalo con la búsqueda web.");
        }

        // El feed Atom quiere el id UC…; el handle o la dirección se resuelven primero.
        var id = await IdDeCanalAsync(canal, ct);
        // Null means no UC id could be obtained: the address was not on youtube.com, or the page
        // held no id.
        if (id is null)
        {
            return ToolResult.Error($"No encontré el canal «{canal}». Probá con el @handle exacto o el id UC….");
        }

        var xml = await Cliente().GetStringAsync($"https://www.youtube.com/feeds/videos.xml?channel_id={id}", ct);
        // The feed mixes Atom, YouTube and Media RSS elements, so each lookup needs the matching
        // namespace.
        XNamespace atom = "http://www.w3.org/2005/Atom", yt = "http://www.youtube.com/xml/schemas/2015", media = "http://search.yahoo.com/mrss/";
        var doc = XDocument.Parse(xml);
        var tituloCanal = doc.Root?.Element(atom + "title")?.Value;
        // Missing elements become empty strings, an unparsable date becomes null and missing views
        // stay null; a document without a root gives an empty list.
        var videos = (doc.Root?.Elements(atom + "entry").Select(e => (
            Id: e.Element(yt + "videoId")?.Value ?? string.Empty,
            Titulo: e.Element(atom + "title")?.Value ?? string.Empty,
            Fecha: DateTime.TryParse(
                e.Element(atom + "published")?.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var f) ? f : (DateTime?)null,
            Descripcion: e.Element(media + "group")?.Element(media + "description")?.Value ?? string.Empty,
            Vistas: e.Element(media + "group")?.Element(media + "community")?.Element(media + "statistics")?.Attribute("views")?.Value)).ToList()) ?? [];

        if (!string.IsNullOrWhiteSpace(texto))
        {
            // Both the query and each video's title plus description are normalized, and every
            // word must appear as a substring: "Facturación Electrónica" becomes "facturacion" and
            // "electronica", so a title with "factura" alone does not pass.
            var palabras = Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            videos = videos.Where(v => palabras.All(Normalizar(v.Titulo + " " + v.Descripcion).Contains)).ToList();
        }

        // The header says whether the list is the feed's latest entries or a filtered subset.
        var sb = new StringBuilder($"Canal «{tituloCanal}» (id {id}): {videos.Count} video(s){(string.IsNullOrWhiteSpace(texto) ? " (los últimos que publica el feed)" : $" con «{texto}»")}.\n");
        foreach (var v in videos)
        {
            // A null date formats as an empty string, and the views segment is left out when the
            // feed gave none.
            sb.AppendLine($"- {v.Titulo} · https://www.youtube.com/watch?v={v.Id} · {v.Fecha:dd/MM/yyyy}{(v.Vistas is { } vs ? $" · {vs} vistas" : "")}");
            if (v.Descripcion.Length > 0)
            {
                // Newlines become spaces so each description stays on one indented line, capped at
                // 280 characters plus an ellipsis.
                sb.AppendLine("  " + Recortar(v.Descripcion.Replace('\n', ' '), 280));
            }
        }
        // The hint is added only when a search matched nothing.
        if (!string.IsNullOrWhiteSpace(texto) && videos.Count == 0)
        {
            sb.AppendLine("El feed sólo trae los últimos 15: para videos más viejos usá la búsqueda web (site:youtube.com con el nombre del canal).");
        }

        return ToolResult.Ok(sb.ToString(), new() { ["canal"] = id, ["videos"] = videos.Count });
    }

    private async Task<ToolResult> VideoAsync(JsonElement arguments, CancellationToken ct)
    {
        // Null for empty input or anything that neither is an 11-character id nor contains one
        // after a known link prefix.
        var video = IdDeVideo(ToolArguments.GetString(arguments, "video"));
        if (video is null)
        {
            return ToolResult.Error("Falta `video`: el link o el id de 11 caracteres.");
        }

        // 1) El reproductor de Android: de ahí salen título, canal, descripción y los subtítulos.
        var (raiz, motivo) = await ReproductorAndroidAsync(video, ct);

        // 2) Si no, la ficha HTML del video.
        if (raiz is null)
        {
            // Second source: the watch page in Spanish, whose embedded player JSON has the same
            // shape as the Android response.
            var html = await Cliente().GetStringAsync($"https://www.youtube.com/watch?v={video}&hl=es", ct);
            var ficha = ExtraerJson(html, "ytInitialPlayerResponse");
            if (ficha is not null)
            {
                // Clone makes the kept element independent of the parsed document.
                var encontrado = JsonDocument.Parse(ficha).RootElement;
                if (encontrado.TryGetProperty("videoDetails", out _))
                {
                    raiz = encontrado.Clone();
                }
                else
                {
                    // ??= keeps the Android endpoint's reason when it gave one; otherwise the
                    // page's playability reason is used.
                    motivo ??= Motivo(encontrado);
                }
            }
        }

        // Matching the nullable against JsonElement both tests for a value and unwraps it.
        if (raiz is not JsonElement det)
        {
            // Sin ficha: al menos título y canal por oEmbed.
            if (await OEmbedAsync(video, ct) is ({ } titulo, { } canal))
            {
                // Result flagged `parcial` because only title and channel are known.
                return ToolResult.Ok(
                    $"«{titulo}» de {canal}\n" +
                    $"Link: https://www.youtube.com/watch?v={video} · para la ayuda: ::youtube[https://www.youtube.com/watch?v={video}] {titulo}\n" +
                    $"YouTube no dio la descripción ni la transcripción desde el servidor{(motivo is null ? "" : " (" + motivo + ")")}.",
                    new() { ["video"] = video, ["parcial"] = true });
            }

            // Reached when all three sources failed; the reason, if any, comes from the Android
            // endpoint or the page.
            return ToolResult.Error($"YouTube no entregó el video{(motivo is null ? "" : " (" + motivo + ")")}: puede ser privado, borrado o con restricción de edad.");
        }

        // GetProperty cannot throw here: both sources are accepted only when `videoDetails` is
        // present.
        var vd = det.GetProperty("videoDetails");
        var titulo2 = Texto(vd, "title");
        var canal2 = Texto(vd, "author");
        // A missing or non-numeric length becomes 0 and prints as 0:00:00.
        var segundos = int.TryParse(Texto(vd, "lengthSeconds"), out var s) ? s : 0;
        var vistas = Texto(vd, "viewCount");
        var descripcion = Texto(vd, "shortDescription");

        var sb = new StringBuilder();
        // Duration as h:mm:ss, e.g. 754 seconds prints 0:12:34; views are printed as received.
        sb.AppendLine($"«{titulo2}» de {canal2} · {TimeSpan.FromSeconds(segundos):h\\:mm\\:ss}{(vistas.Length > 0 ? " · " + vistas + " vistas" : "")}");
        sb.AppendLine($"Link: https://www.youtube.com/watch?v={video} · para la ayuda: ::youtube[https://www.youtube.com/watch?v={video}] {titulo2}");
        // Long descriptions are cut to 1500 characters.
        sb.AppendLine(string.IsNullOrWhiteSpace(descripcion) ? "Sin descripción." : "Descripción: " + Recortar(descripcion, 1500));

        // Transcripción por defecto: sólo se omite si viene `transcripcion` false.
        if (DocsSelrovikBool(arguments, "transcripcion") != false)
        {
            // Trimmed and lowercased, "es" when empty: " EN " becomes "en".
            var idioma = ToolArguments.GetString(arguments, "idioma")?.Trim().ToLowerInvariant() is { Length: > 0 } l ? l : "es";
            sb.AppendLine();
            // The transcription text may be just a message saying no captions exist; it is
            // appended either way.
            sb.AppendLine(await TranscripcionAsync(det, idioma, ct));
        }

        return ToolResult.Ok(sb.ToString(), new() { ["video"] = video, ["segundos"] = segundos });
    }

    /// <summary>
    /// El reproductor de Android del video — <c>youtubei/v1/player</c> con el <c>ANDROID</c> como cliente:
    /// la ficha si trae <c>videoDetails</c> y se puede reproducir; si no, el motivo.
    /// </summary>
    private async Task<(JsonElement? Raiz, string? Motivo)> ReproductorAndroidAsync(string video, CancellationToken ct)
    {
        try
        {
            // Body of the player request: the client block names the Android client with Spanish
            // language and Argentine region, plus the video id.
            var pedido = new JsonObject
            {
                ["context"] = new JsonObject
                {
                    ["client"] = new JsonObject
                    {
                        ["clientName"] = "ANDROID",
                        ["clientVersion"] = VersionAndroid,
                        ["hl"] = "es",
                        ["gl"] = "AR",
                    },
                },
                ["videoId"] = video,
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://www.youtube.com/youtubei/v1/player?prettyPrint=false");
            req.Content = new StringContent(pedido.ToJsonString(), Encoding.UTF8, "application/json");
            // The User-Agent carries the same version as the request body.
            req.Headers.UserAgent.ParseAdd($"com.google.android.youtube/{VersionAndroid} (Linux; U; Android 14) gzip");

            // A plain factory client: no Cliente() timeout and no browser headers.
            using var resp = await _http.CreateClient().SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Non-success status becomes the reason, e.g. "el reproductor respondió 403".
                return (null, $"el reproductor respondió {(int)resp.StatusCode}");
            }

            // Clone lets the root outlive the JsonDocument it was parsed from.
            var raiz = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement.Clone();
            // Accepted only with `videoDetails` and a playable status; otherwise the playability
            // reason or a generic one is returned.
            return raiz.TryGetProperty("videoDetails", out _) && Motivo(raiz) is null
                ? (raiz, null) : (null, Motivo(raiz) ?? "sin datos del video");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Transport errors, bad JSON and timeouts not caused by the caller's token give (null,
            // null) so VideoAsync falls back to the page; a cancellation by the caller propagates
            // to ExecuteAsync.
            return (null, null);
        }
    }

    /// <summary>El motivo que da la ficha cuando un video no se reproduce (privado, borrado, con edad…): "ERROR: motivo".</summary>
    private static string? Motivo(JsonElement raiz)
    {
        // Without `playabilityStatus` the response counts as playable.
        if (!raiz.TryGetProperty("playabilityStatus", out var ps))
        {
            return null;
        }

        var status = Texto(ps, "status");
        // An empty or "OK" status counts as playable.
        if (status is "" or "OK")
        {
            return null;
        }

        var razon = Texto(ps, "reason");
        // E.g. status "ERROR" with reason "Video unavailable" gives "ERROR: Video unavailable";
        // without a reason only the status is returned.
        return razon.Length > 0 ? $"{status}: {razon}" : status;
    }

    /// <summary>Título y canal por oEmbed: no necesita llave alguna.</summary>
    private async Task<(string Titulo, string Canal)?> OEmbedAsync(string video, CancellationToken ct)
    {
        try
        {
            // The watch address is passed percent-encoded as the `url` parameter; id characters
            // need no encoding.
            var crudo = await Cliente().GetStringAsync($"https://www.youtube.com/oembed?format=json&url=https%3A%2F%2Fwww.youtube.com%2Fwatch%3Fv%3D{video}", ct);
            var o = JsonDocument.Parse(crudo).RootElement;
            // Missing fields become empty strings, so the tuple is non-null and VideoAsync's
            // pattern still matches with empty title or channel.
            return (Texto(o, "title"), Texto(o, "author_name"));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            // HTTP or JSON failures give null; timeouts are not caught here and reach
            // ExecuteAsync.
            return null;
        }
    }

    private async Task<string> TranscripcionAsync(JsonElement raiz, string idioma, CancellationToken ct)
    {
        // The tracks sit under captions.playerCaptionsTracklistRenderer.captionTracks and must
        // form a non-empty array.
        if (!raiz.TryGetProperty("captions", out var captions)
            || !captions.TryGetProperty("playerCaptionsTracklistRenderer", out var lista)
            || !lista.TryGetProperty("captionTracks", out var pistas)
            || pistas.ValueKind != JsonValueKind.Array || pistas.GetArrayLength() == 0)
        {
            return "Transcripción: el video no tiene subtítulos (ni automáticos). Sólo hay lo que dicen el título y la descripción.";
        }

        // Primero la manual del idioma pedido, después cualquiera de ese idioma, después la primera que haya.
        var todas = pistas.EnumerateArray().ToList();
        // StartsWith lets "es" match regional codes such as "es-419"; kind "asr" marks automatic
        // captions, which this first pass skips.
        var pista = todas.FirstOrDefault(p =>
            Texto(p, "languageCode").StartsWith(idioma, StringComparison.OrdinalIgnoreCase) && Texto(p, "kind") != "asr");
        // FirstOrDefault returns default(JsonElement), whose kind is Undefined, when nothing
        // matched.
        if (pista.ValueKind == JsonValueKind.Undefined)
        {
            pista = todas.FirstOrDefault(p => Texto(p, "languageCode").StartsWith(idioma, StringComparison.OrdinalIgnoreCase));
        }
        if (pista.ValueKind == JsonValueKind.Undefined)
        {
            // Last resort: the first track, whatever its language.
            pista = todas[0];
        }

        var url = Texto(pista, "baseUrl");
        if (string.IsNullOrEmpty(url))
        {
            return "Transcripción: no se pudo pedir.";
        }

        // The returned format is not known in advance; TramosDeSubtitulos detects JSON or XML from
        // the content.
        var crudo = await Cliente().GetStringAsync(url, ct);
        var tramos = TramosDeSubtitulos(crudo);
        if (tramos.Count == 0)
        {
            return "Transcripción: YouTube no la entregó desde el servidor (o el video no tiene habla). Sólo hay el título y la descripción.";
        }

        // The header shows the chosen track's language and marks automatic captions.
        var sb = new StringBuilder("Transcripción (" + Texto(pista, "languageCode") + (Texto(pista, "kind") == "asr" ? ", automática" : "") + "):\n");
        foreach (var (ms, texto) in tramos)
        {
            // Hours appear only from one hour on: 75000 ms prints 1:15, 3725000 ms prints 1:02:05.
            var formato = ms >= 3600000 ? @"h\:mm\:ss" : @"m\:ss";
            sb.Append('[').Append(TimeSpan.FromMilliseconds(ms).ToString(formato, CultureInfo.InvariantCulture)).Append("] ").AppendLine(texto);
        }
        return sb.ToString();
    }

    /// <summary>Los tramos de los subtítulos de YouTube: en JSON (json3) o, si no, en el XML de siempre.</summary>
    private static List<(long Ms, string Texto)> TramosDeSubtitulos(string crudo)
    {
        var tramos = new List<(long Ms, string Texto)>();
        // Empty or blank content gives no segments, which the caller reports as an undelivered
        // transcription.
        if (string.IsNullOrWhiteSpace(crudo))
        {
            return tramos;
        }

        // Leading whitespace is skipped so it does not hide the opening brace of JSON.
        var c = crudo.TrimStart();
        if (c.StartsWith('{'))
        {
            // JSON form: an `events` array whose entries hold `segs` pieces with `utf8` text.
            using var doc = JsonDocument.Parse(c);
            if (!doc.RootElement.TryGetProperty("events", out var eventos))
            {
                return tramos;
            }

            foreach (var ev in eventos.EnumerateArray())
            {
                if (!ev.TryGetProperty("segs", out var segs))
                {
                    continue;
                }

                // Pieces are joined and newlines turned into spaces; events without text are
                // skipped.
                var texto = string.Concat(segs.EnumerateArray().Select(x => Texto(x, "utf8"))).Replace('\n', ' ').Trim();
                if (texto.Length == 0)
                {
                    continue;
                }

                // A missing or non-integer tStartMs places the segment at 0.
                var ms = ev.TryGetProperty("tStartMs", out var st) && st.TryGetInt64(out var n) ? n : 0;
                tramos.Add((ms, texto));
            }
            return tramos;
        }

        // XML form: either <text start="seconds"> or <p t="milliseconds"> elements, matched by
        // local name so any namespace works.
        var xml = XDocument.Parse(c);
        foreach (var t in xml.Descendants().Where(e => e.Name.LocalName is "text" or "p"))
        {
            // Text is gathered from all nested nodes and HTML-decoded, since entities can remain
            // encoded inside the XML text.
            var texto = WebUtility.HtmlDecode(string.Concat(t.DescendantNodes().OfType<XText>().Select(x => x.Value))).Replace('\n', ' ').Trim();
            if (texto.Length == 0)
            {
                continue;
            }

            long ms = 0;
            // Seconds are parsed with invariant culture as a float, e.g. "1.5" gives 1500 ms.
            if (t.Attribute("start")?.Value is { } seg && double.TryParse(seg, NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
            {
                ms = (long)(sec * 1000);
            }
            else if (t.Attribute("t")?.Value is { } t1 && long.TryParse(t1, out var milis))
            {
                // The `t` attribute already holds milliseconds; with neither attribute the segment
                // stays at 0.
                ms = milis;
            }
            tramos.Add((ms, texto));
        }
        return tramos;
    }

    /// <summary>El id UC… de un canal: directo si el dato lo es, sacado de la página si es handle o dirección.</summary>
    private async Task<string?> IdDeCanalAsync(string canal, CancellationToken ct)
    {
        // A complete UC id is used as is, with no request.
        if (RegexIdCanal().IsMatch(canal))
        {
            return canal;
        }

        var i = canal.IndexOf("/channel/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            // The id is cut at the next slash, question mark or hash, e.g.
            // ".../channel/UC…/videos" keeps only the UC… part.
            var id = canal[(i + "/channel/".Length)..].Split('/', '?', '#')[0];
            if (RegexIdCanal().IsMatch(id))
            {
                return id;
            }
        }

        string url;
        if (canal.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // Only absolute http or https addresses on youtube.com or one of its subdomains are
            // followed; anything else gives null.
            if (!Uri.TryCreate(canal, UriKind.Absolute, out var dir)
                || (dir.Scheme != Uri.UriSchemeHttps && dir.Scheme != Uri.UriSchemeHttp)
                || !(dir.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
                    || dir.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            url = "https://www.youtube.com" + dir.PathAndQuery;
        }
        else
        {
            url = "https://www.youtube.com/" + (canal.StartsWith('@') ? canal : "@" + canal);
        }

        var html = await Cliente().GetStringAsync(url, ct);
        // The first externalId or channelId value in the page HTML is taken as the channel.
        var m = RegexCanalEnPagina().Match(html);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>El id de 11 caracteres de un link o un id suelto (también los links de short y de directo).</summary>
    public static string? IdDeVideo(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null;
        }

        valor = valor.Trim();
        // Any 11-character string of the id alphabet counts as an id.
        if (RegexIdVideoSuelto().IsMatch(valor))
        {
            return valor;
        }

        var m = RegexIdVideoEnLink().Match(valor);
        return m.Success ? m.Groups[1].Value : null;
    }

    private HttpClient Cliente()
    {
        // A new client per call, so the timeout and headers set below apply to this instance
        // alone.
        var c = _http.CreateClient();
        c.Timeout = TimeSpan.FromSeconds(30);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/126.0 Safari/537.36");
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd("es-AR,es;q=0.9");
        return c;
    }

    /// <summary>El JSON asignado a la variable indicada, por llaves parejas (respetando las strings).</summary>
    private static string? ExtraerJson(string html, string variable)
    {
        // Both spacings of the assignment are tried.
        var i = html.IndexOf(variable + " = {", StringComparison.Ordinal);
        if (i < 0)
        {
            i = html.IndexOf(variable + "={", StringComparison.Ordinal);
        }
        if (i < 0)
        {
            return null;
        }

        // Extraction starts at the first brace after the variable name.
        var inicio = html.IndexOf('{', i);
        var prof = 0;
        var enString = false;
        // Counts brace depth outside strings; inside a string a backslash skips the next
        // character, so in {"a":"}"} the quoted brace is ignored and the whole object is returned.
        for (var k = inicio; k < html.Length; k++)
        {
            var ch = html[k];
            if (enString)
            {
                if (ch == '\\') { k++; }
                else if (ch == '"') { enString = false; }
            }
            else if (ch == '"') { enString = true; }
            else if (ch == '{') { prof++; }
            else if (ch == '}' && --prof == 0) { return html[inicio..(k + 1)]; }
        }
        // Braces never balanced: no JSON.
        return null;
    }

    /// <summary>
    /// Non-object elements, missing properties and non-string values all give "", so a numeric JSON
    /// value also reads as empty.
    /// </summary>
    private static string Texto(JsonElement e, string propiedad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(propiedad, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>Bool opcional del pedido; null si no viene o no es bool.</summary>
    private static bool? DocsSelrovikBool(JsonElement arguments, string nombre) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(nombre, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;

    /// <summary>Plegado para buscar: sin acentos ni mayúsculas, entidades resueltas.</summary>
    private static string Normalizar(string texto) =>
        SabioAPI.Services.Docs.DocsTexto.SinAcentos(WebUtility.HtmlDecode(texto)).ToLowerInvariant();

    /// <summary>
    /// E.g. "hola mundo" at 5 gives "hola " trimmed to "hola…".
    /// </summary>
    private static string Recortar(string texto, int largo) =>
        texto.Length <= largo ? texto : texto[..largo].TrimEnd() + "…";

    /// <summary>
    /// Exactly UC plus 22 id characters, anchored at both ends.
    /// </summary>
    [GeneratedRegex("^UC[A-Za-z0-9_-]{22}$")]
    private static partial Regex RegexIdCanal();

    /// <summary>
    /// Looks for the id inside the JSON embedded in the channel page.
    /// </summary>
    [GeneratedRegex("\"(?:externalId|channelId)\":\"(UC[A-Za-z0-9_-]{22})\"")]
    private static partial Regex RegexCanalEnPagina();

    /// <summary>
    /// Exactly 11 characters, anchored, so longer input falls through to the link pattern.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{11}$")]
    private static partial Regex RegexIdVideoSuelto();

    /// <summary>
    /// Unanchored, so it also finds the id inside longer links with extra parameters.
    /// </summary>
    [GeneratedRegex("(?:v=|youtu\\.be/|shorts/|embed/|live/)([A-Za-z0-9_-]{11})")]
    private static partial Regex RegexIdVideoEnLink();
}
