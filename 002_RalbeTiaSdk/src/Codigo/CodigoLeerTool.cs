using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Lee un archivo del código del producto. No es leer un resumen: es el archivo, con sus líneas y sus
/// números, tramo a tramo, hasta ver la lógica entera.
///
/// Las líneas van numeradas a propósito, para que se puedan citar por su número.
/// </summary>
public sealed class CodigoLeerTool : IAgentTool
{
    // Cuánto lee por vuelta cuando no le decimos hasta dónde: el agente lee lo que necesita, tramo a tramo.
    private const int TramoPorDefecto = 400;

    // Lo que el modelo recibe por vuelta se acota por tamaño, por caracteres. Si el tramo se corta, el resto se
    // pide desde la línea que sigue.
    private const int TopeCaracteres = 36_000;
    /// <summary>
    /// Longer lines are cut to 600 characters plus " …", so one minified or generated line cannot
    /// fill a whole stretch by itself.
    /// </summary>
    private const int LargoMaxLinea = 600;

    /// <summary>"ruta:línea" o "ruta:desde-hasta", para pedir un pedazo sin numerar las líneas a mano.</summary>
    private static readonly Regex ConLinea = new(@"^(?<ruta>.+?):(?<desde>\d+)(?:-(?<hasta>\d+))?$", RegexOptions.CultureInvariant);

    private readonly ICodigoFuente _codigo;

    public CodigoLeerTool(ICodigoFuente codigo)
    {
        _codigo = codigo;
    }

    /// <summary>
    /// The 40,000 result limit sits above TopeCaracteres, which leaves room for the header line and
    /// the "[sigue: …]" note after a full stretch.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = HerramientasDeCodigo.Leer,
        Description = $"""
            Lee un archivo del código del producto, con las líneas numeradas. Sin cupo: leé todo lo que haga falta
            para entender la lógica entera (el método completo, quién lo llama, qué hace con el resultado), no un
            renglón suelto.

            - ruta: como la devuelven {HerramientasDeCodigo.Grep} o {HerramientasDeCodigo.Archivos}. También acepta
              "ruta:línea" (lee alrededor) o "ruta:desde-hasta".
            - Lee {TramoPorDefecto} líneas desde 'desde' si no decís 'hasta'. Si el archivo sigue, te dice desde dónde
              pedir el próximo tramo.
            - Si no sabés la ruta exacta, buscala con {HerramientasDeCodigo.Archivos}.

            Lo que leés es para entender: el código nunca se muestra, a nadie (tampoco al equipo de Brimetro). Ni
            fragmentos, ni rutas, ni nombres de archivos, clases o métodos, ni en la Evidencia: contá el proceso con
            las palabras del sistema (la pantalla, el comprobante, la tabla y la columna, el valor que mira).
            """,

        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["ruta"] = new JsonObject { ["type"] = "string", ["description"] = "Ruta del archivo (API/Services/Comprobantes/X.cs), o \"ruta:línea\", o \"ruta:desde-hasta\"." },
                ["desde"] = new JsonObject { ["type"] = "integer", ["description"] = "Primera línea a leer (desde 1). Default 1, o alrededor de la línea si vino en la ruta." },
                ["hasta"] = new JsonObject { ["type"] = "integer", ["description"] = $"Última línea a leer. Default desde + {TramoPorDefecto - 1}." }
            },
            ["required"] = new JsonArray("ruta")
        },

        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.codigo.leer",

        Limits = new ToolLimits(MaxResultChars: 40_000, TimeoutSeconds: 30)
    };

    /// <summary>
    /// Only the file name is shown, without folders or a ":line" suffix:
    /// "API/Services/X.cs:120-180" gives "Leyendo X.cs".
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var ruta = ToolArguments.GetString(arguments, "ruta")?.Trim();
        if (!string.IsNullOrEmpty(ruta))
        {
            var match = ConLinea.Match(ruta);
            return "Leyendo " + Path.GetFileName(match.Success ? match.Groups["ruta"].Value : ruta);
        }

        return "Leyendo el código";
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var ruta = ToolArguments.GetString(arguments, "ruta")?.Trim();
        if (string.IsNullOrEmpty(ruta))
        {
            return Task.FromResult(ToolResult.Error("Falta el parámetro 'ruta'."));
        }

        // Read once into a local so every step of this call works on the same copy.
        var codigo = _codigo.Copia;

        // Sin copia del código no se lee, y se dice por qué.
        if (codigo is null)
        {
            return Task.FromResult(ToolResult.Error(_codigo.Estado));
        }

        var desde = ToolArguments.GetInt(arguments, "desde");
        var hasta = ToolArguments.GetInt(arguments, "hasta");
        // The whole text is tried as a path first. The ":line" form is parsed only when that
        // fails, and only if its path part resolves.
        var archivo = codigo.Resolver(ruta);

        // "ruta:línea" o "ruta:desde-hasta".
        if (archivo is null)
        {
            var match = ConLinea.Match(ruta);
            string? indicios;
            if (match.Success && (indicios = codigo.Resolver(match.Groups["ruta"].Value)) is not null)
            {
                archivo = indicios;
                var linea = int.Parse(match.Groups["desde"].Value);
                if (match.Groups["hasta"].Success)
                {
                    // Explicit 'desde' and 'hasta' arguments win over the numbers in the path.
                    desde ??= linea;
                    hasta ??= int.Parse(match.Groups["hasta"].Value);
                }
                else
                {
                    // Una línea suelta: el contexto alrededor, no solo ese renglón. El que cita una línea pide
                    // que le lean el método donde está, no ese renglón aislado.
                    desde ??= Math.Max(1, linea - 60);
                    // A single line reads 60 before and 140 after: line 200 gives 140 to 340, and
                    // line 30 gives 1 to 170.
                    hasta ??= linea + 140;
                }
            }
        }

        if (archivo is null)
        {
            var parecidos = codigo.Parecidos(ruta);

            // Si el nombre se parece a algo que sí existe, se lo decimos.
            var sugerencia = parecidos.Count == 0
                ? "Buscalo con codigo_archivos (por nombre) o codigo_grep (por contenido)."
                : "Puede ser: " + string.Join(", ", parecidos) + ".";
            return Task.FromResult(ToolResult.Error($"No está «{ruta}» en el código ({codigo.Version}). {sugerencia}"));
        }

        string[] todas;
        try
        {
            todas = codigo.Lineas(archivo);
        }
        catch (IOException ex)
        {
            // A file in the listing that cannot be read from disk ends here as an error result.
            return Task.FromResult(ToolResult.Error($"No se pudo leer {archivo}: {ex.Message}"));
        }

        // Zero or negative 'desde' becomes 1. A 'hasta' below the start is raised to it, and the
        // end never passes the file: desde=390 with no 'hasta' on a 500-line file gives 390 to
        // 500.
        var inicio = Math.Max(1, desde ?? 1);
        var final = Math.Min(todas.Length, Math.Max(inicio, hasta ?? (inicio + TramoPorDefecto - 1)));
        // An empty file always ends here, since the start is at least 1 and the file has 0 lines.
        if (inicio > todas.Length)
        {
            return Task.FromResult(ToolResult.Error($"{archivo} tiene {todas.Length} líneas: 'desde' ({inicio}) se pasa."));
        }

        var mensaje = new StringBuilder();
        var leidasHasta = inicio - 1;
        // Numbers are right-aligned to the widest one in the stretch, so a stretch ending at 1234
        // pads to 4 characters.
        var ancho = final.ToString().Length;

        for (var n = inicio; n <= final; n++)
        {
            var linea = todas[n - 1].TrimEnd();
            if (linea.Length > LargoMaxLinea)
            {
                linea = linea[..LargoMaxLinea] + " …";
            }

            // The n > inicio guard always emits the first line, so each call advances at least one
            // line and paging cannot stall.
            if (mensaje.Length + linea.Length > TopeCaracteres && n > inicio)
            {
                break;
            }

            mensaje.Append(n.ToString().PadLeft(ancho)).Append('\t').Append(linea).Append('\n');
            leidasHasta = n;
        }

        var cuerpo = new StringBuilder()
            .Append(archivo).Append(" — líneas ").Append(inicio).Append(" a ").Append(leidasHasta).Append(" de ").Append(todas.Length)
            .Append(" (").Append(codigo.Version).Append(")\n")
            .Append(mensaje);

        // Si quedan líneas, que el próximo tramo se pida por su número y no por adivinarlo.
        if (leidasHasta < todas.Length)
        {
            // "se cortó por tamaño" appears only when the character budget stopped the loop before
            // the requested end.
            cuerpo.Append("[sigue: pedí desde=").Append(leidasHasta + 1).Append(leidasHasta < final ? ", se cortó por tamaño" : string.Empty).Append(']');
        }

        // 'hasta' reports the last line actually sent, not the one asked for.
        return Task.FromResult(ToolResult.Ok(
            cuerpo.ToString().TrimEnd(),
            new Dictionary<string, object?>
            {
                ["ruta"] = archivo,
                ["desde"] = inicio,
                ["hasta"] = leidasHasta,
                ["lineas"] = todas.Length,
                ["version"] = codigo.Version
            }));
    }
}
