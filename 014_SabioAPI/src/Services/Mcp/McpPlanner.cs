/*
 * Builds one text report of an account's whole plan, in a single call, from the commercial list
 * and the Planner extras. All tasks, including completed ones, are read in one list call and split
 * into open and closed. Open tasks are grouped by type in catalog order, then by stage in that
 * type's stage order, then sorted by due date. The first 60 open tasks get a full block from
 * TareaAsync, which makes one Planner fetch per task; later ones get a single line. Closed tasks
 * follow, one line each, only when asked for.
 */
using System.Globalization;
using System.Text;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// El Planner de un plan entero en un solo viaje: las tareas del plan (opcionalmente de un tipo),
/// agrupadas por etapa, cada una con su descripción, checklist, etiquetas, vencimiento, responsable y
/// comentarios — que hoy el agente tiene que pedir de a una.
/// </summary>
public static class McpPlanner
{
	/// <summary>
	/// Counts across all types and stages together, not per group, so tasks past the 60th get a
	/// one-line entry and no Planner fetch.
	/// </summary>
	private const int TopeAbiertas = 60;

	/// <summary>
	/// Closed tasks are sorted newest first, so this cap keeps the 30 most recent.
	/// </summary>
	private const int TopeCerradas = 30;
	private const int TopeComentarios = 10;

	/// <summary>
	/// Arma el plan: las abiertas detalladas por etapa; las cerradas, una línea cada una si se pidieron.
	/// </summary>
	public static async Task<string> ArmarAsync(
		ICrmComercialService comercial, ICrmPlannerService planner, string alias, int cuenta, int? tipo,
		bool incluirCerradas, CancellationToken ct)
	{
		CrmComercialCatalogosDTO catalogos = await comercial.ObtenerCatalogosAsync(alias, ct);

		// Una sola lectura: las tareas cerradas ya vienen acá.
		List<CrmOportunidadDTO> todas = await comercial.ListarAsync(
			alias, new CrmOportunidadesFiltroDTO { Cuenta = cuenta, Tipo = tipo, IncluirRealizadas = true, Max = 2000 }, ct);

		// The label catalog used to turn the task's label ids into names.
		CrmPlannerConfigDTO config = planner.LeerConfig(alias);
		List<CrmOportunidadDTO> abiertas = [.. todas.Where(t => t.Realizada is null)];
		List<CrmOportunidadDTO> cerradas = [.. todas.Where(t => t.Realizada is not null).OrderByDescending(t => t.Realizada)];

		string cuentaNombre = todas.FirstOrDefault()?.CuentaNombre ?? $"cuenta {cuenta}";
		string? tipoNombre = (tipo is > 0) ? catalogos.Tipos.FirstOrDefault(t => t.Numero == tipo)?.Nombre : null;

		var sb = new StringBuilder();
		sb.Append("# Plan de ").Append(cuentaNombre).Append(" (cuenta ").Append(cuenta).Append(')')
			.Append(tipoNombre is null ? " · todos los tipos" : " · " + CrmEtapas.SinPrefijo(tipoNombre)).Append('\n');
		sb.Append("Avance: ").Append(abiertas.Count).Append(" abiertas (").Append(abiertas.Count(t => t.Vencida))
			.Append(" vencidas) · ").Append(cerradas.Count).Append(" cerradas.\n");

		// The header and the counts are written even for an empty plan, so this reply still shows
		// "0 abiertas".
		if (todas.Count == 0)
		{
			return sb.Append("\nNo hay tareas en este plan.\n").ToString();
		}

		int mostradas = 0;
		// FindIndex gives -1 for a type missing from the catalog, so such groups sort ahead of the
		// known types.
		foreach (IGrouping<int, CrmOportunidadDTO> porTipo in abiertas.GroupBy(t => t.Tipo).OrderBy(g =>
			catalogos.Tipos.FindIndex(t => t.Numero == g.Key)))
		{
			List<int> etapas = CrmEtapas.DelTipo(catalogos, porTipo.Key).Select(e => e.Numero).ToList();
			// Stages not in the type's stage list get int.MaxValue and sort after the known
			// stages.
			foreach (IGrouping<int, CrmOportunidadDTO> grupo in porTipo.GroupBy(t => t.Estado).OrderBy(g =>
				etapas.IndexOf(g.Key) is var i && i < 0 ? int.MaxValue : i))
			{
				sb.Append("\n## ").Append(CrmEtapas.SinPrefijo(porTipo.First().TipoNombre))
					.Append(" · ").Append(CrmEtapas.SinPrefijo(grupo.First().EstadoNombre)).Append(" (")
					.Append(grupo.Count()).Append(")\n");

				// Tasks without a due date sort last.
				foreach (CrmOportunidadDTO tarea in grupo.OrderBy(
					t => t.Vencimiento ?? DateTime.MaxValue))
				{
					// The counter goes up before the comparison: tasks 1 to 60 are detailed, and
					// the 61st onward get only number and title.
					if (++mostradas > TopeAbiertas)
					{
						sb.Append("- #").Append(tarea.Numero).Append(' ').Append(tarea.Titulo).Append('\n');
						continue;
					}

					// Awaited one at a time, so a plan with 60 detailed tasks makes 60 Planner
					// reads in sequence.
					sb.Append(await TareaAsync(planner, alias, tarea, config, ct));
				}
			}
		}

		if (cerradas.Count > 0)
		{
			sb.Append("\n## Cerradas (").Append(cerradas.Count).Append(")\n");
			if (incluirCerradas)
			{
				foreach (CrmOportunidadDTO c in cerradas.Take(TopeCerradas))
				{
					// Realizada has a value here because the closed list keeps only tasks where it
					// is non-null.
					sb.Append("- #").Append(c.Numero).Append(' ').Append(c.Titulo).Append(" · ")
						.Append(CrmEtapas.SinPrefijo(c.EstadoNombre)).Append(" · ")
						.Append(c.Realizada!.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append('\n');
				}
			}
			else
			{
				sb.Append("(pedí incluir_cerradas para verlas)\n");
			}
		}

		return sb.ToString();
	}

	/// <summary>Una tarea del plan con su detalle del Planner.</summary>
	private static async Task<string> TareaAsync(
		ICrmPlannerService planner, string alias, CrmOportunidadDTO t, CrmPlannerConfigDTO config,
		CancellationToken ct)
	{
		CrmPlannerExtraDTO extra = await planner.ObtenerAsync(alias, t.Numero, ct);

		var sb = new StringBuilder();
		sb.Append("\n### #").Append(t.Numero).Append('\n');

		// The meta line always starts with the responsible person, or "sin responsable" when the
		// name is empty.
		var meta = new List<string> { string.IsNullOrEmpty(t.ResponsableNombre) ? "sin responsable" : t.ResponsableNombre };
		if (t.Vencimiento is DateTime v)
		{
			meta.Add((t.Vencida ? "VENCIDA " : "vence ") + v.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
		}
		// A priority of 3 is left out of the meta line; any other value is named.
		if (extra.Prioridad != 3)
		{
			meta.Add("prioridad " + CrmPlanner.NombrePrioridad(extra.Prioridad).ToLowerInvariant());
		}
		// Walks the config labels, so the output follows config order, and ids with no config
		// entry are dropped.
		List<string> etiquetas =
			[.. config.Etiquetas.Where(e => extra.Etiquetas.Contains(e.Id)).Select(e => e.Nombre)];
		if (etiquetas.Count > 0)
		{
			meta.Add("etiquetas: " + string.Join(", ", etiquetas));
		}
		if (extra.Checklist.Count > 0)
		{
			meta.Add($"checklist {extra.Checklist.Count(p => p.Hecho)}/{extra.Checklist.Count}");
		}
		if (extra.Adjuntos.Count > 0)
		{
			meta.Add($"{extra.Adjuntos.Count} adjunto(s)");
		}
		sb.Append("- ").Append(string.Join(" · ", meta)).Append('\n');

		var detalle = new StringBuilder(t.Titulo);
		if (!string.IsNullOrWhiteSpace(t.Descripcion))
		{
			detalle.Append("\n\n").Append(t.Descripcion.Trim());
		}
		if (!string.IsNullOrWhiteSpace(t.Solucion))
		{
			detalle.Append("\n\nSolución: ").Append(t.Solucion.Trim());
		}
		if (extra.Checklist.Count > 0)
		{
			detalle.Append("\n\nChecklist:\n")
				.Append(string.Join("\n", extra.Checklist.Select(p => "- [" + (p.Hecho ? "x" : " ") + "] " + p.Texto)));
		}
		if (extra.Adjuntos.Count > 0)
		{
			detalle.Append("\n\nAdjuntos: ")
				.Append(string.Join(", ", extra.Adjuntos.Select(a => a.Nombre)));
		}
		if (extra.Comentarios.Count > 0)
		{
			// Keeps the last 10 in list order; with 14 comments the heading reads "(los últimos 10
			// de 14)".
			detalle.Append("\n\nComentarios")
				.Append(extra.Comentarios.Count > TopeComentarios ? $" (los últimos {TopeComentarios} de {extra.Comentarios.Count})" : string.Empty).Append(":\n")
				.Append(string.Join("\n", extra.Comentarios.TakeLast(TopeComentarios)
					.Select(c => $"{c.Fecha:dd/MM HH:mm} {c.Autor}: {c.Texto}")));
		}

		// Only the free text (title, description, solution, checklist, attachments, comments) is
		// wrapped as untrusted; the meta line stays outside.
		sb.Append(DatosNoConfiables.Envolver($"tarea {t.Numero}", detalle.ToString()));
		return sb.ToString();
	}

	/// <summary>
	/// Exposes the shared CRM text normalizer, which the attachment tool uses to match file names.
	/// </summary>
	internal static string Normalizar(string texto) => CrmComercialToolComun.Normalizar(texto);
}
