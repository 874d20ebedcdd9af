/*
 * Exposes an agent tool that reads a Planner plan in one call. ExecuteAsync first loads the
 * commercial catalogs and resolves the optional task type against them. Without a client it lists
 * the plans through PlanesAsync and formats them with Planes. With a client it resolves the
 * account and hands the building of the text to McpPlanner.ArmarAsync. Three expected exception
 * types become error results instead of propagating.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Un plan entero del Planner de una vez — las tareas de un cliente agrupadas por etapa, cada una con su
/// descripción, checklist, etiquetas, vencimiento, responsable y comentarios —, que hoy el agente tiene
/// que reconstruir juntando consultas de a una. Sin cliente, lista los planes.
/// </summary>
public sealed class PlannerPlanTool(ICrmComercialService comercial, ICrmPlannerService planner) : IAgentTool
{
	public const string ToolName = "planner_plan";

	public ToolDescriptor Descriptor { get; } = new()
	{
		Name = ToolName,
		Description =
			"Lee de una vez un plan entero del Planner: las tareas de un cliente (y, si se pide, de un tipo, como\r\n" +
			"\"Implementación\" o \"Desarrollo\"), agrupadas por etapa, cada tarea abierta con su descripción, checklist,\r\n" +
			"etiquetas, vencimiento, responsable y los últimos comentarios. Usala al empezar a trabajar sobre un plan y\r\n" +
			"cuando haga falta refrescarlo. Para ver qué planes hay, llamala sin cliente.",
		ParametersSchema = new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["cliente"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Cliente del plan: nombre, CUIT o número de cuenta. Sin cliente, lista los planes."
				},
				["tipo"] = new JsonObject
				{
					["type"] = "string",
					["description"] = "Tipo de tarea, por nombre o número (opcional)."
				},
				["incluir_cerradas"] = new JsonObject
				{
					["type"] = "boolean",
					["description"] = "Listar también las cerradas (una línea cada una)."
				}
			}
		},
		Category = ToolCategory.Read,
		RequiredCapability = "agent.planner",
		RequiereAlcanceEmpresa = true,
		Limits = new ToolLimits(60000, 90)
	};

	public async Task<ToolResult> ExecuteAsync(
		JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
	{
		// Every catalog, plan and account query below is scoped by this alias.
		string alias = context.Principal.AliasDatos;
		try
		{
			// Trimming lets a whitespace-only client fall into the plan-listing branch, because "
			// " becomes empty.
			string? cliente = ToolArguments.GetString(arguments, "cliente")?.Trim();

			// Los catálogos los necesita cualquier forma de la herramienta — los planes también —.
			CrmComercialCatalogosDTO catalogos = await comercial.ObtenerCatalogosAsync(alias, cancellationToken);
			(int? tipo, string? errorTipo) = CrmComercialToolComun.Resolver(
				"tipo", ToolArguments.GetString(arguments, "tipo"),
				catalogos.Tipos.Select(t => (t.Numero, CrmEtapas.SinPrefijo(t.Nombre))));
			// The type is resolved before the branch, so an unknown type fails in both forms. It
			// is matched against catalog names with their prefix stripped.
			if (errorTipo is not null)
			{
				return ToolResult.Error(errorTipo);
			}

			if (string.IsNullOrEmpty(cliente))
			{
				List<CrmPlannerPlanDTO> planes = await planner.PlanesAsync(alias, tipo, cancellationToken);
				return ToolResult.Ok(Planes(planes));
			}

			(int cuenta, _, string? error) = await CrmComercialToolComun.CuentaAsync(comercial, alias, cliente, cancellationToken);
			// Account resolution reports failure as a string rather than throwing, and that text
			// is returned unchanged.
			if (error is not null)
			{
				return ToolResult.Error(error);
			}

			// A missing incluir_cerradas yields null, which becomes false, so closed tasks are
			// left out by default.
			string salida = await McpPlanner.ArmarAsync(
				comercial, planner, alias, cuenta, tipo, ToolArguments.GetBool(arguments, "incluir_cerradas") ?? false, cancellationToken);
			return ToolResult.Ok(salida);
		}
		catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
		{
			return ToolResult.Error(e.Message);
		}
	}

	private static string Planes(List<CrmPlannerPlanDTO> planes)
	{
		if (planes.Count == 0)
		{
			return "No hay planes con tareas abiertas o recientes.";
		}

		var sb = new StringBuilder("# Planes\n");
		// At most 60 plans are written, and nothing tells the reader that more exist.
		foreach (CrmPlannerPlanDTO p in planes.Take(60))
		{
			// Optional segments are dropped when empty. For example, 3 open, 0 overdue and 5
			// completed, with no types or assignees, gives "- N (cuenta 12): 3 abiertas, 5
			// cerradas".
			sb.Append("- ").Append(p.CuentaNombre).Append(" (cuenta ").Append(p.Cuenta).Append("): ")
				.Append(p.Abiertas).Append(" abiertas").Append(p.Vencidas > 0 ? $", {p.Vencidas} vencidas" : string.Empty)
				.Append(", ").Append(p.Completadas).Append(" cerradas")
				.Append(p.Tipos.Count > 0 ? " · " + string.Join(", ", p.Tipos.Select(CrmEtapas.SinPrefijo)) : string.Empty)
				.Append(p.Responsables.Count > 0 ? " · " + string.Join(", ", p.Responsables) : string.Empty)
				.Append('\n');
		}
		return sb.ToString();
	}
}
