/*
 * Shared helpers and two Playground agent tools. PlaygroundToolBase holds three pieces used by the
 * tools: the access gate, demo alias resolution, and the one-line demo formatter.
 * PlaygroundModelosTool lists the template models and the existing demos, splitting client bases
 * from prospect demos. PlaygroundCrearDemoTool builds a creation request from its arguments, calls
 * the service, formats the new demo with the same formatter, and hands its result to
 * PlaygroundDespertar. Each tool shown runs SinAcceso first and returns its error unchanged when
 * access is denied.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

static class PlaygroundToolBase
{
    /// <summary>
    /// Returns null when the Playground is enabled for the caller's alias; callers treat any
    /// non-null value as a finished error to return as is.
    /// </summary>
    public static ToolResult? SinAcceso(IConfiguration configuracion, ToolExecutionContext context) =>
        PlaygroundAcceso.Habilitado(configuracion, context.Principal.Alias)
            ? null
            : ToolResult.Error("El Playground es sólo para la empresa de Sabio y tiene que estar prendido en sus funciones.");

    // Alias canónico de la demo a la que apunta un argumento (`alias`, `demo` o el que pidan); si no
    // existe, error listo para devolver
    public static string AliasDe(
        IPlaygroundService playground, JsonElement arguments, string propiedad, out ToolResult? error)
    {
        // A missing argument becomes an empty string and goes through the resolver like any other
        // request.
        var pedida = ToolArguments.GetString(arguments, propiedad) ?? "";
        var (demo, detalle) = PlaygroundResolverDemo.Resolver(playground, pedida);
        // On failure, the resolver's own detail is preferred; otherwise the message names the text
        // that was asked for.
        error = demo is null ? ToolResult.Error(detalle ?? $"No hay una demo «{pedida}».") : null;
        // When resolution fails, the raw requested text is returned, so callers must check error
        // before trusting the alias.
        return demo?.Alias ?? pedida;
    }

    /// <summary>
    /// Writes one line per demo in one of two shapes. Client bases show the type name in lowercase,
    /// the origin when known, "(datos reales)", readiness and the expiry date. Prospect demos show
    /// the prospect when known, the model, readiness, expiry and survey progress as answered over
    /// total questions, for example "relevamiento 3/10". Dates are written dd/MM/yyyy.
    /// </summary>
    public static void Demo(StringBuilder sb, PlaygroundDemoDTO d) => sb.Append(PlaygroundTipos.EsDeCliente(d.Tipo)
        ? $"- `{d.Alias}` — {d.Nombre}: {PlaygroundTipos.Nombre(d.Tipo).ToLowerInvariant()}" +
          $"{(d.Origen is not null ? " de " + d.Origen : "")} (datos reales), {(d.Lista ? "lista" : "SIN CONECTAR")}, vence {d.Vence:dd/MM/yyyy}\n"
        : $"- `{d.Alias}` — {d.Nombre}{(d.Prospecto is not null ? " (para " + d.Prospecto + ")" : "")}, " +
          $"modelo `{d.Modelo}`, {(d.Lista ? "lista" : "SIN CONECTAR")}, vence {d.Vence:dd/MM/yyyy}, relevamiento {d.Respondidas}/{d.Preguntas}\n");
}

/// <summary>
/// Read-only tool that prints the available models and the current demos, with prospect demos and
/// client bases under separate headings.
/// </summary>
public sealed class PlaygroundModelosTool(
    IPlaygroundService playground,
    IConfiguration configuracion) : IAgentTool
{
    public const string ToolName = "playground_modelos";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Lista los modelos por rubro de los que se crea una demo (id, rubro, subrubro, qué trae, si la\r\n" +
            "plantilla está) y las demos que ya existen (alias, prospecto, vencimiento, cuánto del\r\n" +
            "relevamiento falta). Llamala antes de crear una demo. Para cambiar o mirar una que ya existe no\r\n" +
            "hace falta: las otras tools aceptan su alias o su nombre (\"drogupat\", \"Patagonia\", \"la droguería\").\r\n" +
            "No crea nada.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject()
        },
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 20)
    };

    public string DescribeCall(JsonElement arguments) => "Mirando los modelos y las demos";

    public Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var sinAcceso = PlaygroundToolBase.SinAcceso(configuracion, context);
        // The method has no awaits, so every exit wraps its result in Task.FromResult.
        if (sinAcceso is not null) return Task.FromResult(sinAcceso);

        var modelos = playground.Modelos();
        // Only a failure to read the models aborts the listing; the demo list is used as returned.
        if (!modelos.Success) return Task.FromResult(ToolResult.Error(modelos.Error?.Detail ?? "No se pudieron leer los modelos."));
        var lista = playground.Listar();

        var sb = new StringBuilder();
        sb.Append("## Modelos\n\n");
        foreach (var m in modelos.Modelos)
            sb.Append($"- `{m.Id}` — {m.Rubro} / {m.Subrubro}: {m.Descripcion}{(m.Disponible ? "" : " (FALTA LA PLANTILLA)")}\n");
        // Client bases are split off first, and the rest are the prospect demos. Demos are counted
        // against MaxDemos and bases against MaxBasesClientes.
        var bases = lista.Demos.Where(d => PlaygroundTipos.EsDeCliente(d.Tipo)).ToList();
        var demos = lista.Demos.Except(bases).ToList();
        sb.Append($"\n## Demos ({demos.Count} de {lista.MaxDemos})\n\n");
        // An empty demo section still gets its heading plus "Ninguna todavía"; the bases section
        // is written only when at least one base exists.
        if (demos.Count == 0) sb.Append("Ninguna todavía.\n");
        foreach (var d in demos) PlaygroundToolBase.Demo(sb, d);
        if (bases.Count > 0)
        {
            sb.Append($"\n## Bases de clientes ({bases.Count} de {lista.MaxBasesClientes})\n\n");
            foreach (var d in bases) PlaygroundToolBase.Demo(sb, d);
        }
        // The metadata carries the same three counts the text shows.
        return Task.FromResult(ToolResult.Ok(
            sb.ToString(), new() { ["modelos"] = modelos.Modelos.Count, ["demos"] = demos.Count, ["basesClientes"] = bases.Count }));
    }
}

/// <summary>
/// Creates one demo from a template model through the Playground service and reports the new demo
/// with its alias and base.
/// </summary>
public sealed class PlaygroundCrearDemoTool(
    IPlaygroundService playground,
    IConfiguration configuracion,
    Microsoft.AspNetCore.Http.IHttpContextAccessor http,
    PlaygroundDespertar despertar) : IAgentTool
{
    public const string ToolName = "playground_crear_demo";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Crea una demo nueva: clona la plantilla del modelo en una base PLAY_*.FDB, la da de alta\r\n" +
            "como empresa con un alias corto y le pone el nombre. Tarda unos segundos y después se prepara\r\n" +
            "sola en segundo plano (datos de prueba, imágenes). Una sola vez por demo: si ya existe una para\r\n" +
            "ese prospecto, no la llames. Si falla, el motivo va tal cual al usuario.\r\n" +
            "`nombre` es el del PROSPECTO (la empresa a la que se le muestra la demo), nunca el del cliente\r\n" +
            "del que sale la plantilla ni un alias de base: si no lo dijeron, preguntalo con una opción de\r\n" +
            "fantasía para el rubro (\"Repuestos del Sur SRL\"), y si piden avanzar sin nombre, usá esa.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["modelo"] = new JsonObject { ["type"] = "string", ["description"] = "Id del modelo de `playground_modelos` (drogueria, autopartes, estandar…)." },
                ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del prospecto o uno de fantasía para el rubro. Nunca el del cliente de origen de la plantilla. De él sale el alias." },
                ["prospecto"] = new JsonObject { ["type"] = "string", ["description"] = "Para quién es la demo (empresa o persona), si se sabe." },
                ["alias"] = new JsonObject { ["type"] = "string", ["description"] = "Sólo si el usuario pidió uno: alias corto (3 a 10 letras o números). Si no, lo arma la tool del nombre." }
            },
            ["required"] = new JsonArray("modelo", "nombre")
        },
        Category = ToolCategory.Api,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(4000, 300)
    };

    public string DescribeCall(JsonElement arguments) => "Creando la demo " + ToolArguments.GetString(arguments, "nombre");

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var sinAcceso = PlaygroundToolBase.SinAcceso(configuracion, context);
        if (sinAcceso is not null) return sinAcceso;

        // Modelo and Nombre fall back to empty strings when absent, while Prospecto and Alias stay
        // null. Checking the request is left to CrearAsync.
        var pedido = new PlaygroundCrearRequestDTO
        {
            Modelo = ToolArguments.GetString(arguments, "modelo") ?? "",
            Nombre = ToolArguments.GetString(arguments, "nombre") ?? "",
            Prospecto = ToolArguments.GetString(arguments, "prospecto"),
            Alias = ToolArguments.GetString(arguments, "alias")
        };
        // The service receives the calling user and the value PlaygroundTrabajoTexto.Numero reads
        // from the HTTP context along with the request.
        var resultado = await playground.CrearAsync(pedido, context.Principal.Usuario, PlaygroundTrabajoTexto.Numero(http), cancellationToken)
            .ConfigureAwait(false);
        // Success alone is not enough; a missing Demo is also treated as failure. The service's
        // detail is preferred over the generic message.
        if (!resultado.Success || resultado.Demo is null)
            return ToolResult.Error(resultado.Error?.Detail ?? "No se pudo crear la demo.");

        var sb = new StringBuilder("## Demo creada\n\n");
        PlaygroundToolBase.Demo(sb, resultado.Demo);
        sb.Append($"\nBase {resultado.Demo.Base}. Se entra al portal con el alias `{resultado.Demo.Alias}`. Ya arrancó sola la preparación en " +
                  "segundo plano (estructura, datos de prueba si le faltan e imágenes de producto): no la pidas de nuevo. Mientras se " +
                  "prepara, seguí con `playground_relevamiento`; antes de darla por lista, playground_esperar con la demo y playground_revisar.\n");
        // The Ok result is not returned directly: it goes through despertar.Registrar with the
        // context, and whatever that returns is the tool's answer.
        return despertar.Registrar(context, ToolResult.Ok(
            sb.ToString(), new() { ["alias"] = resultado.Demo.Alias, ["modelo"] = resultado.Demo.Modelo }));
    }
}
