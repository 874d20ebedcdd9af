/*
 * Implements an agent tool that creates or edits one commercial CRM opportunity, shown as a
 * Planner task, in a single call. ExecuteAsync loads the catalogs and validates the due date and
 * the Planner extras up front. It then routes to CrearAsync when there is no positive numero, and
 * to ActualizarAsync otherwise. Both paths resolve names against the catalogs through the shared
 * helpers, save through the commercial service and write a note on the task with the planner
 * service. They finish by applying extras and files through CrmPlannerToolComun.AplicarAsync,
 * whose text is appended to the reply.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Crea o edita una tarea del Planner comercial (oportunidad del CRM) en UNA sola llamada:
/// resuelve los catálogos, da el alta o aplica la edición, y suma prioridad, etiquetas,
/// pasos, comentario y los archivos que el usuario mandó en ese mismo mensaje.
/// </summary>
public sealed partial class CrmRegistrarActividadTool : IAgentTool
{
    /// <summary>
    /// Also used as the descriptor's Name, so changing it changes the name the model calls the tool
    /// by.
    /// </summary>
    public const string ToolName = "crm_registrar_actividad";

    /// <summary>
    /// Used only by CrearAsync when no vencimiento is given: a task created at 10:30 on the 10th
    /// gets a due date of 10:30 on the 25th, since it counts from DateTime.Now.
    /// </summary>
    private const int DiasVencimientoPorDefecto = 15;

    /// <summary>
    /// Commercial service: catalogs, account lookup, and the read, create, modify and close calls
    /// on opportunities.
    /// </summary>
    private readonly ICrmComercialService comercial;
    /// <summary>
    /// Planner service: supplies the config the extras are parsed against, writes activity notes
    /// and applies the extras.
    /// </summary>
    private readonly ICrmPlannerService planner;
    /// <summary>
    /// Used only in CrearAsync, to find the default responsible when none is named.
    /// </summary>
    private readonly ICrmPlannerAccesoService acceso;

    public CrmRegistrarActividadTool(ICrmComercialService comercial, ICrmPlannerService planner, ICrmPlannerAccesoService acceso)
    {
        this.comercial = comercial;
        this.planner = planner;
        this.acceso = acceso;

        // The model reads this description and schema to decide when and how to call the tool. The
        // creation and edit rules it states (15-day default, partial edits, adjuntar_archivos
        // defaults) are implemented in CrearAsync and ActualizarAsync, so text and code must
        // change together.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Crea o edita una tarea del Planner (oportunidad del CRM comercial), completa, en UNA llamada. Usala cuando\r\n" +
                "el usuario pida crear una tarea o un plan, o cambiarle cualquier cosa a una: \"cambiale el título\", \"editá la\r\n" +
                "descripción\", \"pasala a Implementación\", \"dásela a Juan\", \"que venza el viernes\", \"cerrala\", \"reabrila\",\r\n" +
                "\"agregale estos archivos\". No digas que no podés editar algo de esta lista: pasalo.\r\n" +
                "\r\n" +
                "- Sin `numero`: alta. Obligatorios: cliente y titulo (una línea: qué hay que hacer). descripcion opcional\r\n" +
                "  (el detalle, con las palabras del usuario). tipo, etapa y responsable por nombre; sin etapa entra en la\r\n" +
                "  de arranque del tipo; sin responsable, el usuario. Vencimiento por defecto en 15 días. Podés sumar en la\r\n" +
                "  misma llamada prioridad, etiquetas, pasos y un comentario. Los archivos que el usuario mandó en este\r\n" +
                "  mensaje se adjuntan solos (adjuntar_archivos: false para no).\r\n" +
                "- Con `numero`: cambia SÓLO lo que pases. titulo y descripcion se editan por separado (el otro queda\r\n" +
                "  igual). solucion reemplaza la anterior. realizada=true la cierra; reabrir=true la vuelve a abrir.\r\n" +
                "  Para adjuntar los archivos de este mensaje pasá adjuntar_archivos: true.\r\n" +
                "Para un plan entero (varias tareas de un cliente) no: planner_crear_plan, todo en una sola llamada.\r\n" +
                "Leé antes la tarea con crm_oportunidades (numero) si tenés que saber qué tiene. Graba directo, sin\r\n" +
                "confirmación. Contestá con el número de la tarea.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Tarea a editar. Vacío = alta." },
                    ["cliente"] = new JsonObject { ["type"] = "string", ["description"] = "Cuenta por nombre, CUIT o número (en una existente, la pasa a ese cliente)." },
                    ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "Título: una línea, qué hay que hacer." },
                    ["descripcion"] = new JsonObject { ["type"] = "string", ["description"] = "Descripción / detalle (reemplaza la anterior)." },
                    ["problema"] = new JsonObject { ["type"] = "string", ["description"] = "Compatibilidad: título y descripción juntos (la primera línea es el título)." },
                    ["solucion"] = new JsonObject { ["type"] = "string", ["description"] = "Solución / propuesta (reemplaza la anterior)." },
                    ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Tipo de plan (Ventas, Implementación, Soporte…), por nombre o número." },
                    ["estado"] = new JsonObject { ["type"] = "string", ["description"] = "Etapa del tipo, por nombre o número." },
                    ["responsable"] = new JsonObject { ["type"] = "string", ["description"] = "Responsable, por nombre o número." },
                    ["motivo"] = new JsonObject { ["type"] = "string", ["description"] = "Motivo, por nombre o número." },
                    ["vencimiento"] = new JsonObject { ["type"] = "string", ["description"] = "Vencimiento: yyyy-MM-dd (opcional HH:mm)." },
                    ["realizada"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = cerrarla (completada) ahora." },
                    ["reabrir"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = volver a abrir una completada." },
                    ["prioridad"] = new JsonObject { ["type"] = "string", ["description"] = "urgente, importante, media o baja." },
                    ["etiquetas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Etiquetas por nombre (reemplazan las actuales).",
                    },
                    ["pasos"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Pasos nuevos del checklist.",
                    },
                    ["comentario"] = new JsonObject { ["type"] = "string", ["description"] = "Comentario a sumar, con las palabras del usuario." },
                    ["adjuntar_archivos"] = new JsonObject { ["type"] = "boolean", ["description"] = "Adjuntar los archivos de este mensaje (alta: sí por defecto; edición: sólo con true)." },
                },
            },
            Category = ToolCategory.Semantic,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(4000, 90),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        // Only a positive numero reads as an edit, matching the routing in ExecuteAsync; zero,
        // negative or missing reads as creation.
        var numero = ToolArguments.GetInt(arguments, "numero");
        return numero is > 0 ? $"Editando la tarea {numero}" : "Creando una tarea";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The caller's alias scopes every service call made in both paths.
        var alias = context.Principal.Alias;
        try
        {
            // Catalogs are loaded first because both paths resolve type, responsible, stage and
            // reason names against them.
            var catalogos = await comercial.ObtenerCatalogosAsync(alias, cancellationToken);
            // The date is validated before routing, so a malformed vencimiento fails before the
            // task is read or written.
            var (vencimiento, errorFecha) = Fecha(ToolArguments.GetString(arguments, "vencimiento"));
            if (errorFecha is not null)
            {
                return ToolResult.Error(errorFecha);
            }
            // Extras (priority, tags, steps, comment) are parsed against the planner config here,
            // so their errors also stop the call before anything is saved.
            var (extras, errorSeguimiento) = CrmPlannerToolComun.Extras(arguments, planner.LeerConfig(alias));
            if (errorSeguimiento is not null)
            {
                return ToolResult.Error(errorSeguimiento);
            }
            // The pattern requires an int greater than zero, so a missing, zero or negative numero
            // all create a new task.
            return ToolArguments.GetInt(arguments, "numero") is int numero and > 0
                ? await ActualizarAsync(alias, numero, arguments, catalogos, vencimiento, extras, context, cancellationToken)
                : await CrearAsync(alias, arguments, catalogos, vencimiento, extras, context, cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become error results for the model; any other
            // exception propagates out of the tool.
            return ToolResult.Error(ex.Message);
        }
    }

    private async Task<ToolResult> CrearAsync(string alias, JsonElement arguments, CrmComercialCatalogosDTO catalogos, DateTime? vencimiento, CrmPlannerToolComun.ExtrasPedidos extras, ToolExecutionContext context, CancellationToken ct)
    {
        var cliente = ToolArguments.GetString(arguments, "cliente")?.Trim();
        // With no current task, title and description come only from the arguments; an empty title
        // means neither titulo nor a usable problema was passed.
        var problema = Problema(arguments, actual: null);
        if (string.IsNullOrEmpty(cliente) || string.IsNullOrEmpty(CrmPlanner.Titulo(problema)))
        {
            return ToolResult.Error("Para crear la tarea faltan el cliente y el título. Preguntale lo que falte.");
        }
        var (cuenta, cuentaNombre, errorCuenta) = await CrmComercialToolComun.CuentaAsync(comercial, alias, cliente, ct);
        if (errorCuenta is not null)
        {
            return ToolResult.Error(errorCuenta);
        }
        // Type names have their prefix stripped, both for matching what the model passes and for
        // listing the options.
        var tipos = catalogos.Tipos.Select(t => (t.Numero, CrmEtapas.SinPrefijo(t.Nombre))).ToList();
        var (tipo, errorTipo) = CrmComercialToolComun.Resolver("tipo", ToolArguments.GetString(arguments, "tipo"), tipos);
        if (errorTipo is not null)
        {
            return ToolResult.Error(errorTipo);
        }
        if (tipo is null)
        {
            // With no type named, a catalog with exactly one type uses it; with zero or several,
            // the model is told to ask.
            if (tipos.Count != 1)
            {
                return ToolResult.Error($"Falta el tipo de plan. Opciones: {CrmComercialToolComun.Opciones(tipos)}. Preguntale cuál.");
            }
            tipo = tipos[0].Numero;
        }
        var responsables = catalogos.Responsables.Select(r => (r.Numero, r.Nombre)).ToList();
        var (responsable, errorResp) = CrmComercialToolComun.Resolver("responsable", ToolArguments.GetString(arguments, "responsable"), responsables);
        if (errorResp is not null)
        {
            return ToolResult.Error(errorResp);
        }
        if (responsable is null)
        {
            var permisos = await acceso.PermisosAsync(alias, ct);
            // Default responsible: the caller's Responsable if positive, otherwise the caller's
            // Usuario negated (Usuario 7 with no Responsable gives -7). With neither positive, the
            // error below asks for one.
            responsable = permisos.Responsable > 0 ? permisos.Responsable : (permisos.Usuario > 0 ? -permisos.Usuario : null);
        }
        if (responsable is null)
        {
            return ToolResult.Error($"Falta el responsable. Opciones: {CrmComercialToolComun.Opciones(responsables)}. Preguntale cuál.");
        }
        // Stages depend on the type, so they are resolved only once the type is fixed.
        var etapas = Etapas(catalogos, tipo.Value);
        var (estado, errorEtapa) = CrmComercialToolComun.Resolver("etapa", ToolArguments.GetString(arguments, "estado"), etapas);
        var (motivo, errorMotivo) = CrmComercialToolComun.Resolver("motivo", ToolArguments.GetString(arguments, "motivo"), catalogos.Motivos.Select(m => (m.Numero, m.Nombre)).ToList());
        // When both stage and reason fail, the stage error is the one reported.
        if ((errorEtapa ?? errorMotivo) is not null)
        {
            return ToolResult.Error((errorEtapa ?? errorMotivo)!);
        }
        if (estado is null)
        {
            // With no stage named, the type's first stage is used; a result of zero or less means
            // the type has no stages.
            var primera = CrmEtapas.Primera(catalogos, tipo.Value);
            estado = primera > 0 ? primera : null;
        }
        // The reason is optional; 0 is stored when none was named.
        motivo = motivo ?? 0;
        if (estado is null)
        {
            return ToolResult.Error("No hay etapas cargadas en el Planner: pedile a quien dirige los planes que las arme.");
        }
        var ventanaReaccion = vencimiento ?? DateTime.Now.AddDays(DiasVencimientoPorDefecto);
        var solucion = ToolArguments.GetString(arguments, "solucion")?.Trim();
        // The third argument is true here and false in ActualizarAsync, which matches the
        // descriptor: files attach by default on creation but only on request when editing.
        var archivos = CrmPlannerToolComun.Archivos(arguments, context, true);
        var nueva = new CrmOportunidadGuardarDTO
        {
            Tipo = tipo.Value, Cuenta = cuenta, Estado = estado.Value,
            Responsable = responsable.Value, Motivo = motivo.Value,
            Problema = problema, Solucion = string.IsNullOrEmpty(solucion) ? null : solucion,
            Vencimiento = ventanaReaccion,
        };
        var creada = await comercial.CrearAsync(alias, nueva, ct);
        // The note is written before the extras are applied, so the creation is recorded even if
        // something later in the call fails.
        await planner.AnotarAsync(alias, creada.Numero, "creó la tarea con Selrovik", ct);
        var aplicar = await CrmPlannerToolComun.AplicarAsync(planner, alias, creada.Numero, extras, archivos, ct);
        // The text returned by AplicarAsync is appended right after the closing period of the
        // reply.
        return ToolResult.Ok($"Tarea #{creada.Numero} creada: «{creada.Titulo}», {creada.CuentaNombre}, {CrmEtapas.SinPrefijo(creada.EstadoNombre)}, " +
            $"responsable {creada.ResponsableNombre}, vence {creada.Vencimiento:dd/MM/yyyy}.{aplicar}");
    }

    /// <summary>
    /// Edición: cambia sólo lo que se pasó (cliente, título/descripción, solución, tipo, etapa, responsable, motivo,
    /// vencimiento), la cierra (realizada) o la reabre, y suma los extras del Planner. Contesta qué cambió.
    /// </summary>
    private async Task<ToolResult> ActualizarAsync(string alias, int numero, JsonElement arguments, CrmComercialCatalogosDTO catalogos, DateTime? vencimiento, CrmPlannerToolComun.ExtrasPedidos extras, ToolExecutionContext context, CancellationToken ct)
    {
        // The current task is read first, and the DTO below starts as a full copy of it, which is
        // what keeps edits partial: fields not touched afterwards are saved unchanged.
        var actual = await comercial.ObtenerAsync(alias, numero, ct);
        if (actual is null)
        {
            return ToolResult.Error($"No existe la tarea {numero}.");
        }
        // Holds one readable label per real change; it decides whether to save, whether to write a
        // note, and what the reply says.
        var cambios = new List<string>();
        var dto = new CrmOportunidadGuardarDTO
        {
            Tipo = actual.Tipo, Cuenta = actual.Cuenta, Estado = actual.Estado, Responsable = actual.Responsable,
            Motivo = actual.Motivo, Problema = actual.Problema, Solucion = actual.Solucion, FechaAlta = actual.FechaAlta,
            Vencimiento = actual.Vencimiento, Realizada = actual.Realizada, Pago = actual.Pago,
        };

        if (ToolArguments.GetString(arguments, "cliente")?.Trim() is { Length: > 0 } cliente)
        {
            var (cuenta, cuentaNombre, errorCuenta) = await CrmComercialToolComun.CuentaAsync(comercial, alias, cliente, ct);
            if (errorCuenta is not null)
            {
                return ToolResult.Error(errorCuenta);
            }
            // Only a different account counts as a change; naming the task's current client adds
            // nothing.
            if (cuenta != dto.Cuenta) { dto.Cuenta = cuenta; cambios.Add("cliente " + cuentaNombre); }
        }
        var tipos = catalogos.Tipos.Select(t => (t.Numero, CrmEtapas.SinPrefijo(t.Nombre))).ToList();
        var (tipo, errorTipo) = CrmComercialToolComun.Resolver("tipo", ToolArguments.GetString(arguments, "tipo"), tipos);
        var responsables = catalogos.Responsables.Select(r => (r.Numero, r.Nombre)).ToList();
        var (responsable, errorResp) = CrmComercialToolComun.Resolver("responsable", ToolArguments.GetString(arguments, "responsable"), responsables);
        var motivos = catalogos.Motivos.Select(m => (m.Numero, m.Nombre)).ToList();
        var (motivo, errorMotivo) = CrmComercialToolComun.Resolver("motivo", ToolArguments.GetString(arguments, "motivo"), motivos);
        // Stages are taken from the newly named type, or else the current type, so changing type
        // and stage in one call validates the stage against the new type.
        var etapas = Etapas(catalogos, tipo ?? dto.Tipo);
        var (estado, errorEtapa) = CrmComercialToolComun.Resolver("etapa", ToolArguments.GetString(arguments, "estado"), etapas);
        // All four resolutions run before any check; the first error found, in the order type,
        // responsible, stage, reason, is returned.
        if ((errorTipo ?? errorResp ?? errorEtapa ?? errorMotivo) is { } error)
        {
            return ToolResult.Error(error);
        }
        // Each field is set only when resolved and different, so naming the current responsible or
        // stage adds no change.
        if (tipo is int t && t != dto.Tipo) { dto.Tipo = t; cambios.Add("tipo " + Nombre(tipos, t)); }
        if (responsable is int r && r != dto.Responsable) { dto.Responsable = r; cambios.Add("responsable " + Nombre(responsables, r)); }
        if (estado is int e && e != dto.Estado) { dto.Estado = e; cambios.Add("etapa " + Nombre(etapas, e)); }
        if (motivo is int m && m != dto.Motivo) { dto.Motivo = m; cambios.Add("motivo " + Nombre(motivos, m)); }

        var problema = Problema(arguments, actual);
        // The text is replaced only when one of the three text arguments was passed and the merged
        // result differs from the stored Problema.
        if (new[] { "titulo", "descripcion", "problema" }.Any(a => ToolArguments.GetString(arguments, a) is not null)
            && problema != actual.Problema)
        {
            dto.Problema = problema;
            cambios.Add("título «" + Corto(CrmPlanner.Titulo(problema)) + "»");
        }
        // A blank solution is ignored rather than clearing the stored one; a non-empty one is
        // recorded as a change without comparing it to the stored value.
        if (ToolArguments.GetString(arguments, "solucion")?.Trim() is { Length: > 0 } solucion)
        {
            dto.Solucion = solucion;
            cambios.Add("solución «" + Corto(solucion) + "»");
        }
        if (vencimiento is { } vence && vence != dto.Vencimiento)
        {
            dto.Vencimiento = vence;
            // The invariant culture keeps the slashes in the label whatever the server culture is.
            cambios.Add("vence " + vence.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        }
        // Reopening applies only to a closed task (Realizada set); clearing Realizada is saved by
        // the regular modify call below.
        if (ToolArguments.GetBool(arguments, "reabrir") is true && dto.Realizada is not null)
        {
            dto.Realizada = null;
            cambios.Add("reabierta");
        }

        if (cambios.Count > 0)
        {
            // If ModificarAsync returns null, the task read earlier is kept for the closing check
            // and the reply.
            actual = await comercial.ModificarAsync(alias, numero, dto, ct) ?? actual;
        }
        // Closing is a separate call made after the save and checked against the possibly
        // refreshed task. On a closed task, reabrir and realizada together reopen it and, when the
        // save returns the reopened task, close it again.
        if (ToolArguments.GetBool(arguments, "realizada") is true && actual.Realizada is null)
        {
            actual = await comercial.MarcarRealizadaAsync(alias, numero, new CrmOportunidadRealizarDTO(), ct) ?? actual;
            cambios.Add("cerrada");
        }
        if (cambios.Count > 0)
        {
            // The note lists every change, including "cerrada", and is skipped when nothing
            // changed.
            await planner.AnotarAsync(alias, numero, "editó la tarea con Selrovik: " + string.Join(", ", cambios), ct);
        }
        // Extras are applied even when no data field changed; files are included only when
        // adjuntar_archivos is true.
        var aplicar = await CrmPlannerToolComun.AplicarAsync(planner, alias, numero, extras, CrmPlannerToolComun.Archivos(arguments, context, false), ct);
        // An unchanged task with no extras gets a distinct reply, so the model can tell the user
        // that nothing was requested.
        return ToolResult.Ok(cambios.Count == 0 && string.IsNullOrEmpty(aplicar)
            ? $"La tarea #{numero} quedó como estaba: no se pidió ningún cambio."
            : $"Tarea #{numero} «{actual.Titulo}»: {(cambios.Count == 0 ? "sin cambios en los datos" : string.Join(", ", cambios))}.{aplicar}");
    }

    /// <summary>Título y descripción: los pasados o, si faltan, los de la tarea actual; "problema" por compatibilidad.</summary>
    private static string Problema(JsonElement arguments, CrmOportunidadDTO? actual)
    {
        var titulo = ToolArguments.GetString(arguments, "titulo")?.Trim();
        var descripcion = ToolArguments.GetString(arguments, "descripcion")?.Trim();
        // The legacy problema argument is used only when titulo is empty and descripcion is
        // absent. An empty descripcion (after trim) still blocks it, because only null counts as
        // absent.
        if (string.IsNullOrEmpty(titulo) && descripcion is null)
        {
            var problema = ToolArguments.GetString(arguments, "problema")?.Trim();
            if (problema is { Length: > 0 })
            {
                // Problema is split into its title and description and joined again, so it is
                // stored in the same shape as titulo plus descripcion.
                return CrmPlanner.Unir(CrmPlanner.Titulo(problema), CrmPlanner.Descripcion(problema));
            }
        }
        // Missing parts fall back to the current task: a blank titulo keeps the old title, while
        // an empty descripcion replaces the old description with empty text. On creation actual is
        // null, so missing parts stay null.
        return CrmPlanner.Unir(string.IsNullOrEmpty(titulo) ? actual?.Titulo : titulo, descripcion ?? actual?.Descripcion);
    }

    /// <summary>
    /// Converts one type's stages to the number and label pairs that Resolver and Nombre work with.
    /// </summary>
    private static List<(int Numero, string Nombre)> Etapas(CrmComercialCatalogosDTO catalogos, int tipo) =>
        [.. CrmEtapas.DelTipo(catalogos, tipo).Select(e => (e.Numero, e.Etiqueta))];

    /// <summary>yyyy-MM-dd, con hora opcional. El error llega listo para el modelo.</summary>
    private static (DateTime? Fecha, string? Error) Fecha(string? texto)
    {
        // An absent or blank date is not an error: both returned values are null.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return (null, null);
        }
        // Only the exact FormatosFecha patterns parse, with the invariant culture and no time-zone
        // handling. A value with a zone suffix or in month-first order fails with the message
        // below.
        return DateTime.TryParseExact(texto.Trim(), FormatosFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? (fecha, null)
            : (null, $"No entendí la fecha «{texto}»: usá yyyy-MM-dd (y HH:mm si tiene hora).");
    }

    /// <summary>
    /// An unknown number falls back to its digits (42 becomes "42"), because FirstOrDefault on the
    /// tuple list yields a default tuple with a null Nombre.
    /// </summary>
    private static string Nombre(List<(int Numero, string Nombre)> opciones, int numero) =>
        opciones.FirstOrDefault(o => o.Numero == numero).Nombre ?? numero.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps change labels short: text over 120 characters keeps its first 120 plus an ellipsis, so
    /// a 200-character title loses its last 80.
    /// </summary>
    private static string Corto(string texto) => texto.Length <= 120 ? texto : texto[..120] + "…";

    /// <summary>
    /// Besides the yyyy-MM-dd forms the schema describes, day-first slash dates with an optional
    /// time are accepted too.
    /// </summary>
    private static readonly string[] FormatosFecha =
    [
        "yyyy-MM-dd",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "dd/MM/yyyy", "dd/MM/yyyy HH:mm",
    ];
}
