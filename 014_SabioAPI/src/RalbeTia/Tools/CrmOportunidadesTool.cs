/*
 * Answers agent calls about the sales pipeline in the commercial CRM. A positive `numero` loads
 * that opportunity, the labels for its type and its Planner data, and returns the detail text.
 * Without one, the arguments become a filter: type, owner and stage are resolved against the
 * company catalogs, and the client is resolved to an account. The service then returns a summary
 * and a list, and Armar renders both as markdown. When a client name matches several accounts,
 * CuentaPorTextoAsync keeps the one account whose opportunities match `texto`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Qué está en juego comercialmente y cómo viene: estado del embudo (etapa, estado, vencimientos, actividad) y, si se le
/// pasa el número, el detalle de una, con lo que el equipo le cargó en el Planner. Esto no es soporte: es la venta.
/// </summary>
public sealed class CrmOportunidadesTool(ICrmComercialService comercial, ICrmPlannerService planner) : IAgentTool
{
    public const string ToolName = "crm_oportunidades";
    /// <summary>
    /// Caps the rows Armar writes. With 55 matches, 40 rows are shown and the heading reads "(las
    /// 40 más nuevas de 55)".
    /// </summary>
    private const int TopeFilas = 40;
    /// <summary>
    /// A title longer than 80 characters is cut to its first 80 plus an ellipsis. An 80-character
    /// title stays whole.
    /// </summary>
    private const int LargoTitulo = 80;

    /// <summary>
    /// No parameter is marked required, so an empty argument object returns the whole open
    /// pipeline. The result is limited to 12000 characters and 30 seconds.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Lee el CRM comercial (embudo de oportunidades del CRM clásico, no los tickets de soporte):\r\n" +
            "cuántas oportunidades abiertas hay por etapa (estado) y por responsable, cuáles están\r\n" +
            "vencidas o sin actividad, y el listado con cuenta, etapa, responsable y vencimiento.\r\n" +
            "Con `numero` devuelve el detalle de una (problema / necesidad y solución / propuesta) y lo que el\r\n" +
            "equipo le cargó en el Planner: prioridad, etiquetas, checklist con avance, adjuntos y comentarios.\r\n" +
            "Sirve para \"¿cómo viene la implementación de X?\" (filtrá por cliente y abrí las tareas).\r\n" +
            "En el Planner las oportunidades son las tareas: si la selección de la pantalla trae oportunidad=N,\r\n" +
            "\"esta tarea\" es la N. Para comentar o cargar el checklist está crm_planner_tarea.\r\n\r\n" +
            "Filtros opcionales: tipo, responsable, estado (por nombre o número), cliente (nombre,\r\n" +
            "CUIT o número de cuenta), texto, dias_sin_actividad (sin realizar y con el vencimiento\r\n" +
            "pasado o dada de alta hace N días o más), solo_vencidas, incluir_realizadas.\r\n" +
            "Cuando el usuario nombra la tarea («la de prueba MCP de Vidrios Zeta»), pasá cliente y texto juntos:\r\n" +
            "si el cliente es ambiguo, se queda con la cuenta que tiene esa tarea. Cada fila trae el título.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de la oportunidad para ver su detalle." },
                ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Tipo de relación, por nombre o número." },
                ["responsable"] = new JsonObject { ["type"] = "string", ["description"] = "Responsable, por nombre o número." },
                ["estado"] = new JsonObject { ["type"] = "string", ["description"] = "Etapa (estado), por nombre o número." },
                ["cliente"] = new JsonObject { ["type"] = "string", ["description"] = "Cuenta: nombre, CUIT o número." },
                ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Palabras seguidas del título o la descripción de la tarea, o del nombre de la cuenta: usalo cuando el usuario nombra la tarea («la de prueba MCP»)." },
                ["dias_sin_actividad"] = new JsonObject { ["type"] = "integer", ["description"] = "Sin actividad hace N días." },
                ["solo_vencidas"] = new JsonObject { ["type"] = "boolean", ["description"] = "Sólo las abiertas con el vencimiento pasado." },
                ["incluir_realizadas"] = new JsonObject { ["type"] = "boolean", ["description"] = "Incluir las ya realizadas (por defecto sólo abiertas)." }
            }
        },
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.planner",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30)
    };

    public string DescribeCall(JsonElement arguments)
    {
        // Only a positive number counts as a detail request, the same test ExecuteAsync uses. A
        // missing, zero or negative value gets the pipeline label.
        int? numero = ToolArguments.GetInt(arguments, "numero");
        return numero is > 0 and var n ? $"Leyendo la oportunidad {n}" : "Leyendo el embudo comercial";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Every service call is scoped to the company alias of the calling principal.
        string empresa = context.Principal.AliasDatos;
        try
        {
            int? numero = ToolArguments.GetInt(arguments, "numero");
            // The detail branch ignores every other argument. No filter is built and no catalogs
            // are read.
            if (numero is > 0)
            {
                CrmOportunidadDTO? oportunidad = await comercial.ObtenerAsync(empresa, numero.Value, cancellationToken);
                if (oportunidad is null)
                {
                    return ToolResult.Error($"No existe la oportunidad {numero}.");
                }

                // The type's labels may be null when the opportunity's type is missing from the
                // catalog. The null is passed on to Detalle as is.
                CrmComercialTipoDTO? rotulos = await RotulosAsync(empresa, oportunidad.Tipo, cancellationToken);
                string detalle = CrmComercialToolComun.Detalle(oportunidad, rotulos);
                CrmPlannerExtraDTO? extra = await planner.ObtenerAsync(empresa, numero.Value, cancellationToken);
                // The Planner section goes after the detail text and uses the company's Planner
                // configuration.
                return ToolResult.Ok(detalle + CrmComercialToolComun.Planner(numero.Value, extra, planner.LeerConfig(empresa)));
            }

            // The catalogs are read once here and used to turn names or numbers for type, owner
            // and stage into catalog numbers.
            CrmComercialCatalogosDTO catalogos = await comercial.ObtenerCatalogosAsync(empresa, cancellationToken);

            CrmOportunidadesFiltroDTO filtro = new()
            {
                Texto = ToolArguments.GetString(arguments, "texto")?.Trim(),
                DiasSinActividad = ToolArguments.GetInt(arguments, "dias_sin_actividad"),
                IncluirRealizadas = ToolArguments.GetBool(arguments, "incluir_realizadas"),
                Max = 2000
            };

            (int? tipo, string? errTipo) = CrmComercialToolComun.Resolver("tipo", ToolArguments.GetString(arguments, "tipo"),
                catalogos.Tipos.Select(t => (t.Numero, t.Nombre)));
            (int? responsable, string? errRes) = CrmComercialToolComun.Resolver("responsable", ToolArguments.GetString(arguments, "responsable"),
                catalogos.Responsables.Select(r => (r.Numero, r.Nombre)));
            (int? estado, string? errEstado) = CrmComercialToolComun.Resolver("estado", ToolArguments.GetString(arguments, "estado"),
                catalogos.Estados.Select(e => (e.Numero, e.Nombre)));
            // All three lookups run before this check. The first error in the order type, owner,
            // stage is the only one reported.
            if ((errTipo ?? errRes ?? errEstado) is { } err)
            {
                return ToolResult.Error(err);
            }

            filtro.Tipo = tipo;
            filtro.Responsable = responsable;
            filtro.Estado = estado;

            // A missing or blank client leaves the account filter unset, so all accounts are
            // listed.
            string? cliente = ToolArguments.GetString(arguments, "cliente")?.Trim();
            if (!string.IsNullOrEmpty(cliente))
            {
                CrmComercialToolComun.CuentaResuelta resuelto = await CrmComercialToolComun.CuentaConCandidatasAsync(comercial, empresa, cliente, cancellationToken);
                // Narrowing by text only runs when the lookup failed with more than one candidate
                // account. A failure with zero or one candidate is returned as it stands.
                if (resuelto.Error is not null && resuelto.Candidatas.Count > 1)
                {
                    // Son varias cuentas y el pedido también trae información sobre la tarea: cruzar cuáles tienen esa
                    // tarea evita preguntarle al usuario algo que el listado le diría en una línea.
                    (int? porTexto, string? errTexto) = await CuentaPorTextoAsync(empresa, cliente, resuelto.Candidatas, filtro, cancellationToken);
                    if (errTexto is not null)
                    {
                        return ToolResult.Error(errTexto);
                    }

                    // Here the helper returned no error, so it found exactly one account and this
                    // value is set.
                    filtro.Cuenta = porTexto;
                }
                else if (resuelto.Error is not null)
                {
                    return ToolResult.Error(resuelto.Error);
                }
                else
                {
                    filtro.Cuenta = resuelto.Cuenta;
                }
            }

            // The summary and the list are built from the same filter. `solo_vencidas` is applied
            // afterwards to the list only. With 10 open and 3 overdue, the header still reads
            // "Abiertas: 10" while only 3 rows are listed.
            CrmComercialResumenDTO resumen = await comercial.ObtenerResumenAsync(empresa, filtro, cancellationToken);
            List<CrmOportunidadDTO> lista = await comercial.ListarAsync(empresa, filtro, cancellationToken);

            // A missing or false flag keeps all rows.
            if (ToolArguments.GetBool(arguments, "solo_vencidas") is true)
            {
                lista = [.. lista.Where(o => o.Vencida)];
            }

            return ToolResult.Ok(Armar(resumen, lista));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become tool errors; any other exception propagates
            // to the caller.
            return ToolResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Returns either one account number or one message for the agent, never both. The message
    /// tells the agent either to retry with `texto` or to ask the user with `elegir`.
    /// </summary>
    private async Task<(int? Cuenta, string? Error)> CuentaPorTextoAsync(
        string empresa, string cliente, List<QuataTia.DTOs.CRM.CuentaAgendaItemDTO> candidatas,
        CrmOportunidadesFiltroDTO filtro, CancellationToken ct)
    {
        // Messages name at most the first 8 candidates, as name plus account number.
        string opciones = string.Join("; ", candidatas.Take(8).Select(c => $"{c.Nombre} (cuenta {c.Numint})"));
        // With no text there is nothing to cross-check, so the agent is told how to disambiguate.
        if (string.IsNullOrEmpty(filtro.Texto))
        {
            return (null, $"Hay varias cuentas para «{cliente}»: {opciones}. Si el pedido nombra la tarea (palabras de su título), " +
                "volvé a llamar con el mismo cliente y `texto`; si no, preguntale cuál con `elegir` (id = número de cuenta) y volvé a llamar con ese número.");
        }

        HashSet<int> numeros = candidatas.Select(c => c.Numint).ToHashSet();
        // At this point the filter still has no account set, but type, owner, stage and text are
        // applied. The listing therefore spans all accounts and is then cut down to the candidate
        // accounts.
        List<CrmOportunidadDTO> conTexto = (await comercial.ListarAsync(empresa, filtro, ct)).Where(o => numeros.Contains(o.Cuenta)).ToList();
        // Groups the matches by account, taking the account name from the first opportunity in
        // each group and counting its tasks.
        List<(int Cuenta, string Nombre, int Tareas)> porCuenta = [.. conTexto.GroupBy(o => o.Cuenta)
            .Select(g => (g.Key, g.First().CuentaNombre, g.Count()))];

        // Suppose there are three candidate accounts. If the text matches tasks in one of them,
        // that account is used. If it matches in none, or in two with 2 and 1 tasks, an error
        // lists the options and the counts.
        return porCuenta.Count switch
        {
            1 => (porCuenta[0].Cuenta, null),
            0 => (null, $"Ninguna de las cuentas para «{cliente}» ({opciones}) tiene tareas con «{filtro.Texto}». Probá con otras palabras del título " +
                "o preguntale cuál con `elegir` (id = número de cuenta)."),
            _ => (null, $"Hay tareas con «{filtro.Texto}» en varias cuentas para «{cliente}»: {string.Join("; ", porCuenta.Select(c => $"{c.Nombre} (cuenta {c.Cuenta}): {c.Tareas}"))}. " +
                "Preguntale cuál con `elegir` (id = número de cuenta).")
        };
    }

    /// <summary>
    /// Reads the catalogs again and picks the type with this number, or returns null when none
    /// matches.
    /// </summary>
    private async Task<CrmComercialTipoDTO?> RotulosAsync(string empresa, int tipo, CancellationToken ct)
    {
        CrmComercialCatalogosDTO catalogos = await comercial.ObtenerCatalogosAsync(empresa, ct);
        return catalogos.Tipos.FirstOrDefault(t => t.Numero == tipo);
    }

    /// <summary>
    /// Writes the totals, the counts by stage and by owner, and then one line per opportunity, up
    /// to TopeFilas lines.
    /// </summary>
    private static string Armar(CrmComercialResumenDTO resumen, List<CrmOportunidadDTO> lista)
    {
        StringBuilder sb = new();
        sb.Append("## Embudo comercial\n");
        sb.Append("- Abiertas: ").Append(resumen.Abiertas).Append(" · vencidas: ").Append(resumen.Vencidas).Append('\n');

        sb.Append("\n### Por etapa\n");
        foreach (CrmComercialConteoDTO grupo in resumen.PorEstado)
        {
            sb.Append("- ").Append(grupo.Nombre).Append(" (").Append(grupo.Numero).Append("): ").Append(grupo.Cantidad);
            // The overdue note appears only when the group has at least one overdue opportunity.
            sb.Append(grupo.Vencidas > 0 ? $" ({grupo.Vencidas} vencidas)" : string.Empty).Append('\n');
        }

        sb.Append("\n### Por responsable\n");
        foreach (CrmComercialConteoDTO grupo in resumen.PorResponsable)
        {
            sb.Append("- ").Append(grupo.Nombre).Append(": ").Append(grupo.Cantidad);
            if (grupo.Vencidas > 0)
            {
                sb.Append($" ({grupo.Vencidas} vencidas)");
            }

            sb.Append('\n');
        }

        sb.Append("\n## Oportunidades");
        // The heading mentions the cut only when there are more rows than the cap, and it gives
        // the full count.
        if (lista.Count > TopeFilas)
        {
            sb.Append(" (las ").Append(TopeFilas).Append(" más nuevas de ").Append(lista.Count).Append(')');
        }

        sb.Append('\n');
        // The summary sections are written even when no opportunity matches; only the rows are
        // skipped.
        if (lista.Count == 0)
        {
            sb.Append("No hay oportunidades con esos filtros.\n");
            return sb.ToString();
        }

        StringBuilder filas = new();
        foreach (CrmOportunidadDTO op in lista.Take(TopeFilas))
        {
            // The cut is made by character count, and the ellipsis is added only to titles that
            // were cut.
            string titulo = op.Titulo.Length > LargoTitulo ? op.Titulo[..LargoTitulo] + "…" : op.Titulo;
            filas.Append("- #").Append(op.Numero).Append(" «").Append(titulo)
                .Append("» · ").Append(op.CuentaNombre)
                .Append(" · ").Append(op.EstadoNombre)
                .Append(" · ").Append(string.IsNullOrEmpty(op.ResponsableNombre) ? "sin responsable" : op.ResponsableNombre)
                .Append(" · ").Append(op.TipoNombre);
            if (op.FechaAlta is { } alta)
            {
                filas.Append(" · alta ").Append(alta.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            }

            // A completion date takes the place of the due date. The due date, marked "VENCIDA"
            // when the opportunity's overdue flag is set, only appears for opportunities that are
            // not done.
            if (op.Realizada is { } realizada)
            {
                filas.Append(" · realizada ").Append(realizada.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            }
            else if (op.Vencimiento is { } venc)
            {
                filas.Append(op.Vencida ? " · VENCIDA " : " · vence ").Append(venc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            }

            filas.Append('\n');
        }

        if (filas.Length > 0)
        {
            // The rows are passed through DatosNoConfiables.Envolver with the label "listado de
            // tareas" before being appended, while the summary above them is appended directly.
            sb.Append(DatosNoConfiables.Envolver("listado de tareas", filas.ToString()));
        }

        return sb.ToString();
    }
}
