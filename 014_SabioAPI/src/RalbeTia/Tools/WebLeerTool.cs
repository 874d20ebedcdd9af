/*
 * Fetches a public http(s) page from the server and turns it into text for the model. It
 * normalizes the URL, sends one GET under a 30-second cap linked to the caller's token, and
 * branches on the response's media type. Non-text content gets a short note. XML whose root is
 * urlset or sitemapindex becomes its list of `loc` entries. Other non-HTML text is returned
 * trimmed. HTML goes through WebTexto.Leer and is written as Markdown with the title, final URL,
 * text, videos, images and links, and the result also carries a metadata dictionary of full
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

// ============================================================================
//  Leer páginas web (WebLeerTool.cs)
//  =================================
//  Desde el servidor: página → texto con Markdown, con las imágenes, los
//  videos embebidos y los enlaces del mismo sitio. Sitemaps aparte.
// ============================================================================

/// <summary>
/// Lee una página web como texto legible. Las páginas que sólo se arman con
/// JavaScript vuelven sin texto y con sus enlaces; también sirven para
/// recorrer un sitio leyendo sus enlaces, página por página. Un sitemap XML
/// se devuelve como la lista de páginas.
/// </summary>
public sealed class WebLeerTool : IAgentTool
{
    public const string ToolName = "web_leer";

    /// <summary>
    /// Character cap applied by Recortar to page text and to non-HTML bodies. The descriptor's
    /// MaxResultChars is 30000.
    /// </summary>
    private const int TopeTexto = 60000;
    /// <summary>
    /// At most this many links are listed; the rest are only counted.
    /// </summary>
    private const int TopeEnlaces = 200;

    /// <summary>
    /// TimeoutSeconds 40 sits above the 30-second cancellation that ExecuteAsync puts on the
    /// request itself.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Lee una página web desde el servidor de Sabio y la devuelve como texto (títulos con #, listas, tablas), con\n" +
            "las imágenes, los videos embebidos y los enlaces del mismo sitio. Usala cuando la lectura web propia no puede\n" +
            "abrir un sitio (\"no accesible\") y para recorrer un sitio entero: leé el inicio y seguí los enlaces que te\n" +
            "devuelve (una documentación, un manual, una web de producto). Un sitemap (…/sitemap.xml) devuelve la lista\n" +
            "de páginas. Para pasar imágenes a la ayuda, docs_archivo con su dirección. Sólo páginas públicas: no\n" +
            "inicia sesión.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["url"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Dirección http(s) de la página (sin https:// también vale)."
                },
                ["enlaces"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Listar los enlaces del mismo sitio. Default true."
                }
            },
            ["required"] = new JsonArray("url")
        },
        Category = ToolCategory.Read,
        Grupo = GruposDeTools.Web,
        Limits = new ToolLimits(MaxResultChars: 30000, TimeoutSeconds: 40)
    };

    public string DescribeCall(JsonElement arguments)
    {
        // Uses the same normalization as ExecuteAsync, so "sitio.com/x" is shown as "Leyendo
        // sitio.com".
        var url = NormalizarUrl(ToolArguments.GetString(arguments, "url"));
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? $"Leyendo {uri.Host}" : "Leyendo la página";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var url = NormalizarUrl(ToolArguments.GetString(arguments, "url"));
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo))
            return ToolResult.Error("`url`: una dirección http(s) pública (https://sitio.com/pagina).");

        // Only a false value from DocsSelrovik.Bool turns links off; an absent argument keeps
        // them.
        bool conEnlaces = DocsSelrovik.Bool(arguments, "enlaces") != false;

        try
        {
            using CancellationTokenSource tope =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source keeps caller cancellation working while adding the 30-second cap,
            // which also covers the body read below.
            tope.CancelAfter(TimeSpan.FromSeconds(30));

            using var pedido = new HttpRequestMessage(HttpMethod.Get, uri);
            pedido.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,text/plain;q=0.8,*/*;q=0.5");

            // ResponseHeadersRead returns once the headers arrive, so the status and
            // Content-Length are checked before any body is downloaded.
            using var respuesta = await WebSegura.Cliente.SendAsync(
                pedido, HttpCompletionOption.ResponseHeadersRead, tope.Token);

            // After redirects followed by the client, the response's request URI is the last
            // address. Without one, the requested uri is used.
            var final = respuesta.RequestMessage?.RequestUri ?? uri;

            if (!respuesta.IsSuccessStatusCode)
            {
                // 401 and 403 get an extra hint because the tool sends no credentials.
                string mensaje = $"{final} respondió {(int)respuesta.StatusCode} {respuesta.ReasonPhrase}.";
                return ToolResult.Error(mensaje
                    + (respuesta.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        ? " Si pide usuario, no se puede leer desde acá: pedile al usuario el texto o un export."
                        : ""));
            }

            // Only a declared length over 20 MB is rejected. A response without Content-Length
            // passes, because the nullable comparison is false.
            if (respuesta.Content.Headers.ContentLength > 20L * 1024 * 1024)
                return ToolResult.Error("La página pesa más de 20 MB.");

            // A missing Content-Type is treated as HTML.
            string tipo = respuesta.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "text/html";

            if (!EsTexto(tipo))
                return ToolResult.Ok(
                    $"{final} es un archivo {tipo} ({respuesta.Content.Headers.ContentLength?.ToString() ?? "?"} bytes), no una página. " +
                    "Si es una imagen o un video para la ayuda, subilo con docs_archivo y esta dirección.");

            string cuerpo = await respuesta.Content.ReadAsStringAsync(tope.Token);

            // XML that is not a sitemap falls through. Types containing "html", such as
            // application/xhtml+xml, reach the HTML path; other XML is returned as raw text.
            if (tipo.Contains("xml"))
            {
                List<string>? sitemap = Sitemap(cuerpo);
                if (sitemap != null)
                    return ToolResult.Ok(
                        $"Sitemap {final}: {sitemap.Count} dirección(es).\n" +
                        string.Join('\n', sitemap.Take(500).Select(p => "- " + p)) +
                        (sitemap.Count > 500 ? $"\n… y {sitemap.Count - 500} más." : ""),
                        new Dictionary<string, object> { ["paginas"] = sitemap.Count });
            }

            if (!tipo.Contains("html"))
                return ToolResult.Ok($"{final} ({tipo}):\n{Recortar(cuerpo, TopeTexto)}");

            var pagina = WebTexto.Leer(cuerpo, final);

            var sb = new StringBuilder();
            sb.AppendLine($"# {pagina.Titulo}");
            sb.AppendLine(final.ToString());
            // The redirect note appears only when the final Uri differs from the requested one.
            if (!final.Equals(uri)) sb.AppendLine($"(redirigió desde {uri})");
            sb.AppendLine();

            // Blank extracted text is replaced by a hint, since the HTML carried no readable
            // content.
            sb.AppendLine(string.IsNullOrWhiteSpace(pagina.Texto)
                ? "La página no trae texto en el HTML (se arma con JavaScript): probá con su sitemap o con la búsqueda web."
                : Recortar(pagina.Texto, TopeTexto));

            if (pagina.Videos.Count > 0)
            {
                sb.AppendLine().AppendLine($"Videos embebidos ({pagina.Videos.Count}):");
                foreach (string v in pagina.Videos.Take(50))
                    sb.AppendLine($"- {v}");
            }

            if (pagina.Imagenes.Count > 0)
            {
                sb.AppendLine().AppendLine($"Imágenes ({pagina.Imagenes.Count}):");
                // Images are capped at 80 and videos at 50. Unlike links, no "and more" line
                // follows them.
                foreach ((string Texto, string Url) img in pagina.Imagenes.Take(80))
                    sb.AppendLine($"- {(img.Texto.Length > 0 ? img.Texto + " · " : "")}{img.Url}");
            }

            if (conEnlaces && pagina.Enlaces.Count > 0)
            {
                sb.AppendLine().AppendLine($"Enlaces del sitio ({pagina.Enlaces.Count}):");
                foreach ((string Texto, string Url) e in pagina.Enlaces.Take(TopeEnlaces))
                    sb.AppendLine($"- {(e.Texto.Length > 0 ? e.Texto + " · " : "")}{e.Url}");
                if (pagina.Enlaces.Count > TopeEnlaces)
                    sb.AppendLine($"… y {pagina.Enlaces.Count - TopeEnlaces} más.");
            }

            // The metadata reports the full counts and text length, not the trimmed amounts shown
            // above.
            return ToolResult.Ok(
                sb.ToString(),
                new Dictionary<string, object>
                {
                    ["url"] = final.ToString(),
                    ["caracteres"] = pagina.Texto.Length,
                    ["enlaces"] = pagina.Enlaces.Count,
                    ["imagenes"] = pagina.Imagenes.Count
                });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This branch runs only when the caller's token is not cancelled, so it catches the
            // 30-second cap firing. A real caller cancellation propagates.
            return ToolResult.Error($"{uri.Host} tardó más de 30 s en responder.");
        }
        catch (HttpRequestException e)
        {
            // Network, DNS and TLS failures reported by HttpClient come back as an error carrying
            // the exception message.
            return ToolResult.Error($"No pude leer {uri}: {e.Message}");
        }
    }

    /// <summary>«sitio.example» → «https://sitio.example».</summary>
    private static string NormalizarUrl(string url)
    {
        string u = (url ?? string.Empty).Trim();
        return u.Length > 0 && !u.Contains("://", StringComparison.Ordinal) ? "https://" + u : u;
    }

    private static bool EsTexto(string tipo) =>
        tipo.StartsWith("text/", StringComparison.Ordinal)
        || tipo.Contains("html") || tipo.Contains("xml") || tipo.Contains("json");

    /// <summary>
    /// The root check uses the local name, so it works with or without the sitemap namespace. Every
    /// `loc` at any depth is collected, so a sitemapindex yields child sitemap URLs, not pages. A
    /// parse error returns null so the caller falls through.
    /// </summary>
    private static List<string>? Sitemap(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            string? raiz = doc.Root?.Name.LocalName;
            if (raiz is not ("urlset" or "sitemapindex"))
                return null;

            return doc.Descendants()
                .Where(e => e.Name.LocalName == "loc")
                .Select(e => e.Value.Trim())
                .Where(v => v.Length > 0)
                .ToList();
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Text of 60005 characters with a cap of 60000 keeps the first 60000 and adds a note saying 5
    /// more characters follow.
    /// </summary>
    private static string Recortar(string texto, int largo) =>
        texto.Length > largo ? texto[..largo] + $"\n… (la página sigue: {texto.Length - largo} caracteres más)." : texto;
}
