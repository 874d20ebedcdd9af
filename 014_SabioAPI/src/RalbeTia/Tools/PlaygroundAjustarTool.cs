/*
 * An agent tool that lets a model either read a report on how a Playground demo is set up or apply
 * a list of typed changes to it. The constructor builds the descriptor once: a long description
 * the model reads, and a flat JSON schema that covers the fields of every change type.
 * `DescribeCall` produces a status label for the call. `ExecuteAsync` checks access, then either
 * asks `PlaygroundAjustes` for the report or turns the `cambios` argument into DTOs through
 * `Cambios` and the `Leer*` helpers. It hands those DTOs to `AplicarAsync` and turns what was done
 * and what failed into one bulleted text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Mira y cambia la configuración de una demo del Playground: la radiografía de cómo está
/// o una lista de cambios que se aplican al momento, sin SQL.
/// Lo que no es configuración de la demo no entra acá: se deriva al desarrollador.
/// </summary>
public sealed class PlaygroundAjustarTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor's `Name`, the identifier the agent calls the tool by.
    /// </summary>
    public const string ToolName = "playground_ajustar";

    /// <summary>
    /// Does the real work for both actions: builds the report and applies the changes.
    /// </summary>
    private readonly PlaygroundAjustes _ajustes;
    /// <summary>
    /// Read only in `DescribeCall`, to turn what the model typed into the demo's alias for the
    /// label.
    /// </summary>
    private readonly IPlaygroundService _playground;
    /// <summary>
    /// Read only by the access check at the start of `ExecuteAsync`.
    /// </summary>
    private readonly IConfiguration _configuracion;

    public PlaygroundAjustarTool(
        PlaygroundAjustes ajustes,
        IPlaygroundService playground,
        IConfiguration configuracion)
    {
        _ajustes = ajustes;
        _playground = playground;
        _configuracion = configuracion;

        // The schema's properties are the union of every change type's fields, and only `tipo` is
        // required, so it does not tie a field to a type. Checking that a change carries what it
        // needs is left to `PlaygroundAjustes`. The `tipo` enum is built from
        // `PlaygroundAjustes.Tipos`, so a type added there appears in the schema without editing
        // this list, but the description text still has to be updated by hand. Results are capped
        // at 8000 characters and the call gets 180 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Mira y cambia la configuración de una demo con cambios ya programados (segundos, sin SQL).\r\n" +
                "`accion`:\r\n" +
                "- `radiografia`: cómo está: la tienda (prendida o no, qué genera el pedido, cómo ve el stock\r\n" +
                "  cada uno y a qué vuelve si está oculto, vendedores con clave web, quién tiene el login de\r\n" +
                "  vendedor y de cliente de las demos, límites de crédito, color), flujos reales con códigos y\r\n" +
                "  usos, qué mueve stock y cuánto trae. Una vez, y no investigues por otro lado lo que ya dice.\r\n" +
                "  Para un cambio que no depende de cómo está (apagar la tienda, sacar el límite), andá directo\r\n" +
                "  a `aplicar`.\r\n" +
                "- `aplicar` con `cambios` (en orden; uno que falla no frena a los otros):\r\n" +
                "  - {\"tipo\":\"flujo\",\"pasos\":[\"PEW\",\"FAC\",\"REM\"]}: cada comprobante va al siguiente; el primero deja\r\n" +
                "    de ir a otros. `exclusivo: true` hace lo mismo con los del medio. Códigos o nombres.\r\n" +
                "  - {\"tipo\":\"tramo\",\"de\":\"FAC\",\"a\":\"REM\",\"quitar\":true}: saca (o agrega) un tramo de la regla.\r\n" +
                "    \"pedido web y factura, sin remito\" = flujo PEW→FAC y quitar FAC→REM si estaba.\r\n" +
                "  - {\"tipo\":\"stock\",\"mueve\":[\"REM\"],\"no_mueve\":[\"FAC\"]}: quién mueve el stock.\r\n" +
                "  - {\"tipo\":\"copiar_comprobante\",\"codigo\":\"PED\",\"nuevo\":\"PEW\",\"descripcion\":\"Pedido Web\"}: crea un\r\n" +
                "    tipo que falta copiando uno parecido de la demo.\r\n" +
                "  - {\"tipo\":\"tienda\",\"activa\":false}: apaga (o prende) la tienda B2B (el menú web de clientes y vendedores).\r\n" +
                "  - {\"tipo\":\"tienda_pedido\",\"codigo\":\"PEW\"}: qué comprobante genera el pedido de la tienda.\r\n" +
                "  - {\"tipo\":\"tienda_stock\",\"valor\":\"semaforo\",\"quien\":\"cliente\"}: cómo ve el stock en la tienda el\r\n" +
                "    cliente o el vendedor (`quien`: cliente, vendedor o ambos): cantidad, semaforo o no. \"El vendedor\r\n" +
                "    ve cantidades y el cliente el semáforo\" = dos cambios. `no` sin `quien` o con `ambos` oculta el\r\n" +
                "    stock para los dos; `no` con un solo `quien` se lo oculta sólo a ese, sin tocar al otro. El que lo tiene\r\n" +
                "    oculto no ve nada de stock y sus pedidos se graban sin control de stock. Cantidad\r\n" +
                "    o semáforo sin `quien` es para el cliente. \"Volvelo como estaba\": lo que dice la radiografía (o\r\n" +
                "    el resultado de cuando se ocultó), un cambio por cada uno.\r\n" +
                "  - {\"tipo\":\"tienda_vendedores\",\"activa\":false}: la tienda sin vendedores (ningún vendedor entra al\r\n" +
                "    portal de vendedor: tienda, cartera, cobranzas; siguen en el sistema con sus carteras).\r\n" +
                "    \"Inhabilitar / sacar los vendedores de la B2B\" es esto, no deshabilitar a uno. `activa: true` los\r\n" +
                "    vuelve a sumar (el de la demo entra; los demás necesitan que se les dé la clave web).\r\n" +
                "  - {\"tipo\":\"credito\",\"valor\":\"auto\"}: límites de crédito de los clientes, para mostrar el disponible\r\n" +
                "    en el carrito de la tienda (prende el resumen financiero del carrito). `valor`: un monto, \"auto\"\r\n" +
                "    (escalones según cuánto compra cada uno) o 0 = SIN límite (\"sacales el límite\": nada los frena por\r\n" +
                "    crédito; nunca un monto gigante); `codigo`: un cliente (número, nombre o \"tienda\" = el de la\r\n" +
                "    tienda); sin `codigo`, todos.\r\n" +
                "  - {\"tipo\":\"parametro\",\"codigo\":\"PEDIDO-B2B\",\"parametro\":\"OcultarCamposDetallePrecio\",\"valor\":\"LISTA;SINIVA\"}: un\r\n" +
                "    parámetro de un caso de uso (código, fórmula o nombre; con punto, de un componente).\r\n" +
                "  - {\"tipo\":\"modulo\",\"nombre\":\"Logística\",\"activa\":false}: oculta (o muestra) una rama del menú.\r\n" +
                "  - {\"tipo\":\"fechas_al_dia\"}: corre los movimientos para que el último sea de ayer.\r\n" +
                "  - {\"tipo\":\"config\",\"clave\":\"Funciones.Selrovik\",\"valor\":\"false\"}: la empresa de la demo en el\r\n" +
                "    appsettings (la de la API que la sirve, y esta): una función (Funciones.Selrovik, Funciones.Agenda,\r\n" +
                "    Funciones.Tableros…), ColorMarca o Nombre. \"Que no tengan Selrovik\" es esto. La conexión no.\r\n" +
                "  - {\"tipo\":\"config_ia\",\"clave\":\"Agents.Modelos.Agente\",\"valor\":\"…\"}: su sección de IA en el\r\n" +
                "    sabioai-appsettings (modelos, presupuestos, TicketsASabio). Las claves de los proveedores no.\r\n" +
                "  - {\"tipo\":\"config_front\",\"clave\":\"enableVendedor\",\"valor\":\"true\"}: el config.json del portal de\r\n" +
                "    demos (vale para todas las demos).\r\n" +
                "  - {\"tipo\":\"cache\"}: vacía lo que las APIs tienen en memoria de la demo (configuración, permisos,\r\n" +
                "    menú, listas), como un reinicio. Después de cambiar datos o config, si la pantalla sigue\r\n" +
                "    mostrando lo viejo. No hace falta reiniciar nada.\r\n" +
                "Se aplica al momento (es una demo, no hay tarjeta): el texto que devuelve `aplicar` es la\r\n" +
                "verificación, no hace falta otra radiografía. La regla de comprobantes es por tipo: un tramo\r\n" +
                "desde FAC vale para todas las facturas (el resultado lo avisa). El color de la tienda o del\r\n" +
                "portal de la demo no está acá: `playground_responder` con `demo.color` (#hex). Lo demás que no\r\n" +
                "está acá se hace con las herramientas de configuración en la demo (`playground_en_demo`); lo que\r\n" +
                "no es configuración, se deriva al desarrollador.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["demo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Alias o nombre de la demo (`drogupat`, \"Droguería Patagonia\")."
                    },
                    ["accion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("radiografia", "aplicar")
                    },
                    ["cambios"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Para aplicar: los cambios, cada uno con `tipo` y sus datos.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["tipo"] = new JsonObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JsonArray(PlaygroundAjustes.Tipos
                                        .Select(t => (JsonNode)t).ToArray())
                                },
                                ["pasos"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                                ["exclusivo"] = new JsonObject { ["type"] = "boolean" },
                                ["de"] = new JsonObject { ["type"] = "string" },
                                ["a"] = new JsonObject { ["type"] = "string" },
                                ["quitar"] = new JsonObject { ["type"] = "boolean" },
                                ["mueve"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                                ["no_mueve"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                                ["codigo"] = new JsonObject { ["type"] = "string" },
                                ["nuevo"] = new JsonObject { ["type"] = "string" },
                                ["descripcion"] = new JsonObject { ["type"] = "string" },
                                ["quien"] = new JsonObject { ["type"] = "string", ["description"] = "tienda_stock: cliente, vendedor o ambos." },
                                ["parametro"] = new JsonObject { ["type"] = "string", ["description"] = "parametro: el nombre del parámetro." },
                                ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "modulo: la rama del menú." },
                                ["clave"] = new JsonObject { ["type"] = "string", ["description"] = "config, config_ia, config_front: qué se cambia (Funciones.Selrovik, ColorMarca, Agents.Modelos.Agente, enableVendedor…)." },
                                ["valor"] = new JsonObject { ["type"] = "string" },
                                ["activa"] = new JsonObject { ["type"] = "boolean" }
                            },
                            ["required"] = new JsonArray("tipo")
                        }
                    }
                },
                ["required"] = new JsonArray("demo", "accion")
            },
            Category = ToolCategory.Sandbox,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 180)
        };
    }

    /// <summary>
    /// Get-only and assigned only in the constructor, so every call sees the same descriptor.
    /// </summary>
    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Builds a one-line label for the call without running it. It resolves the demo the same way
    /// the tool does, so the label shows the alias when the demo is found.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        string demo = ToolArguments.GetString(arguments, "demo");
        // Only the first tuple item, the demo's configuration, is used. When it is null the label
        // falls back to the text the model sent, which may itself be null.
        var config = PlaygroundResolverDemo.Resolver(_playground, demo).Item1;
        string etiqueta = config?.Alias ?? demo;
        // The wording matches the branch in `ExecuteAsync`: only the exact value "aplicar" counts
        // as a change, and anything else is described as looking.
        return ToolArguments.GetString(arguments, "accion") == "aplicar"
            ? "Ajustando la demo " + etiqueta
            : "Mirando cómo está la demo " + etiqueta;
    }

    /// <summary>
    /// Returns either the report text or the result of applying changes. An empty change list is
    /// reported as an error before anything is applied.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The access check runs before any argument is read. A non-null result is the refusal,
        // returned as it is.
        ToolResult? negado = PlaygroundToolBase.SinAcceso(_configuracion, context);
        if (negado is not null) return negado;

        // A missing demo becomes an empty string, and `PlaygroundAjustes` decides what that means.
        string demo = ToolArguments.GetString(arguments, "demo") ?? "";

        // Any value other than exactly "aplicar", including a missing, misspelled or differently
        // cased `accion`, falls through to the report. That makes the report the default action.
        if (ToolArguments.GetString(arguments, "accion") != "aplicar")
        {
            string radiografia = await _ajustes.RadiografiaAsync(demo, cancellationToken);
            return ToolResult.Ok(radiografia);
        }

        // The list comes back empty when `cambios` is missing, is a string that fails to parse, is
        // not an array, or holds no objects. All of these give the same "missing changes" error.
        // An object without `tipo` still counts here, with an empty type.
        List<PlaygroundAjusteDTO> cambios = Cambios(arguments);
        if (cambios.Count == 0)
            return ToolResult.Error("Faltan los `cambios` (cada uno con `tipo`).");

        PlaygroundAjustesResultDTO resultado = await _ajustes.AplicarAsync(demo, cambios, cancellationToken);
        StringBuilder sb = new();
        // Successes are listed first and failures after them, each failure prefixed "- NO: ", one
        // per line. The model reads this list as the check on what happened.
        foreach (string linea in resultado.Hecho) sb.Append("- ").Append(linea).Append('\n');
        foreach (string error in resultado.Errores) sb.Append("- NO: ").Append(error).Append('\n');

        // The result counts as an error only when nothing was done and `Success` is false. For
        // example, 3 changes with 1 done and 2 failed return Ok, and the text still shows the 2
        // failures.
        return resultado.Hecho.Count > 0 || resultado.Success
            ? ToolResult.Ok(sb.ToString())
            : ToolResult.Error(sb.ToString());
    }

    /// <summary>
    /// Los cambios vienen como JSON (arreglo o texto con JSON). Si el modelo los manda como una
    /// cadena, se intenta leer de nuevo como JSON.
    /// </summary>
    private static List<PlaygroundAjusteDTO> Cambios(JsonElement arguments)
    {
        // A non-object argument root or a missing `cambios` property yields an empty list instead
        // of an exception.
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty("cambios", out JsonElement lista))
            return new List<PlaygroundAjusteDTO>();

        // Handles `cambios` sent as a JSON string. A null string is treated as "[]", which gives
        // an empty list, and a string that is not valid JSON also gives an empty list rather than
        // throwing.
        if (lista.ValueKind == JsonValueKind.String)
        {
            try { lista = JsonDocument.Parse(lista.GetString() ?? "[]").RootElement; }
            catch (JsonException) { return new List<PlaygroundAjusteDTO>(); }
        }
        // Checked after the possible re-parse, so a string holding a single object, not an array,
        // is also rejected here.
        if (lista.ValueKind != JsonValueKind.Array)
            return new List<PlaygroundAjusteDTO>();

        // Array items that are not objects are dropped silently. The two boolean flags default to
        // false, while `Activa` stays null when absent, so the receiver can tell "not given" from
        // false. `Clave` is one DTO field shared by several change types. It takes the first of
        // `quien`, `parametro`, `nombre`, `clave` that reads as text. For example,
        // {"quien":"cliente","clave":"x"} gives `Clave` = "cliente".
        return lista.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => new PlaygroundAjusteDTO
            {
                Tipo = LeerTexto(e, "tipo") ?? "",
                Pasos = LeerLista(e, "pasos"),
                Exclusivo = LeerBooleano(e, "exclusivo") ?? false,
                De = LeerTexto(e, "de"),
                A = LeerTexto(e, "a"),
                Quitar = LeerBooleano(e, "quitar") ?? false,
                Mueve = LeerLista(e, "mueve"),
                NoMueve = LeerLista(e, "no_mueve"),
                Codigo = LeerTexto(e, "codigo"),
                Nuevo = LeerTexto(e, "nuevo"),
                Descripcion = LeerTexto(e, "descripcion"),
                Clave = LeerTexto(e, "quien") ?? LeerTexto(e, "parametro") ?? LeerTexto(e, "nombre") ?? LeerTexto(e, "clave"),
                Valor = LeerTexto(e, "valor"),
                Activa = LeerBooleano(e, "activa")
            })
            .ToList();
    }

    /// <summary>
    /// Always returns a list and never null. A missing property or a value that is neither an array
    /// nor a string gives an empty list.
    /// </summary>
    internal static List<string> LeerLista(JsonElement e, string nombre)
    {
        if (!e.TryGetProperty(nombre, out JsonElement v))
            return new List<string>();
        // A single string is split on comma, '>' or ';', with each piece trimmed and empty pieces
        // dropped. For example, "PEW > FAC, REM" becomes ["PEW","FAC","REM"], so a flow written as
        // arrows still yields steps.
        if (v.ValueKind != JsonValueKind.Array)
            return v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Split(new[] { ',', '>', ';' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : new List<string>();
        // In an array, only string elements are kept, so a number or null step is skipped without
        // an error.
        return v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)
            .ToList();
    }

    /// <summary>
    /// Returns a string value as it is, turns a number into text, and returns null for every other
    /// kind (bool, object, array, JSON null) and for a missing property.
    /// </summary>
    internal static string? LeerTexto(JsonElement e, string nombre)
    {
        if (e.TryGetProperty(nombre, out JsonElement v))
        {
            // Numbers that fit a decimal are formatted with the es-AR culture, whose decimal
            // separator is a comma, so 1500.5 becomes "1500,5". A number outside decimal's range
            // falls back to its raw JSON text.
            if (v.ValueKind != JsonValueKind.String)
                return v.ValueKind != JsonValueKind.Number ? null
                    : v.TryGetDecimal(out decimal n) ? n.ToString(System.Globalization.CultureInfo.GetCultureInfo("es-AR")) : v.GetRawText();
            return v.GetString();
        }
        return null;
    }

    /// <summary>
    /// Only JSON true and false are read. A string such as "true", a number or a missing property
    /// gives null, which callers either default to false or pass on as null.
    /// </summary>
    internal static bool? LeerBooleano(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out var v)
           && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : (bool?)null;
}
