/*
 * Builds a zip in memory from the SVG drafts saved for the current chat session, from optional PNG
 * renderings of those drafts, and from an optional LEEME.txt, then stores it through the file
 * store and returns a sabio-view block holding its link. ExecuteAsync drives the work: it cleans
 * the zip name, loads the session's drafts, checks the requested names, and writes entries in
 * order (SVGs, then PNGs, then the readme). Only after that does it read the bytes and save them.
 * The static helpers read loose JSON arguments and accept strings where arrays or integers are
 * expected. Any validation error returns before the save, so nothing is stored.
 */
using System.IO.Compression;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Documentos;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Junta lo dibujado en una charla —el <c>.svg</c> de cada dibujo, los <c>.png</c> que se saquen de los
/// SVG (un icono por plataforma, el recorte que le importa al cliente) y el texto de <c>leeme</c>— en un
/// zip que queda subido y devuelve un bloque <c>sabio-view</c> con el link para bajarlo. El flujo
/// «imagen → SVG → archivos», entregado como lo que el cliente va a usar.
/// </summary>
public sealed class SvgPaqueteTool : IAgentTool
{
    public const string ToolName = "svg_paquete";
    /// <summary>
    /// Upper bound for each PNG side, so width and height must each fall within 1..4096.
    /// </summary>
    const int MaxLado = 4096;

    /// <summary>
    /// The schema requires only "nombre", so every other argument can be absent and falls back to
    /// the helpers' empty or zero defaults.
    /// </summary>
    public SvgPaqueteTool(SvgBorradores borradores, ArchivosSelrovikStore archivos)
    {
        _borradores = borradores;
        _archivos = archivos;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Arma el .zip para bajar con los SVG que guardaste con `svg_dibujar` en esta charla (todos, o los de `archivos`),\r\n"
                + "los PNG que pidas en `png` (cada uno sale de uno de esos SVG, centrado en el tamaño pedido) y el texto de\r\n"
                + "`leeme` como LEEME.txt. Devuelve el bloque `sabio-view` del archivo: copialo tal cual en tu cierre. Llamala una\r\n"
                + "vez, al final, cuando los dibujos ya están iguales al original.",
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Nombre del zip, sin extensión (logos-empresa)." },
                    ["archivos"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "array", ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }, ["description"] = "Los SVG que van, por nombre. Default: todos los de la charla." },
                    ["png"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new System.Text.Json.Nodes.JsonObject
                            {
                                ["de"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "SVG de origen (icono.svg)." },
                                ["nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Nombre del PNG (icono.png)." },
                                ["ancho"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                                ["alto"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                                ["fondo"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "#rrggbb, o vacío para transparente." },
                                ["margen"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer", ["description"] = "Aire alrededor, en píxeles. Default 0." },
                            },
                            ["required"] = new System.Text.Json.Nodes.JsonArray { "de", "nombre", "ancho", "alto" },
                        },
                        ["description"] = "PNG a sacar de los SVG.",
                    },
                    ["leeme"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["description"] = "Texto del LEEME.txt: qué es cada archivo y cómo se usa." },
                },
                ["required"] = new System.Text.Json.Nodes.JsonArray { "nombre" },
            },
            Category = ToolCategory.Local,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 90),
        };
    }

    readonly SvgBorradores _borradores;
    readonly ArchivosSelrovikStore _archivos;

    public ToolDescriptor Descriptor { get; }
    /// <summary>
    /// The label uses the raw name, before Limpiar cleans it.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Armando " + ToolArguments.GetString(arguments, "nombre") + ".zip";

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // El nombre entra a la ruta del archivo en el servidor: sin barras ni puntos raros.
        var nombre = Limpiar(ToolArguments.GetString(arguments, "nombre"));
        if (nombre.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            nombre = nombre[..^4];
        // Cleaning can leave nothing, for example "---", which Limpiar trims to an empty string.
        if (nombre.Length == 0)
            return Task.FromResult(ToolResult.Error("Falta el nombre del zip."));
        // Drafts are scoped by alias, user and session id, so only this chat's drawings are
        // available.
        var todos = _borradores.DeLaCharla(context.Principal.Alias, context.Principal.Usuario, context.Emitter.SessionId);
        if (todos.Count == 0)
            return Task.FromResult(ToolResult.Error("No hay SVG guardados en esta charla: dibujalos antes con `svg_dibujar`."));

        // Null and empty names are dropped, and an empty list means every draft in the chat goes
        // in.
        var pedidos = Lista(arguments, "archivos").Select(a => a.GetString() ?? "").Where(a => a.Length > 0).ToList();
        // Collects every missing name so that one error lists all of them along with the names
        // that do exist.
        var faltan = pedidos.Where(p => Buscar(todos, p) is null).ToList();
        if (faltan.Count > 0)
            return Task.FromResult(ToolResult.Error(
                $"No están {string.Join(", ", faltan)}. Hay: {string.Join(", ", todos.Select(b => b.Nombre))}."));
        // Distinct removes a draft requested twice under two spellings, such as "icono" and
        // "icono.svg", which Buscar resolves to the same draft.
        var archivos = pedidos.Count > 0 ? pedidos.Select(p => Buscar(todos, p)!).Distinct().ToList() : todos;

        // leaveOpen keeps the stream usable after the archive is disposed; the archive finishes
        // writing the zip only on disposal, which is why ToArray comes after the block.
        using var ms = new MemoryStream();
        var incluidos = new List<string>();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var b in archivos)
            {
                // The SVG entry uses the stored draft name as it is, without Limpiar.
                Agregar(zip, b.Nombre, System.Text.Encoding.UTF8.GetBytes(b.Svg));
                incluidos.Add(b.Nombre);
            }
            // Los PNG salen del SVG: el recorte que le importa al cliente, el tamaño que pidan.
            foreach (var p in Lista(arguments, "png"))
            {
                // Each PNG is checked inside the loop, so a bad entry returns an error after
                // earlier entries were written, but still before anything is saved.
                var de = Texto(p, "de");
                var svg = Buscar(todos, de);
                var nombrePng = Limpiar(Texto(p, "nombre"));
                var ancho = Entero(p, "ancho");
                var alto = Entero(p, "alto");
                if (svg is null)
                    return Task.FromResult(ToolResult.Error($"El PNG {nombrePng} sale de «{de}», que no está. Hay: {string.Join(", ", todos.Select(b => b.Nombre))}."));
                // Entero yields 0 for a missing or unparsable size, so a PNG without width or
                // height is rejected here.
                if (nombrePng.Length == 0 || ancho < 1 || ancho > MaxLado || alto < 1 || alto > MaxLado)
                    return Task.FromResult(ToolResult.Error($"Cada PNG lleva nombre, y ancho y alto entre 1 y {MaxLado}."));
                // A name like "icono" becomes "icono.png".
                if (!nombrePng.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) nombrePng += ".png";
                // An empty "fondo" means a transparent background according to the schema, and a
                // missing "margen" reads as 0. The bitmap is disposed at the end of each
                // iteration.
                using var bmp = SvgDibujo.Dibujar(svg.Svg, ancho, alto, SvgDibujo.Color(Texto(p, "fondo")), Entero(p, "margen"));
                Agregar(zip, nombrePng, SvgDibujo.Png(bmp));
                // The dimensions only label the summary, e.g. "icono.png (512×512)"; the list's
                // count also feeds the result metadata.
                incluidos.Add(nombrePng + $" ({ancho}×{alto})");
            }
            var leeme = ToolArguments.GetString(arguments, "leeme");
            // The readme is added only when the text is non-empty.
            if (leeme is not null && leeme.Length > 0)
            {
                // CRLF: este archivo lo van a abrir en Windows.
                Agregar(zip, "LEEME.txt", System.Text.Encoding.UTF8.GetBytes(leeme.Replace("\r\n", "\n").Replace("\n", "\r\n")));
                incluidos.Add("LEEME.txt");
            }
        }

        var datos = ms.ToArray();
        var url = _archivos.Guardar(context.Principal.Alias, context.Principal.Usuario, nombre + ".zip", "application/zip", datos);
        // Size is shown in whole KB with a floor of 1: 500 bytes gives 0, which is raised to 1 KB,
        // and 3000 bytes gives 2 KB.
        var linkJson = JsonSerializer.Serialize(
            new { tipo = "file", nombre = nombre + ".zip", tamaño = $"{incluidos.Count} archivos · {Math.Max(1, datos.Length / 1024)} KB", url });
        // The text wraps the link JSON in a sabio-view fence, and the metadata carries the zip
        // name, the entry count and the byte length.
        return Task.FromResult(ToolResult.Ok(
            $"Paquete listo: {nombre}.zip con {string.Join(", ", incluidos)}. Copiá este bloque tal cual en tu cierre (es el link para bajarlo):\n```sabio-view\n{linkJson}\n```",
            new Dictionary<string, object?> { ["archivo"] = nombre + ".zip", ["archivos"] = incluidos.Count, ["bytes"] = datos.Length }));
    }

    static void Agregar(ZipArchive zip, string nombre, byte[] datos)
    {
        // Each call adds a separate entry, so the caller controls the names and their order.
        var e = zip.CreateEntry(nombre, CompressionLevel.Optimal);
        using var stream = e.Open();
        stream.Write(datos);
    }

    /// <summary>
    /// Trims the name and matches it exactly or with ".svg" appended, ignoring case, and the first
    /// match wins: "Icono " finds "icono.svg".
    /// </summary>
    static SvgBorradores.Borrador? Buscar(IReadOnlyList<SvgBorradores.Borrador> todos, string nombre)
    {
        var limpio = nombre.Trim();
        return todos.FirstOrDefault(b => b.Nombre.Equals(limpio, StringComparison.OrdinalIgnoreCase)
            || b.Nombre.Equals(limpio + ".svg", StringComparison.OrdinalIgnoreCase));
    }

    static IReadOnlyList<JsonElement> Lista(JsonElement arguments, string nombre)
    {
        // Arguments that aren't an object, or a missing property, give an empty list.
        if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty(nombre, out var l))
            return Array.Empty<JsonElement>();
        // Kimi K2.6 a veces manda la lista como un string que es el JSON del array, no como el array.
        if (l.ValueKind == JsonValueKind.String)
        {
            var s = l.GetString();
            if (s is null || s.Length == 0)
                return Array.Empty<JsonElement>();
            try
            {
                using var doc = JsonDocument.Parse(s);
                // Clone detaches the element from the document, which is disposed when the try
                // block ends.
                l = doc.RootElement.Clone();
            }
            catch (JsonException) { return Array.Empty<JsonElement>(); }
        }
        // Any other kind of value, such as a number or an object, also yields an empty list.
        return l.ValueKind == JsonValueKind.Array ? l.EnumerateArray().ToList() : new List<JsonElement>();
    }

    /// <summary>
    /// Returns "" when the property is missing or isn't a string, which callers treat as absent.
    /// </summary>
    static string Texto(JsonElement objeto, string nombre) =>
        objeto.ValueKind == JsonValueKind.Object && objeto.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a numeric string: "512" gives 512, while 12.5 or
    /// "abc" give 0.
    /// </summary>
    static int Entero(JsonElement objeto, string nombre)
    {
        if (objeto.ValueKind != JsonValueKind.Object || !objeto.TryGetProperty(nombre, out var v)) return 0;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n
            : v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s) ? s : 0;
    }

    /// <summary>
    /// Keeps only the file-name part, turns every character that isn't a letter, digit, '-', '.' or
    /// '_' into '-', and trims '-' and '.' from both ends: "../Logo Final!.zip" gives
    /// "Logo-Final-.zip".
    /// </summary>
    static string Limpiar(string nombre) =>
        new string(Path.GetFileName((nombre ?? "").Trim()).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '-').ToArray()).Trim('-', '.');
}
