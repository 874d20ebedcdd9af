/*
 * Matches a described problem against a fixed batch of recent tickets from any client and returns
 * the closest ones with how each was resolved. ExecuteAsync turns the `problema` argument into
 * keywords and loads tickets through CrmHistoria.TicketsRecientesDb. It scores each ticket by how
 * many keywords appear in its title and text, and formats up to six of the best as short lines.
 * The constructor builds the descriptor the agent sees. Each call opens and disposes its own
 * database context under the caller's alias.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using static SabioAPI.RalbeTia.Tools.CrmHistoria;

namespace SabioAPI.RalbeTia.Tools;
/// <summary>Los casos ya resueltos que se parecen al que se describe</summary>
public sealed class CrmCasosParecidosTool : IAgentTool
{
    public const string ToolName = "crm_casos_parecidos";
    /// <summary>
    /// Revisados is how many recent tickets are requested and scored per call, and it is echoed
    /// back as `revisados` as is; Tope caps the matches returned.
    /// </summary>
    private const int Revisados = 3_000, Tope = 6;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly IConfiguration configuration;

    public CrmCasosParecidosTool(ISabioDbContextFactory dbFactory, IConfiguration configuration)
    {
        this.dbFactory = dbFactory;
        this.configuration = configuration;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Tickets ya cerrados, de cualquier cliente, con un problema parecido al que describís, y cómo se\r\nresolvieron (\"esto ya pasó con X el 12/09; se resolvió así\"). Pasá en `problema` las palabras\r\nclave del síntoma (pantalla, error, comprobante), no el mensaje entero. Lo que devuelve es\r\norientación: verificá antes de proponerlo como solución.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["problema"] = new JsonObject { ["type"] = "string", ["description"] = "Palabras clave del problema." },
                },
                ["required"] = new JsonArray("problema"),
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.crm.soporte",
            Limits = new ToolLimits(8_000, 30),
            RequiereAlcanceEmpresa = true,
        };
    }

    public ToolDescriptor Descriptor { get; }
    public string DescribeCall(JsonElement arguments) => "Buscando casos parecidos ya resueltos";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Keywords are the normalized text split on single spaces, keeping only words longer than
        // two characters; a normalized "no imprime la factura" keeps "imprime" and "factura",
        // while an input of only short words gives the error below.
        List<string> palabras = [.. CrmHistoria.Normalizar(TraerTexto(arguments, "problema")).Split(' ').Where(p => p.Length > 2)];
        if (palabras.Count == 0) return ToolResult.Error("Falta el problema, en palabras clave.");
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(context.Principal.Alias);
        // A ticket's score is the number of keywords found as substrings of its normalized title
        // plus text, so "factura" also matches "facturas" and a repeated keyword counts twice.
        // Tickets scoring zero are dropped, ties go to the higher ticket number, and Resumen skips
        // as many leading characters as the "[Resumen] " prefix has.
        List<(int Numero, DateTime? Fecha, string? Cliente, string Resumen, int Puntos)> encontrados = (await TicketsRecientesDb(db, null, null, Revisados, cancellationToken))
            .Select(x => (Numero: x.Numero, Fecha: x.Fechahora, Cliente: x.Cliente,
                Resumen: x.Texto["[Resumen] ".Length..].Trim(),
                Puntos: palabras.Count(p => CrmHistoria.Normalizar(x.Titulo + " " + x.Texto).Contains(p))))
            .Where(x => x.Puntos > 0).OrderByDescending(x => x.Puntos).ThenByDescending(x => x.Numero).Take(Tope).ToList();
        // With no match the reply keeps the same shape, with an empty list, so the agent reads a
        // "nothing similar" hint rather than an error.
        return encontrados.Count == 0
            ? ToolResult.Ok(new { revisados = Revisados, resultados = Array.Empty<object>(), sugerencia = "No hay un caso parecido resuelto. Hay que investigar." })
            : ToolResult.Ok(new
            {
                revisados = Revisados,
                resultados = encontrados.Select(x => (string?)Empresa.Limpiar($"#{x.Numero} ({(x.Fecha is { } f ? f.ToString("dd/MM/yyyy") : "sin fecha")}, {x.Cliente})" +
                    $" resuelto: {(x.Resumen.Length > 0 ? x.Resumen : "sin resumen de cierre")}", 400)).ToArray(),
                sugerencia = "Son CASOS, no recetas. Verificá que el cuadro de hoy sea el mismo antes de repetir la solución.",
            });
    }
}
