/*
 * Answers a SQL console request written in plain language by running an AI specialist under the
 * caller's identity, then returning the proposal that a tool left in the per-request session.
 * ConsultarAsync checks the claims and input, builds the principal, toolset, event emitter and
 * turn budget, and runs the specialist with the text that Encargo builds. It then reads
 * sesion.Propuesta, so the injected session must be the same instance the proposing tool writes
 * to, or no proposal is seen.
 */
using System.Security.Claims;
using System.Text;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Specialists;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services;

/// <summary>
/// La consola SQL con IA: corre el oficio «consola SQL» (<see cref="SabioSpecialists.ConsolaSqlDescriptor"/>)
/// sobre el pedido del usuario y devuelve la propuesta que dejó con <c>proponer_sql</c> en la
/// <see cref="ConsolaSqlIaSesion"/> de este pedido.
/// </summary>
public sealed class ConsolaSqlIaService(SpecialistRunner runner, IEnumerable<IAgentTool> herramientas,
    ConsolaSqlIaSesion sesion) : IConsolaSqlIaService
{
    public async Task<SqlIaResponseDTO> ConsultarAsync(SqlIaRequestDTO request, ClaimsPrincipal usuario, CancellationToken cancellationToken)
    {
        var alias = usuario.GetAlias();
        var login = usuario.FindFirst("User")?.Value;
        // Both the company alias and the "User" claim are required; if either is blank, the call
        // fails before any AI work.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(login))
        {
            return Fallo("Sin sesión", "El pedido no trae la empresa o el usuario.");
        }
        // A request text or a pasted SQL is enough on its own; the call is refused only when both
        // are blank.
        if (string.IsNullOrWhiteSpace(request.Pedido) && string.IsNullOrWhiteSpace(request.Sql))
        {
            return Fallo("Falta el pedido", "Escribí qué querés consultar o pegá la SQL.");
        }

        var principal = new AgentPrincipal(alias, login, usuario.FindFirst("TipoUsuario")?.Value ?? string.Empty)
        {
            Alcance = AgentDataScope.Empresa,
            EsRoot = usuario.IsInRole("InternoRoot"),
        };
        var toolset = herramientas.ToList();
        var emisor = new AgentEventEmitter(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), []);
        // The granted capabilities are exactly those the injected tools declare; OfType drops
        // tools that require none, and the comparison is ordinal.
        var contexto = new ToolExecutionContext(principal, emisor,
            new HashSet<string>(toolset.Select(t => t.Descriptor.RequiredCapability).OfType<string>(), StringComparer.Ordinal))
        {
            Toolset = toolset,
            Budget = new TurnBudget(new TurnBudgetOptions
            {
                MaxIterations = 10, MaxTokens = 400_000, MaxWallClockSeconds = 240,
                TopeDuroSegundos = 0, TopeDuroFactor = 1d, WarnAtFraction = 0.8,
            }, 1d),
            MensajeUsuario = request.Pedido,
        };

        var salida = await runner.RunAsync(SabioSpecialists.ConsolaSqlDescriptor(), Encargo(request), contexto, cancellationToken);
        // The result comes from the session, not from the run output; salida is used only to
        // explain a missing proposal, preferring Motivo, then Texto, then a fixed message.
        return sesion.Propuesta
            ?? Fallo("Sin propuesta", salida.Motivo ?? salida.Texto ?? "La IA no dejó una SQL para este pedido.");
    }

    /// <summary>El encargo al oficio: el pedido, y la SQL y el error enteros si vinieron.</summary>
    private static string Encargo(SqlIaRequestDTO request)
    {
        // For example, Pedido "ventas por mes" with Sql "select 1" yields the trimmed request, a
        // blank line, a label and the SQL inside a sql code fence; a null Pedido starts from an
        // empty string.
        var sb = new StringBuilder(request.Pedido?.Trim() ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(request.Sql))
        {
            sb.Append("\n\nLa SQL de la consola:\n```sql\n").Append(request.Sql.Trim()).Append("\n```");
        }
        if (!string.IsNullOrWhiteSpace(request.Error))
        {
            sb.Append("\n\nEl error que dio:\n").Append(request.Error.Trim());
        }
        return sb.ToString();
    }

    private static SqlIaResponseDTO Fallo(string titulo, string detalle) =>
        new() { Success = false, Error = new ErrorModelDTO { ErrorTitle = titulo, Detail = detalle } };
}
