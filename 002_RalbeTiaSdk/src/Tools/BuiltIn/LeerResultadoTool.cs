using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// El registro <see cref="ToolResultStore"/> en texto. El aviso que da
/// <see cref="ToolOutputFormatter"/> nombra al resultado completo (<c>R1</c>), pero sin
/// esta herramienta el modelo no tenía cómo leerlo: <c>leer_resultado</c> no existía.
/// </summary>
public sealed class LeerResultadoTool : IAgentTool
{
    /// <summary>
    /// Name the assistant calls this tool by; the truncation notice is meant to lead here.
    /// </summary>
    public const string ToolName = "leer_resultado";

    // Si se pidiera todo el resultado guardado, no entraría en ningún turno y quedaría
    // el aviso mintiendo.
    private const int TramoPorDefecto = 12_000;

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Caps both the chunk length and, roughly, the search output. MaxResponseChars leaves 1000
    /// extra characters for the footer.
    /// </summary>
    private const int TramoMaximo = 20_000;
    private const int MaxCoincidencias = 40;

    // El cliente pregunta en su idioma: «qué dice la factura cómo se paga», no un id R3.
    public string DescribeCall(JsonElement arguments)
    {
        var buscar = ToolArguments.GetString(arguments, "buscar");
        return string.IsNullOrEmpty(buscar) ? "Leyendo el resto del resultado" : "Buscando «" + buscar + "» en el resultado";
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var id = ToolArguments.GetString(arguments, "id")?.Trim();
        if (string.IsNullOrEmpty(id))
            return Task.FromResult(ToolResult.Error("Falta `id`: el que dice el aviso del recorte (R1, R2…)."));

        // A missing store is treated the same as an unknown id, because stored results only live
        // for the current turn.
        var contenido = context.Resultados?.Leer(id);
        if (contenido is null)
            return Task.FromResult(ToolResult.Error(
                $"No hay un resultado guardado como {id} en este turno. Los guardados duran el turno: si es de un turno anterior, volvé a consultar."));

        var buscar = ToolArguments.GetString(arguments, "buscar")?.Trim();

        // When buscar is present it wins, and desde and largo are ignored.
        return Task.FromResult(string.IsNullOrEmpty(buscar)
            ? Tramo(id, contenido,
                ToolArguments.GetInt(arguments, "desde"),
                ToolArguments.GetInt(arguments, "largo"))
            : Buscar(id, contenido, buscar));
    }

    private static ToolResult Tramo(string id, string contenido, int? desdePedido, int? largoPedido)
    {
        // desde is clamped to the content length. Asking for exactly the end returns an empty
        // chunk marked as the end of the result. For example, with 30000 characters and desde
        // 12000, the default length covers 12000-24000 and the footer says to continue from 24000.
        var desde = Math.Clamp(desdePedido ?? 0, 0, contenido.Length);
        var largo = Math.Clamp(largoPedido ?? TramoPorDefecto, 1, TramoMaximo);
        var hasta = Math.Min(contenido.Length, desde + largo);

        var trozo = contenido[desde..hasta];

        // El folio de arriba es lo que evita llamarla en bucle: sin saber hasta dónde llegó, el modelo no sabe si ya leyó todo ni cómo seguir
        var cola = hasta < contenido.Length
            ? $"\n\n[{id}: caracteres {desde}-{hasta} de {contenido.Length}; sigue desde {hasta}]"
            : $"\n\n[{id}: caracteres {desde}-{hasta} de {contenido.Length}; fin del resultado]";

        return ToolResult.Ok(trozo + cola);
    }

    private static ToolResult Buscar(string id, string contenido, string buscar)
    {
        // Split on \n only. A trailing \r is trimmed when each line is printed, so CRLF content
        // shows clean lines.
        var lineas = contenido.Split('\n');
        var salida = new StringBuilder();
        var coincidencias = 0;

        // Cada coincidencia va con una línea de margen a cada lado: el dato útil puede estar
        // en la de al lado.
        var hasta = -1;
        // hasta holds the last line index already printed, so overlapping margins are printed
        // once. Matches at 4 and 5 print lines 3..6 a single time.
        for (var i = 0; i < lineas.Length && coincidencias < MaxCoincidencias; i++)
        {
            if (!lineas[i].Contains(buscar, StringComparison.OrdinalIgnoreCase))
                continue;

            coincidencias++;
            for (var j = Math.Max(0, i - 1); j <= Math.Min(lineas.Length - 1, i + 1); j++)
            {
                if (j <= hasta)
                    continue;
                // El salto es real: entre este tramo y el anterior hay líneas que no se
                // muestran. Sin la marca el texto parecía continuo.
                if (hasta >= 0 && j > hasta + 1)
                    salida.AppendLine("…");

                // La línea queda con su número.
                salida.Append(j + 1).Append(": ").AppendLine(lineas[j].TrimEnd('\r'));
                hasta = j;
            }

            // The size check runs after a whole match block, so the output can exceed TramoMaximo
            // by up to one block.
            if (salida.Length > TramoMaximo)
                break;
        }

        if (coincidencias == 0)
            return ToolResult.Ok($"[{id}: «{buscar}» no aparece en las {lineas.Length} líneas del resultado]");

        // The notice appears both when the match count cap and when the size cap stopped the loop,
        // and it reports how many matches were shown.
        var tope = coincidencias >= MaxCoincidencias || salida.Length > TramoMaximo
            ? $" (se muestran las primeras {coincidencias}: afiná la búsqueda para ver otras)"
            : string.Empty;

        return ToolResult.Ok($"[{id}: {coincidencias} coincidencias de «{buscar}» en {lineas.Length} líneas{tope}]\n{salida}");
    }

    public LeerResultadoTool()
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Lee un resultado largo de otra herramienta que quedó guardado entero en este turno (el aviso del recorte\r\n" +
                "dice su id, R1, R2…). Con `desde` y `largo` trae un tramo; con `buscar` trae las líneas que contienen ese\r\n" +
                "texto, con su número de línea. Usala en vez de repetir la consulta original cuando necesitás lo que no se\r\n" +
                "mostró.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["id"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Id del resultado guardado (R1, R2…)."
                    },
                    ["desde"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Carácter desde el que leer. 0 = el principio."
                    },
                    ["largo"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = $"Caracteres a leer (hasta {TramoMaximo})."
                    },
                    ["buscar"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Texto a buscar adentro, sin distinguir mayúsculas. Si viene, se ignoran desde y largo."
                    }
                },
                ["required"] = new JsonArray("id")
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.usar",
            Limits = new ToolLimits(
                MaxResultChars: TramoMaximo + 1000,
                TimeoutSeconds: 5)
        };
    }
}
