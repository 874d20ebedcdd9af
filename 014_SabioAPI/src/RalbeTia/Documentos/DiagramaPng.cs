namespace SabioAPI.RalbeTia.Documentos;

using System.Text;
using System.Text.RegularExpressions;

using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;

using SkiaSharp;

using Svg.Skia;

/// <summary>Los diagramas (bloques <c>mermaid</c>) pasados a PNG en proceso. El
/// renderizador es el módulo <c>RalbeTia/Documentos/pele.js</c>, corrido sobre Jint;
/// el SVG que devuelve se pasa a PNG con Svg.Skia.
/// <list type="bullet">
///   <item>Los flujos y los estados llevan al final las clases del documento
///   (<see cref="ConClases"/>).</item>
///   <item>Las <c>var(--x, defecto)</c> y las custom properties del estilo del SVG se
///   sustituyen antes de pasar a PNG (<see cref="Resolver"/>).</item>
///   <item>El radio que queda en el estilo (<c>rx:Npx</c>) pasa a atributos.</item>
/// </list></summary>
public static class DiagramaPng
{
    /// <summary>
    /// One shared Jint engine is not safe to use from several threads at once; Candado serializes
    /// both loading it and every render.
    /// </summary>
    private static readonly object Candado = new();
    private static Engine? _motor;
    private static JsValue? _render;

    /// <summary>Dos veces el CSS: el SVG se pinta al doble de su tamaño natural.</summary>
    private const float Escala = 2;

    /// <summary>Lo que mide un CSS en puntos de la hoja.</summary>
    private const float PuntosPorPixel = 0.75f;

    /// <summary>Ancho útil de una hoja A4, en puntos.</summary>
    public const float AnchoA4Pt = 482f;

    /// <summary>El diagrama en PNG, su tamaño en píxeles y su ancho en puntos. Si falla con
    /// las clases del documento se lo dibuja sin ellas, para que el error sea el del
    /// diagrama tal como vino. Un flujo de izquierda a derecha que ocupa poco de la hoja
    /// se prueba de arriba abajo y se queda el que mejor entra.</summary>
    public static (byte[] Png, int Ancho, int Alto, float Puntos) Dibujar(string mermaid, float anchoHojaPt)
    {
        string fuente = mermaid.Trim();
        string fuenteConTonos = ConClases(fuente);
        string Svg;
        float AnchoPx, AltoPx;
        try
        {
            (Svg, AnchoPx, AltoPx) = Dibujado(fuenteConTonos);
        }
        catch (InvalidOperationException) when (fuenteConTonos != fuente)
        {
            // When the render fails with the document's classes appended, it is retried without
            // them. If that retry also fails, its exception (the diagram's own error, as it came
            // in) escapes. If the retry succeeds, the diagram is drawn without the classes.
            (Svg, AnchoPx, AltoPx) = Dibujado(fuente);
            fuenteConTonos = fuente;
        }

        // Only a left-to-right or right-to-left flowchart that fits less than 80% of the page is
        // tried top-down. The alternative replaces only the first direction header and is kept
        // only if it fits strictly better.
        if (EnLaHoja(AnchoPx, AltoPx, anchoHojaPt) < UmbralReacomodo
            && DeIzquierdaADerecha.IsMatch(fuenteConTonos))
        {
            (string Alternativo, float AnchoAlt, float AltoAlt) =
                Dibujado(DeIzquierdaADerecha.Replace(fuenteConTonos, "${1}TD", 1));
            if (EnLaHoja(AnchoAlt, AltoAlt, anchoHojaPt) > EnLaHoja(AnchoPx, AltoPx, anchoHojaPt))
            {
                (Svg, AnchoPx, AltoPx) = (Alternativo, AnchoAlt, AltoAlt);
            }
        }

        (byte[] Png, int Ancho, int Alto) = APng(Resolver(Svg), AnchoPx, AltoPx);
        // The width in points comes from CSS pixels at 0.75; e.g. 600 px gives 450 pt, within
        // AnchoA4Pt (482).
        return (Png, Ancho, Alto, AnchoPx * PuntosPorPixel);
    }

    /// <summary>El diagrama a SVG con el módulo sobre Jint. Un error de JavaScript vuelve
    /// como <see cref="InvalidOperationException"/> con el mensaje resumido.</summary>
    private static (string Svg, float Ancho, float Alto) Dibujado(string texto)
    {
        lock (Candado)
        {
            (Engine motor, JsValue render) = Cargar();
            try
            {
                // The options are rebuilt inside the engine on every call; Letra holds single
                // quotes but no double quotes, so it can be embedded between double quotes.
                var opciones = motor.Evaluate(
                    "({ fontFamily: \"" + Letra + "\", fontSize: 14, responsive: false, " +
                    "padding: 16, links: false, images: false, " +
                    "config: { sequence: { mirrorActors: false } } })");
                var resultado = motor.Invoke(render, texto, opciones).AsObject();
                return (resultado.Get("svg").AsString(), (float)resultado.Get("width").AsNumber(),
                    (float)resultado.Get("height").AsNumber());
            }
            catch (JavaScriptException e)
            {
                // A JavaScript error is turned into InvalidOperationException, which is the only
                // type Dibujar's retry catches.
                throw new InvalidOperationException(Error(e.Error.IsObject()
                    ? e.Error.AsObject().Get("message").ToString() : e.Message));
            }
        }
    }

    /// <summary>El mensaje al corte: la primera línea y la última, sin las líneas que son
    /// solo marcas.</summary>
    private static string Error(string mensaje)
    {
        // Lines made only of '-' and '^' (the caret markers under a parse error) are discarded
        // before the first and last lines are taken.
        var lineas = mensaje.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0
            && l.Trim("-^".ToCharArray()).Length > 0).ToList();
        return lineas.Count > 1 ? lineas[0] + " " + lineas[^1] : mensaje.Trim();
    }

    /// <summary>Por debajo de esta porción de la hoja, un flujo de izquierda a derecha se
    /// prueba de arriba abajo.</summary>
    private const float UmbralReacomodo = 0.8f;

    /// <summary>Cuánto entra del diagrama en la hoja: el ancho, sin pasarse del alto.</summary>
    private static float EnLaHoja(float ancho, float alto, float anchoHojaPt) =>
        Math.Min(1f, anchoHojaPt / Math.Max(1f, Math.Max(ancho, alto) * PuntosPorPixel));

    private static (Engine Motor, JsValue Render) Cargar()
    {
        // Loaded once and kept: later calls reuse the engine and the module's render function. The
        // caller must hold Candado.
        if (_motor is not null && _render is not null)
        {
            return (_motor, _render);
        }

        // Each render is bounded to 20 seconds and 4000 levels of recursion, so a pathological
        // diagram fails instead of blocking the lock indefinitely.
        var motor = new Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(20)).LimitRecursion(4000));
        motor.Modules.Add("pele", File.ReadAllText(RutaPele));
        var render = motor.Modules.Import("pele").Get("render");
        _motor = motor;
        _render = render;
        return (motor, render);
    }

    /// <summary>Los flujos y los diagramas de estado llevan al final las clases del
    /// documento (<see cref="AceptaClases" />); los demás quedan como vienen.</summary>
    private static string ConClases(string texto) =>
        AceptaClases.IsMatch(SinEncabezado(texto))
            ? texto + '\n' + ClasesDelDocumento
            : texto;

    /// <summary>La primera línea con contenido, sin el encabezado de metadatos entre tres
    /// guiones solos ni los comentarios (<c>%%</c>).</summary>
    private static string SinEncabezado(string texto)
    {
        var lineas = texto.Split('\n').Select(l => l.Trim()).ToList();
        // A front matter that starts with --- but never closes is left as it is, so its first line
        // "---" is what gets examined.
        if (lineas.Count > 0 && lineas[0] == "---")
        {
            int cierre = lineas.IndexOf("---", 1);
            lineas = cierre > 0 ? lineas.Skip(cierre + 1).ToList() : lineas;
        }

        return lineas.FirstOrDefault(l => l.Length > 0 && !l.StartsWith("%%", StringComparison.Ordinal))
            ?? string.Empty;
    }

    private static readonly Dictionary<string, string> Tema = new(StringComparer.Ordinal)
    {
        ["--pele-bg"] = "#ffffff",
        ["--pele-fg"] = "#1F2937",
        ["--pele-muted"] = "#6B7280",
        ["--pele-line"] = "#9aa3af",
        ["--pele-surface"] = "#F8FAFC",
        ["--pele-surface-alt"] = "#F2F5F9",
        ["--pele-border"] = "#cbd2db",
        ["--pele-accent"] = "#1F3A5F",
        ["--pele-critical"] = "#B91C1C",
        ["--pele-error"] = "#B91C1C",
        ["--pele-radius"] = "8px",
        ["--pele-font"] = Letra,
        ["--pele-font-mono"] = "Courier New",
        ["--pele-title-weight"] = "600",
        ["--pele-heading-weight"] = "600",
        ["--pele-bold-weight"] = "600",
        ["--pele-series-1"] = "#2a78d6",
        ["--pele-series-2"] = "#eb6834",
        ["--pele-series-3"] = "#1baf7a",
        ["--pele-series-4"] = "#eda100",
        ["--pele-series-5"] = "#e87ba4",
        ["--pele-series-6"] = "#008300",
        ["--pele-series-7"] = "#4a3aa7",
        ["--pele-series-8"] = "#e34948",
    };

    private const string Letra = "Arial, Helvetica, 'Liberation Sans', 'DejaVu Sans', sans-serif";

    private static string RutaPele =>
        Path.Combine(AppContext.BaseDirectory, "RalbeTia", "Documentos", "pele.js");

    /// <summary>Un <c>flowchart</c> o <c>graph</c> de izquierda a derecha o al revés.</summary>
    private static readonly Regex DeIzquierdaADerecha = new(
        @"^(\s*(?:flowchart|graph)\s+)(?:LR|RL)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>Los tipos de diagrama que reciben las clases del documento.</summary>
    private static readonly Regex AceptaClases = new(
        @"^\s*(flowchart|graph|stateDiagram)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>Un <c>var(--x)</c> o <c>var(--x, defecto)</c>, con a lo sumo un par de
    /// paréntesis en el defecto.</summary>
    private static readonly Regex Variable = new(
        @"var\((--[\w-]+)(?:\s*,\s*([^()]*(?:\([^()]*\))?[^()]*))?\)", RegexOptions.CultureInvariant);

    /// <summary>Una custom property declarada en un estilo.</summary>
    private static readonly Regex Propia = new(@"(--[\w-]+)\s*:\s*([^;""]+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// These classes use the same colors as the series and accent entries of Tema, so diagrams that
    /// use c1..c8 match the theme.
    /// </summary>
    private static readonly string ClasesDelDocumento = string.Join('\n', new[]
    {
        Clase("clave", "1F3A5F"),
        Clase("ok", "15803D"),
        Clase("alerta", "B45309"),
        Clase("error", "B91C1C"),
        Clase("info", "2563EB"),
        "classDef apagado fill:#f3f4f6,stroke:#cbd2db,color:#6b7280,stroke-dasharray:4 3",
        Clase("c1", "2a78d6"), Clase("c2", "eb6834"),
        Clase("c3", "1baf7a"), Clase("c4", "eda100"),
        Clase("c5", "e87ba4"), Clase("c6", "008300"),
        Clase("c7", "4a3aa7"), Clase("c8", "e34948"),
    });

    private static string Clase(string nombre, string color) =>
        $"classDef {nombre} fill:{Mezcla(color, 0.14)},stroke:#{color},stroke-width:1.5px";

    /// <summary>El color mezclado con el blanco en la proporción dada, canal por
    /// canal.</summary>
    private static string Mezcla(string color, double proporcion)
    {
        int c = Convert.ToInt32(color, 16);
        // Each channel moves toward white: 255 − (255 − v)·p. With p = 0.14 and v = 0x1F (31): 255
        // − 224·0.14 = 223.64, which rounds to 224 (e0).
        int Canal(int desplazamiento) => (int)Math.Round(255 - ((255 - ((c >> desplazamiento) & 255)) * proporcion));
        return $"#{Canal(16):x2}{Canal(8):x2}{Canal(0):x2}";
    }

    /// <summary>Las <c>var(..., defecto)</c> del SVG sustituidas por su valor: el del tema,
    /// el de las custom properties del estilo del propio <c>svg</c> o, si no hay, el
    /// defecto. Después el radio del estilo pasa a atributos.</summary>
    private static string Resolver(string svg)
    {
        // Theme values win: TryAdd does not overwrite them with the custom properties declared in
        // the svg's own style.
        var valores = new Dictionary<string, string>(Tema, StringComparer.Ordinal);
        var estilo = Regex.Match(svg, "<svg[^>]*\\sstyle=\"([^\"]*)\"");
        if (estilo.Success)
        {
            foreach (Match p in Propia.Matches(estilo.Groups[1].Value))
            {
                valores.TryAdd(p.Groups[1].Value, p.Groups[2].Value.Trim());
            }
        }

        string Valor(string nombre, string? defecto, int profundidad)
        {
            // The depth cap cuts off cycles between variables that refer to each other; past 8
            // levels the default is used, or an empty string if there is none.
            if (profundidad > 8)
            {
                return defecto ?? string.Empty;
            }

            string bruto = valores.TryGetValue(nombre, out string? guardado) ? guardado : defecto ?? string.Empty;
            return Variable.Replace(bruto, m => Valor(m.Groups[1].Value,
                m.Groups[2].Success ? m.Groups[2].Value.Trim() : null, profundidad + 1));
        }

        string sinVar = svg;
        // Up to four passes, because a default's nested parentheses beyond one level are not
        // captured in a single pass.
        for (int i = 0; i < 4 && sinVar.Contains("var(", StringComparison.Ordinal); i++)
        {
            sinVar = Variable.Replace(sinVar, m => Valor(
                m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value.Trim() : null, 0));
        }

        /* El radio que queda en el estilo (rx:Npx) pasa a los atributos rx y ry */
        return RadioEnEstilo.Replace(sinVar, m => $"rx=\"{m.Groups[1].Value}\" ry=\"{m.Groups[1].Value}\"");
    }

    /// <summary>El SVG a PNG sobre blanco, a <see cref="Escala"/> veces su tamaño.</summary>
    private static (byte[] Png, int Ancho, int Alto) APng(string svg, float ancho, float alto)
    {
        using var dibujo = new SKSvg();
        using (var flujo = new MemoryStream(Encoding.UTF8.GetBytes(svg)))
        {
            dibujo.Load(flujo);
        }

        var imagen = dibujo.Picture ?? throw new InvalidOperationException("el diagrama no se pudo pasar a imagen");
        // Rounded up and at least 1 pixel, so a zero or fractional size still gives a valid
        // bitmap; the canvas is scaled by the same factor, so the picture fills it.
        int anchoPx = Math.Max(1, (int)Math.Ceiling(ancho * Escala));
        int altoPx = Math.Max(1, (int)Math.Ceiling(alto * Escala));
        using var mapa = new SKBitmap(anchoPx, altoPx, false);
        using (var lienzo = new SKCanvas(mapa))
        {
            // Filled with white first so transparent areas do not come out black or transparent in
            // the document.
            lienzo.Clear(SKColors.White);
            lienzo.Scale(Escala);
            lienzo.DrawPicture(imagen);
        }

        using var foto = SKImage.FromBitmap(mapa);
        using var datos = foto.Encode(SKEncodedImageFormat.Png, 100);
        return (datos.ToArray(), anchoPx, altoPx);
    }

    private static readonly Regex RadioEnEstilo = new(@"style=""rx:\s*([\d.]+)px""",
        RegexOptions.CultureInvariant);
}
