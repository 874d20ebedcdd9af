/*
 * An agent tool that creates a whole set of Planner tasks for one client account and one type in a
 * single call. ExecuteAsync first resolves the account. It then loads the catalogs once to resolve
 * the type, its stages and the responsibles, and reads the caller's permissions to get a default
 * responsible. Next it validates every task in the input and builds a save DTO for each before
 * anything is written, so an invalid task ends the call with no task created. Only then does a
 * second loop create each task, add a note and its checklist steps, and gather one summary line
 * per task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.Mcp
{
    /// <summary>
    /// Crea un plan entero en el Planner: un plan son las tareas de un cliente y un tipo. Esta tool recibe un plan
    /// entero y crea cada tarea con su descripción, responsable, vencimiento y etapa, y los pasos del checklist.
    /// </summary>
    public sealed class PlannerCrearPlanTool : IAgentTool
    {
        /// <summary>
        /// Exposed as the descriptor's Name, the identifier the agent uses to call this tool.
        /// </summary>
        public const string ToolName = "planner_crear_plan";

        // Tope de tareas por llamada: un plan grande se parte entre varias.
        private const int TopeTareas = 30;

        // Si la tarea no trae fecha, vence a esta cantidad de días: ninguna queda sin vencimiento.
        private const int DiasVencimientoPorDefecto = 15;

        /// <summary>
        /// Used to resolve the account, load the catalogs and create each task.
        /// </summary>
        private readonly ICrmComercialService _comercial;
        /// <summary>
        /// Used after each task is created, to add the note and its checklist steps.
        /// </summary>
        private readonly ICrmPlannerService _planner;
        /// <summary>
        /// Read once per call to find the caller's responsible or user number, which is the default
        /// responsible.
        /// </summary>
        private readonly ICrmPlannerAccesoService _acceso;

        public PlannerCrearPlanTool(ICrmComercialService comercial, ICrmPlannerService planner,
            ICrmPlannerAccesoService acceso)
        {
            _comercial = comercial;
            _planner = planner;
            _acceso = acceso;

            // Built once per instance. The schema requires only cliente and tareas, and titulo
            // inside each task. A missing tipo or stage is filled in by ExecuteAsync instead.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Crea un plan entero en el Planner en UNA sola llamada (un plan son las tareas de un cliente y un tipo): toda la\r\n" +
                    "idea, desplegada. Cuando el usuario pide \"armá / creá / anotá el plan de X\", es esta tool una vez con todo, nunca\r\n" +
                    "una llamada (ni una tool) por tarea. La primera tarea es la visión general (qué, por qué, alcance y decisiones);\r\n" +
                    "después, una tarea por hito o etapa, con sus subtareas y entregables como pasos del checklist. Si el plan ya tiene\r\n" +
                    "tareas, éstas se suman.\r\n" +
                    "- tareas[].titulo: una línea; tareas[].descripcion: el qué y el porqué, con el detalle técnico que sirva.\r\n" +
                    "- tareas[].pasos: el checklist de la tarea.\r\n" +
                    "- tareas[].vence: AAAA-MM-DD (sin fecha, a 15 días). tareas[].responsable y tareas[].etapa: por nombre o número\r\n" +
                    "  (sin responsable, el usuario; sin etapa, la de arranque del tipo).",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["cliente"] = new JsonObject { ["type"] = "string", ["description"] = "Cliente del plan: nombre, CUIT o número de cuenta." },
                        ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Tipo de las tareas (por nombre o número)." },
                        ["tareas"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["titulo"] = new JsonObject { ["type"] = "string" },
                                    ["descripcion"] = new JsonObject { ["type"] = "string" },
                                    ["pasos"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } },
                                    ["vence"] = new JsonObject { ["type"] = "string", ["description"] = "AAAA-MM-DD" },
                                    ["responsable"] = new JsonObject { ["type"] = "string" },
                                    ["etapa"] = new JsonObject { ["type"] = "string" }
                                },
                                ["required"] = new JsonArray("titulo")
                            }
                        }
                    },
                    ["required"] = new JsonArray("cliente", "tareas")
                },
                Category = ToolCategory.Transralsarenl,
                RequiredCapability = "agent.planner",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(6000, 120)
            };
        }

        public ToolDescriptor Descriptor { get; }

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            // Every service call below gets this company alias, so all lookups and writes go to
            // the caller's data.
            string empresa = context.Principal.AliasDatos;
            try
            {
                // An absent cliente is passed as an empty string rather than null. Any non-null
                // error message from the helper ends the call before the catalogs are read.
                var (cuentaId, nombreCuenta, errCuenta) = await CrmComercialToolComun.CuentaAsync(_comercial, empresa,
                    ToolArguments.GetString(arguments, "cliente") ?? string.Empty, cancellationToken);
                if (errCuenta != null) return ToolResult.Error(errCuenta);

                var cat = await _comercial.ObtenerCatalogosAsync(empresa, cancellationToken);
                // Type names are stripped of their prefix with SinPrefijo. Resolver and the
                // options text therefore work on the bare names.
                var tipos = cat.Tipos.Select(t => (t.Numero, CrmEtapas.SinPrefijo(t.Nombre))).ToList();
                // If the result is null and no error comes back, the single-type fallback below
                // runs.
                var (tipoNullable, errTipo) = CrmComercialToolComun.Resolver("tipo",
                    ToolArguments.GetString(arguments, "tipo"), tipos);
                if (errTipo != null) return ToolResult.Error(errTipo);
                int tipo;
                if (tipoNullable is int tipoElegido)
                {
                    tipo = tipoElegido;
                }
                else
                {
                    // Un plan es de un tipo: con un solo tipo configurado se usa ése; si hay varios, se pregunta.
                    if (tipos.Count != 1)
                        return ToolResult.Error("Falta el tipo del plan. Opciones: " + CrmComercialToolComun.Opciones(tipos) + ". Preguntale cuál.");
                    // Item1 is the type number from the tuple built above.
                    tipo = tipos[0].Item1;
                }

                // Only the stages of the chosen type are offered to Resolver. A stage that belongs
                // to another type therefore cannot be matched.
                var etapas = CrmEtapas.DelTipo(cat, tipo);
                var etapasOp = etapas.Select(e => (e.Numero, e.Etiqueta)).ToList();
                var responsables = cat.Responsables.Select(r => (r.Numero, r.Nombre)).ToList();

                var permisos = await _acceso.PermisosAsync(empresa, cancellationToken);
                // A positive responsable number is used as it is. Otherwise a positive user number
                // is used negated: Responsable 0 and Usuario 7 give -7. If neither is positive,
                // there is no default, and each task must name its own responsable.
                int? activoId = permisos.Responsable > 0 ? permisos.Responsable
                    : (permisos.Usuario > 0 ? -permisos.Usuario : null);
                // A value of zero or less means the type has no stages. This is checked before the
                // tasks are read, because every task needs a stage to fall back to.
                int primera = CrmEtapas.Primera(cat, tipo);
                if (primera <= 0)
                    return ToolResult.Error(
                        "No hay etapas cargadas para ese tipo en el Planner: pedile a quien dirige los planes que las arme.");

                // A missing property, a non-array value and an empty array all give the same
                // error.
                if (!arguments.TryGetProperty("tareas", out var tareasEl)
                    || tareasEl.ValueKind != JsonValueKind.Array || tareasEl.GetArrayLength() == 0)
                    return ToolResult.Error("Falta la lista de tareas.");
                // A list longer than the cap is rejected whole, not cut short. For example, 31
                // tasks create nothing.
                if (tareasEl.GetArrayLength() > TopeTareas)
                    return ToolResult.Error(
                        $"Son muchas tareas de una vez (máximo {TopeTareas}): partilo en varias llamadas.");
                // Primero se arma y se valida TODO el plan: un plan es uno solo, y la mitad creada antes de
                // descubrir un inválido es ruido en el Planner.
                // titulo + descripción de la tarea, y los pasos aparte.
                var futuros = new List<(CrmOportunidadGuardarDTO Depurado, List<string> Pasos, string Titulo)>();
                // Each task is checked in input order, and the first problem found returns at
                // once.
                foreach (var t in tareasEl.EnumerateArray())
                {
                    // A title made only of whitespace trims to empty and counts as missing.
                    string titulo = ToolArguments.GetString(t, "titulo")?.Trim() ?? string.Empty;
                    if (titulo.Length == 0) return ToolResult.Error("Hay una tarea sin título.");

                    // Responsable de la tarea: el suyo, o el del usuario si no lo trajo.
                    var (respNullable, errResp) = CrmComercialToolComun.Resolver("responsable",
                        ToolArguments.GetString(t, "responsable"), responsables);
                    // Etapa: la suya, o la de arranque del tipo.
                    var (etNullable, errEt) = CrmComercialToolComun.Resolver("etapa",
                        ToolArguments.GetString(t, "etapa"), etapasOp);
                    // If both lookups fail, only the responsable error is reported. The message is
                    // prefixed with the task title.
                    if ((errResp ?? errEt) is string errT) return ToolResult.Error($"«{titulo}»: {errT}");

                    // An explicit responsable wins over the caller's default. If both are null,
                    // the error lists the valid options.
                    int? respElegido = respNullable ?? activoId;
                    if (respElegido is not int resp)
                        return ToolResult.Error($"«{titulo}»: falta el responsable. Opciones: {CrmComercialToolComun.Opciones(responsables)}.");
                    DateTime? vence = null;
                    string? hastaTxt = ToolArguments.GetString(t, "vence");
                    if (!string.IsNullOrEmpty(hastaTxt))
                    {
                        // The date must match yyyy-MM-dd exactly under the invariant culture.
                        // Surrounding spaces are trimmed first, and any other layout is rejected.
                        if (!DateTime.TryParseExact(hastaTxt.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var fh))
                            return ToolResult.Error($"«{titulo}»: el vencimiento «{hastaTxt}» no es AAAA-MM-DD.");
                        vence = fh.AddHours(18); // una tarea vence a fin del día, no a la medianoche
                    }

                    // Motivo is always 0. Problema joins the title and the description. Without a
                    // date, the due time is the current local time plus 15 days, with no 18:00
                    // adjustment. Checklist steps are read with PlannerAvanceTool.Lista.
                    futuros.Add((new CrmOportunidadGuardarDTO
                    {
                        Tipo = tipo,
                        Cuenta = cuentaId,
                        Estado = etNullable ?? primera, // sin etapa, la de arranque del tipo
                        Responsable = resp,
                        Motivo = 0,
                        Problema = CrmPlanner.Unir(titulo, ToolArguments.GetString(t, "descripcion")),
                        Vencimiento = vence ?? DateTime.Now.AddDays(DiasVencimientoPorDefecto)
                    }, PlannerAvanceTool.Lista(t, "pasos"), titulo));
                }
                // Tasks are created one at a time, in input order. If a service call throws here,
                // the tasks created in earlier iterations remain.
                var creados = new List<string>();
                foreach (var (d, pasos, titulo) in futuros)
                {
                    // The note and the steps need the Numero returned by the creation, so they
                    // must follow it.
                    var creado = await _comercial.CrearAsync(empresa, d, cancellationToken);
                    await _planner.AnotarAsync(empresa, creado.Numero, "creó la tarea desde Claude", cancellationToken);
                    // Steps are added one call each, in the order given.
                    foreach (var p in pasos)
                        await _planner.AgregarPasoAsync(empresa, creado.Numero, p, cancellationToken);
                    // Produces a line such as "#12 Title (Stage, Name, vence dd/MM/yyyy, 3
                    // pasos)". The steps suffix is left out when there are none. Stage, name and
                    // date come from the created record, not from the input.
                    creados.Add($"#{creado.Numero} {creado.Titulo} ({CrmEtapas.SinPrefijo(creado.EstadoNombre)}, {creado.ResponsableNombre}, vence {creado.Vencimiento:dd/MM/yyyy}" +
                        (pasos.Count > 0 ? $", {pasos.Count} pasos" : string.Empty) + ")");
                }
                // A header with the account name and the count, then one bullet per created task.
                return ToolResult.Ok(
                    $"Plan de {nombreCuenta}: {creados.Count} tarea(s) creada(s).\n- " + string.Join("\n- ", creados));
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
            {
                // Only these three exception types become error results. Any other exception
                // propagates to the caller.
                return ToolResult.Error(ex.Message);
            }
        }
    }
}
