/*
 * Runs an agent over the local copy of the product's code and returns the model's final text
 * together with the version of that copy. It keeps only the injected tools that read code, leaving
 * out the investigate tool. It then builds a one-off event emitter, turn budget, tool context and
 * profile whose system prompt includes the copy's version and the repository map, and drives an
 * InvestigationEngine to completion. When there is no copy yet, it returns an error DTO carrying
 * the source's state and never calls the model.
 */
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Codigo;

/// <summary>
/// El investigador de código de la central: corre el protocolo del agente sobre la copia del código
/// del producto, solo con las herramientas que lo leen, y devuelve la explicación y la versión que vio.
/// </summary>
public sealed class InvestigadorDeCodigo(ICodigoFuente codigo, IEnumerable<IAgentTool> herramientas,
    IModelClient modelos, IAgentOptionsResolver opciones, ILogger<InvestigationEngine>? logger = null)
{
    public async Task<InvestigacionDeCodigoRespuestaDTO> InvestigarAsync(string pregunta, string? contexto, CancellationToken ct)
    {
        // The copy is captured once in a local, so the version written into the prompt and the one
        // returned come from the same object.
        if (codigo.Copia is not { } copia)
            return new InvestigacionDeCodigoRespuestaDTO { Error = "Todavía no hay una copia del código: " + codigo.Estado };

        // Leaving out the Investigar tool keeps the investigator from handing the question back to
        // itself or to another central.
        var toolset = herramientas.Where(h => HerramientasDeCodigo.LeeCodigo(h) && h.Descriptor.Name != HerramientasDeCodigo.Investigar).ToList();
        var options = opciones.Current;
        var emisor = new AgentEventEmitter(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), []);
        // The run stops at 40 iterations, 1,000,000 tokens or 480 seconds, whichever comes first,
        // with a warning at 80% of a limit.
        var presupuesto = new TurnBudget(new TurnBudgetOptions
        {
            MaxIterations = 40, MaxTokens = 1_000_000, MaxWallClockSeconds = 480,
            TopeDuroSegundos = 0, TopeDuroFactor = 1d, WarnAtFraction = 0.8,
        }, 1d);
        // The granted capabilities are exactly those the chosen tools declare, with null
        // capabilities dropped by OfType.
        var contextoTool = new ToolExecutionContext(new AgentPrincipal(string.Empty, "codigo", "Interno") { Alcance = AgentDataScope.Indeterminado }, emisor,
            new HashSet<string>(toolset.Select(t => t.Descriptor.RequiredCapability).OfType<string>(), StringComparer.Ordinal))
        { Toolset = toolset, Budget = presupuesto, MensajeUsuario = pregunta };
        var perfil = new InvestigationProfile("investigar_codigo",
            "Sos el investigador de código del producto (versión " + copia.Version + "). Respondé la pregunta leyendo el código con " +
            "codigo_archivos, codigo_grep y codigo_leer: seguí quién llama a quién hasta la respuesta, citá archivo y línea de lo que " +
            "afirmás y decí lo que no encontraste en vez de suponerlo.\n\nMapa del repositorio:\n" + codigo.Mapa,
            options.Modelos.Agente, toolset, options.Modelos.MaxOutputTokens, options.Modelos.ThinkingBudgetTokens,
            options.Modelos.ThinkingEffort, StreamearTexto: false);
        // The context is appended to the user message only when it is not blank.
        var resultado = await new InvestigationEngine(modelos, new AgentToolRegistry(toolset), logger, opciones)
            .RunToCompletionAsync(perfil,
                [ModelMessage.UserText(string.IsNullOrWhiteSpace(contexto) ? pregunta : pregunta + "\n\nContexto: " + contexto)],
                contextoTool, emisor, presupuesto, ct);
        // A null Texto becomes an empty explanation, not an error.
        return new InvestigacionDeCodigoRespuestaDTO { Explicacion = resultado.Texto ?? string.Empty, Version = copia.Version };
    }
}
