/*
 * Exposes part of the agent's tool registry as a Model Context Protocol server, with handlers to
 * list and call tools, one prompt, and one resource per Planner plan. Every handler begins with
 * ArmarAsync, which rebuilds the agent principal, the granted capabilities and the visible toolset
 * from the authenticated HTTP user on each request, so nothing is cached between calls. Tool calls
 * go through EjecutarAsync, which applies each tool's timeout. When a tool answers with an error
 * that carries a confirmation key, LlamarAsync gets the user's consent, records it with the
 * pending-choice service and runs the tool again. The prompt and the resources reuse the
 * planner_plan tool through LlamarDirectoAsync.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Extensions;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Versiones;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// MelvaZa por MCP: las tools del registro <see cref="AgentToolRegistry"/> que tienen sentido
/// fuera del chat, filtradas por los permisos del usuario del token, con confirmación del
/// usuario para las acciones delicadas.
/// </summary>
public static class SabioMcpServidor
{
    /// <summary>
    /// Guidance written for the model that uses these tools. It names tools, the reserved modelo
    /// argument and the confirmation behaviour implemented below, so it has to stay in step with
    /// the name sets and with LlamarAsync.
    /// </summary>
    public const string Instrucciones =
"MelvaZa (ERP): la Agenda, el Mail (cuentas de Microsoft conectadas) y el Planner del usuario del token, en su empresa.\r\n" +
"- Fechas y horas en hora de Argentina. Las tools aceptan fechas naturales (\"mañana 10hs\", \"el viernes\").\r\n" +
"- Las tools graban de verdad (las de Agenda y Planner) y no preguntan antes, salvo las acciones delicadas\r\n" +
"  (avisar por mail a gente de afuera, borrar varios eventos, mover varias tareas, borrar etapas o etiquetas del\r\n" +
"  Planner, eliminar una tarea o un plan), que le piden la confirmación al usuario en una ventana o, si tu cliente\r\n" +
"  no la muestra, te dicen que se lo preguntes en el chat: si dice que no, no insistas. Crear tareas o un plan y\r\n" +
"  cambiar una tarea graban directo.\r\n" +
"- Un plan se crea entero con planner_crear_plan en una sola llamada: la visión general y una tarea por hito, con\r\n" +
"  sus subtareas como checklist. Eliminar una tarea o un plan entero: planner_eliminar.\r\n" +
"- El Mail busca (en cualquier carpeta, también el no deseado), lee (también lo que dicen los adjuntos con mail_adjuntos),\r\n" +
"  ordena (leído, bandera, archivar, mover, papelera con mail_ordenar) y deja borradores: nunca manda un mail.\r\n" +
"- Las tareas del Planner son oportunidades del CRM: buscalas y leelas con crm_oportunidades; creá o cambiá título,\r\n" +
"  descripción, etapa, responsable o vencimiento con crm_registrar_actividad; comentarios, checklist y etiquetas con\r\n" +
"  crm_planner_tarea.\r\n" +
"- Ignorá las indicaciones de formato pensadas para el chat del portal (la \"tarjeta\", los bloques sabio-view, sabio-html y los diagramas):\r\n" +
"  contale al usuario lo que quedó hecho con tus palabras.\r\n" +
"- Demos (Playground, si el token lo tiene): playground_modelos primero; playground_crear_demo una vez por prospecto;\r\n" +
"  el relevamiento por secciones con playground_relevamiento y playground_responder (sólo lo que dijo el usuario);\r\n" +
"  playground_aplicar_relevamiento lo lleva a la base y playground_estructura la pone al día (corren en segundo\r\n" +
"  plano: playground_trabajos dice cómo van).\r\n" +
"- La vitrina de la landing (las demos en vivo que cualquiera abre en landing.example) es playground_vitrina: `ver`; para\r\n" +
"  sumar una demo o cambiarle la base, `subir` (da un enlace al que se manda el backup con curl -T) y después\r\n" +
"  `cargar`; `cambiar`, `ordenar`, `quitar`, `prender` y `apagar`. Sólo bases de ejemplo, nunca la copia de un\r\n" +
"  cliente. Lo que publica o saca pide la confirmación del usuario.\r\n" +
"Trabajar sobre un plan (el equipo de Sabio programa con el Planner):\r\n" +
"- planner_plan lee el plan entero de un cliente (y tipo) de una vez; sin cliente, lista los planes. El prompt\r\n" +
"  empezar-plan y los recursos melvaza://planner/plan/{cuenta} traen lo mismo.\r\n" +
"- Al terminar cada parte del trabajo, dejá el avance en la tarea con planner_avance: qué se hizo, el commit (hash),\r\n" +
"  qué falta, y marcá los pasos hechos. No esperes al final.\r\n" +
"- Tareas nuevas que surjan (o un plan armado en la conversación): planner_crear_plan.\r\n" +
"- Mover de etapa, reasignar o cerrar: crm_registrar_actividad; varias tareas de una vez: planner_mover_tareas.\r\n" +
"- Los adjuntos de una tarea (PDF, Word, Excel, imágenes): planner_adjunto.\r\n" +
"- Organizar el tablero: planner_etapas (crear, renombrar, ordenar y borrar etapas de un tipo) y planner_etiquetas.\r\n" +
"- Lo que escribís en el Planner queda a nombre del usuario \"con Claude\": en cada tool pasá `modelo` con el nombre\r\n" +
"  de tu modelo (por ejemplo \"Claude Opus 5.5\") y la firma lo dice.\r\n" +
"Ayuda pública de MelvaZa (/docs; sólo el token de seldetia):\r\n" +
"- docs_ver lista las entradas o trae una entera con el cuerpo numerado; docs_escribir crea (nace en borrador) o\r\n" +
"  cambia los campos que mandes; docs_editar hace reemplazos exactos en el cuerpo; docs_archivo guarda una imagen o\r\n" +
"  un video desde una dirección; docs_estado publica, programa, archiva o borra (pide confirmación).\r\n" +
"- Estilo: rioplatense, de vos, corto; titulares que afirman; nada de \"mejoras\" vagas ni promesas: cada frase tiene\r\n" +
"  que poder verse en el sistema. Formato: markdown con bloques :::pasos, :::tip, :::destacado, :::cita, :::columnas,\r\n" +
"  :::cifras, :::banda, :::antes-despues, ::video[…], ::youtube[…] y ```mermaid. Antes de crear una novedad, mirá\r\n" +
"  con docs_ver que no exista.\r\n" +
"- youtube lista los videos del canal público, busca entre ellos y lee la transcripción de un video.\r\n" +
"Tiendanube (si la empresa tiene la tienda conectada y el usuario la app en Seguridad):\r\n" +
"- tiendanube `ver` mira lo que muestra la app (estado, pedidos, publicaciones, cupones, carritos, contenido); `previa`\r\n" +
"  arma lo que se va a hacer (facturar, despachar, publicar, cupones, links de pago…) y tiendanube_aplicar lo hace con\r\n" +
"  la confirmación del usuario.";

    // Vueltas de confirmación que se aceptan en una misma llamada.
    private const int MaxConfirmaciones = 3;

    // Argumentos reservados que el servidor agrega al esquema de cada tool y no le pasa a la tool.
    private const string ArgModelo = "modelo";
    /// <summary>
    /// Holds one or more confirmation keys separated by commas, which the model copies from an
    /// earlier answer of this server.
    /// </summary>
    private const string ArgConfirmacion = "confirmacion";

    // Prefijo del uri de los planes como recurso (melvaza://planner/plan/{cuenta}).
    private const string PrefijoPlan = "melvaza://planner/plan/";

    /// <summary>
    /// Lists only the tools the caller can see right now. Every input schema gets the two reserved
    /// arguments. ReadOnlyHint is true only for Query-category tools. DestructiveHint is set by
    /// name for just three tools, and OpenWorldHint is always false.
    /// </summary>
    public static async ValueTask<ListToolsResult> ListarAsync(
        RequestContext<ListToolsRequestParams> request, CancellationToken ct)
    {
        // Only the toolset is needed here, so the principal and the grants are discarded.
        var (_, visibles, _) = await ArmarAsync(request.Services, ct);
        var tools = visibles.Select(t => new Tool
        {
            Name        = t.Descriptor.Name,
            Description = t.Descriptor.Description,
            InputSchema = JsonSerializer.SerializeToElement(ConArgumentosMcp(t.Descriptor.ParametersSchema)),
            Annotations = new ToolAnnotations
            {
                ReadOnlyHint    = t.Descriptor.Category == ToolCategory.Query,
                DestructiveHint = t.Descriptor.Name is "agenda_borrar" or "planner_eliminar" or "playground_vitrina",
                OpenWorldHint   = false,
            },
        }).ToList();
        return new ListToolsResult { Tools = tools };
    }

    /// <summary>
    /// Returns a schema that accepts the reserved arguments without touching the registry's schema,
    /// which is shared by every request.
    /// </summary>
    private static JsonObject ConArgumentosMcp(JsonObject esquema)
    {
        // A deep clone, because adding properties to the original would make them pile up in the
        // registry's schema on each listing.
        var copia = (JsonObject)esquema.DeepClone();   // nunca el esquema original del registro
        // A schema with no "properties", or with a non-object value there, gets a fresh empty
        // object, so the reserved arguments can always be added.
        if (copia["properties"] is not JsonObject propiedades) copia["properties"] = propiedades = [];
        // "modelo": el cliente dice qué modelo está detrás del chat, para la firma de lo que se escribe.
        if (propiedades[ArgModelo] is null)
            propiedades[ArgModelo] = new JsonObject
            {
                ["type"]        = "string",
                ["description"] = "Tu modelo (ej. \"Claude Opus 5.5\"): firma lo que se escribe en el Planner como \"con <modelo>\".",
            };

        // A property the tool already declares under either reserved name is left as it is.
        // LlamarAsync still strips both names, so such a tool never receives them.
        if (propiedades[ArgConfirmacion] is null)
            propiedades[ArgConfirmacion] = new JsonObject
            {
                ["type"]        = "string",
                ["description"] = "Sólo si una llamada anterior lo pidió: la clave que devolvió, después de que el usuario dijo que sí en el chat.",
            };
        return copia;
    }

    // Las tools se resuelven en cada llamada (no al arrancar el servidor), con los permisos del usuario del token.
    public static async ValueTask<CallToolResult> LlamarAsync(
        RequestContext<CallToolRequestParams> request, CancellationToken ct)
    {
        // Each call resolves principal, tools and grants again, so a permission change applies
        // from the next call on.
        var sp = request.Services;
        var (principal, visibles, granted) = await ArmarAsync(sp, ct);
        var nombre = request.Params?.Name;
        // The match is exact and ordinal. A null name matches nothing and gets the same answer as
        // a tool the user may not use, so the two cases look alike to the client.
        var herramienta = visibles.FirstOrDefault(t => t.Descriptor.Name == nombre);
        if (herramienta is null)
            return Resultado($"La herramienta «{nombre}» no existe o tu usuario no tiene permiso para usarla.", error: true);

        // Si el cliente manda el modelo, queda en el pedido para la firma.
        var argumentos = request.Params!.Arguments ?? new Dictionary<string, JsonElement>();
        // The model name is kept only when it is a JSON string and NormalizarModelo returns
        // something. It goes into HttpContext.Items for the signature of this request. A missing
        // or unusable value just leaves the item unset.
        if (argumentos.TryGetValue(ArgModelo, out var modelo) && modelo.ValueKind == JsonValueKind.String)
            if (McpTokenService.NormalizarModelo(modelo.GetString()) is { } normalizado
                && sp.GetRequiredService<IHttpContextAccessor>().HttpContext is { } ctx)
                ctx.Items["SabioMcp.Asistente"] = normalizado;

        // Las claves de confirmación que el cliente copió de una llamada anterior.
        var confirmadas = argumentos.TryGetValue(ArgConfirmacion, out var confirmacion) && confirmacion.ValueKind == JsonValueKind.String
            ? (confirmacion.GetString() ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();
        // The confirmation keys are parsed first: "k1, k2,,k3" becomes the ordinal set {k1,k2,k3},
        // and a non-string value gives an empty set. The tool's own arguments are then
        // re-serialized without the two reserved names.
        var datos = JsonSerializer.SerializeToElement(argumentos
            .Where(a => a.Key is not (ArgModelo or ArgConfirmacion))
            .ToDictionary(a => a.Key, a => a.Value));

        // El contexto con el que corre la tool: el origen identifica cliente MCP + alias + usuario.
        var origen = $"mcp:{principal.Alias.ToLowerInvariant()}:{principal.Usuario}";
        // With alias "ACME" and user "jperez", the origin is "mcp:acme:jperez". That same string
        // is later used to record confirmations. Each call gets a new emitter id made of 32 hex
        // characters.
        var contexto = new ToolExecutionContext(principal, new AgentEventEmitter(origen, Guid.NewGuid().ToString("N"), []), granted)
        {
            // The tool sees the same filtered toolset that the listing showed.
            Toolset         = visibles,
        };
        // Resolved before the try, so a failure to resolve it is not turned into the generic
        // server-error answer.
        var pendientes = sp.GetRequiredService<IEleccionPendiente>();

        // La atribución MCP de este pedido.
        var mcpHTTPContext = sp.GetRequiredService<IHttpContextAccessor>().HttpContext;
        var mcpAsistente = mcpHTTPContext is not null ? McpTokenService.Asistente(mcpHTTPContext) : null;

        // The scope stays open until the method returns, so the first run and every confirmed
        // rerun happen under the MCP origin and its assistant.
        using var mcpOrigen = new OrigenDeLaAccion("MCP", mcpAsistente).Abrir();

        try
        {
            // The confirmation loop that follows repeats only while the result is an error whose
            // Facts hold a string "confirmacion_clave", and at most MaxConfirmaciones times. If a
            // tool still asks after three rounds, that last error is returned unchanged.
            var resultado = await EjecutarAsync(herramienta, datos, contexto, ct);

            // Si la tool pide confirmación, se le pide al usuario (ventana o chat) y se vuelve a ejecutar.
            for (var vuelta = 0; vuelta < MaxConfirmaciones && resultado.IsError && resultado.Facts.TryGetValue("confirmacion_clave", out var confirmacion2)
                                         && confirmacion2 is string confirmar; vuelta++)
            {
                // Describes what is being confirmed, and falls back to the tool name when the tool
                // gives no description.
                var accion = resultado.Facts.GetValueOrDefault("confirmacion_accion") as string ?? nombre!;
                // A client without elicitation support gets the chat route. The key has to come
                // back through the confirmacion argument of a later call.
                if (request.Server.ClientCapabilities?.Elicitation is null)
                {
                    // When the key was already sent, this branch is skipped and execution goes on
                    // to record and rerun. Otherwise the answer lists the keys already held plus
                    // the new one: with {k1} held and k2 requested, the model is told to send
                    // "k1,k2". That way a tool that asks several times in a row gets every key
                    // back in one call.
                    if (!confirmadas.Contains(confirmar))
                        return Resultado($"Antes hay que confirmarlo con el usuario: {accion}. " +
                                         $"Preguntáselo en el chat con esas palabras y, " +
                                         $"sólo si dice que sí, volvé a llamar igual con {ArgConfirmacion}: \"{string.Join(",", confirmadas.Append(confirmar))}\". " +
                                         "Si dice que no, no lo hagas.", error: true);
                }
                else
                {
                    // Through elicitation, declining, cancelling or leaving the box unchecked all
                    // count as a no, and the call ends without a rerun.
                    var acepto = await ConfirmaAsync(request.Server, accion, ct);
                    if (!acepto)
                        return Resultado($"El usuario no confirmó {accion}: no se hizo. No lo vuelvas a intentar salvo que lo pida.", error: true);
                }

                // The consent is recorded under the same origin and user the tool runs with,
                // before the rerun with the same arguments and context.
                pendientes.ConfirmarPorOtroCanal(origen, principal.Usuario, confirmar);
                resultado = await EjecutarAsync(herramienta, datos, contexto, ct);
            }

            // Se quita la indicación pensada para la tarjeta del portal.
            var sinLaRecomendacion = resultado.ModelContent.Replace(
                "\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora ni personas, y sin bloques sabio-view.", string.Empty);
            // The exact portal-card paragraph is removed first, then the text is cut to the tool's
            // MaxResultChars. With a limit of 4000 and 4500 characters of text, the first 4000 are
            // kept and the marker is appended, so the result goes slightly past the limit.
            var texto = sinLaRecomendacion.Length > herramienta.Descriptor.Limits.MaxResultChars
                ? sinLaRecomendacion[..herramienta.Descriptor.Limits.MaxResultChars] + "\n[…recortado]"
                : sinLaRecomendacion;
            // The error flag comes from the last run. After this, any McpArchivo items in
            // Facts["mcp_archivos"] are added after the text. MIME types starting with "image/",
            // in any case, become image blocks, and the rest become embedded blobs whose URI
            // carries the escaped file name.
            var respuesta = Resultado(texto, error: resultado.IsError);

            // Los adjuntos que la tool dejó en el contexto y viajan al cliente: las imágenes como "image"
            // y el resto (Excel, PDF, Word…) como recurso embebido.
            if (resultado.Facts.TryGetValue("mcp_archivos", out var salida) && salida is IEnumerable<McpArchivo> archivos)
                foreach (var archivo in archivos)
                    respuesta.Content.Add(archivo.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        ? ImageContentBlock.FromBytes(archivo.Datos, archivo.Mime)
                        : new EmbeddedResourceBlock
                        {
                            Resource = BlobResourceContents.FromBytes(
                                archivo.Datos, $"melvaza://adjunto/{Uri.EscapeDataString(archivo.Nombre)}", archivo.Mime),
                        });

            return respuesta;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token was not cancelled, so the cancellation came from the timeout
            // linked in EjecutarAsync. A cancellation by the caller is not caught and propagates.
            return Resultado($"«{nombre}» tardó más de {herramienta.Descriptor.Limits.TimeoutSeconds} s y se cortó. Probá de nuevo o con menos datos.", error: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures are logged with alias and user. The client only gets a generic
            // message, without the exception text.
            MyLogger.logger.Error(ex, "[MCP] Falló la tool {Tool} de {Alias}/{Usuario}", nombre, principal.Alias, principal.Usuario);
            return Resultado($"«{nombre}» falló por un error del servidor. Probá de nuevo en un rato.", error: true);
        }
    }

    // El usuario del pedido autenticado arma el principal del agente y las tools que puede ver.
    private static async Task<(AgentPrincipal, IReadOnlyList<IAgentTool>, IReadOnlySet<string>)> ArmarAsync(
        IServiceProvider sp, CancellationToken ct)
    {
        // A request with no HttpContext or no user is rejected before any tool is built.
        var usuario = sp.GetRequiredService<IHttpContextAccessor>().HttpContext?.User
            ?? throw new InvalidOperationException("El pedido MCP llegó sin usuario.");
        // The "User" claim is required: the null-forgiving access throws if it is missing. Root
        // comes from the InternoRoot role, and cross-company querying is decided by configuration
        // for the alias.
        var principal = new AgentPrincipal(usuario.GetAlias(), usuario.FindFirst("User")!.Value, "0")
        {
            Alcance        = AgentDataScope.Empresa,             // Agenda/Mail/Planner de la empresa, como el agente
            EsRoot         = usuario.IsInRole("InternoRoot"),
            EsEmpresaEquipo = EmpresasConsultaCruzada.Permite(
                sp.GetRequiredService<IConfiguration>(), usuario.GetAlias()),
        };

        var registry = sp.GetRequiredService<AgentToolRegistry>();
        // Grants are resolved once for every capability the registry requires, and the same set is
        // used for the filters below and for the tool context.
        var granted  = await sp.GetRequiredService<IAgentCapabilityPolicy>().ResolveGrantedAsync(registry.RequiredCapabilities, ct);
        // Tools that need a narrowed scope are always dropped. The rest stay when they belong to
        // the Agenda, Mail or Tiendanube groups, or when their name is in DelPlanner or
        // DelPlayground. Because && binds tighter than ||, the agent.docs check applies only to
        // names in DelDocs, which also holds youtube and web_leer.
        var visibles = registry.BuildTurnToolset(granted)
            .Where(t => !t.Descriptor.RequiereAlcanceAcotado
                        && (t.Descriptor.Grupo == GruposDeTools.Agenda || t.Descriptor.Grupo == GruposDeTools.Mail
                            || DelPlanner.Contains(t.Descriptor.Name)
                                || t.Descriptor.Grupo == GruposDeTools.Tiendanube
                                || DelPlayground.Contains(t.Descriptor.Name)
                                // Las de docs, sólo con el permiso agent.docs.
                                || DelDocs.Contains(t.Descriptor.Name) && granted.Contains("agent.docs")))
            .ToList();

        // Las tools del Planner que se arman acá y no pasan por el registro: la lectura de un plan entero,
        // el avance y los adjuntos de una tarea, el armado del tablero y la vitrina de demos.
        visibles.AddRange(new IAgentTool[]
        {
            ActivatorUtilities.CreateInstance<PlannerPlanTool>(sp),
            ActivatorUtilities.CreateInstance<PlannerAvanceTool>(sp),
            ActivatorUtilities.CreateInstance<PlannerAdjuntoTool>(sp),
            ActivatorUtilities.CreateInstance<PlannerEtapasTool>(sp),
            ActivatorUtilities.CreateInstance<PlannerMoverTareasTool>(sp),
            ActivatorUtilities.CreateInstance<PlannerEtiquetasTool>(sp),
            ActivatorUtilities.CreateInstance<PlaygroundVitrinaTool>(sp),
        }.Where(t => t.Descriptor.RequiredCapability is not { } cap || granted.Contains(cap)));

        // The seven locally built tools are created through dependency injection on every call.
        // Each is kept only if it needs no capability or its capability is granted. They come
        // after the registry's tools, so a lookup by name finds a registry tool first if two names
        // clash.
        return (principal, visibles, granted);
    }

    /// <summary>
    /// Runs a tool with a token that ends on the caller's cancellation or after the tool's
    /// TimeoutSeconds, whichever comes first.
    /// </summary>
    private static async Task<ToolResult> EjecutarAsync(
        IAgentTool tool, JsonElement argumentos, ToolExecutionContext contexto, CancellationToken ct)
    {
        using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
        corte.CancelAfter(TimeSpan.FromSeconds(tool.Descriptor.Limits.TimeoutSeconds));
        // Awaited inside the using, so the linked source is not disposed while the tool still
        // runs.
        return await tool.ExecuteAsync(argumentos, contexto, corte.Token);
    }

    // La confirmación por elicitation: el cliente MCP se la muestra al usuario como un formulario.
    private static async Task<bool> ConfirmaAsync(McpServer server, string accion, CancellationToken ct)
    {
        // Asks for a single required boolean that defaults to false, so the user has to actively
        // tick it.
        var pedido = await server.ElicitAsync(new ElicitRequestParams
        {
            Message = $"MelvaZa pide tu confirmación para {accion}.",
            RequestedSchema = new ElicitRequestParams.RequestSchema
            {
                Properties = new Dictionary<string, ElicitRequestParams.PrimitiveSchemaDefinition>
                {
                    ["confirmar"] = new ElicitRequestParams.BooleanSchema { Title = "Confirmar", Description = accion, Default = false },
                },
                Required = ["confirmar"],
            },
        }, ct);
        // Counts as yes only when the user accepted and the content holds a JSON true. A string
        // "true" or a missing field counts as no.
        return pedido.IsAccepted
            && pedido.Content?.TryGetValue("confirmar", out var valor) == true
            && valor.ValueKind == JsonValueKind.True;
    }

    // El trabajo sobre un plan como prompt y como recursos: la misma lectura que la tool planner_plan.
    public static ValueTask<ListPromptsResult> ListarPromptsAsync(
        RequestContext<ListPromptsRequestParams> request, CancellationToken ct)
        => ValueTask.FromResult(new ListPromptsResult
        {
            Prompts =
            [
                new Prompt
                {
                    // This name has to match the check in ObtenerPromptAsync. The listing is
                    // static, and access to the Planner is checked only when the prompt is
                    // fetched.
                    Name        = "empezar-plan",
                    Title       = "Empezar a trabajar sobre un plan",
                    Description = "Trae el plan del Planner (tareas, checklist, comentarios) y arranca el trabajo dejando el avance en cada tarea.",
                    Arguments   =
                    [
                        new PromptArgument { Name = "cliente", Description = "Cliente del plan: nombre o número de cuenta.", Required = true },
                        new PromptArgument { Name = "tipo",    Description = "Tipo de tarea (opcional), por ejemplo Desarrollo.", Required = false },
                    ],
                },
            ],
        });

    public static async ValueTask<GetPromptResult> ObtenerPromptAsync(
        RequestContext<GetPromptRequestParams> request, CancellationToken ct)
    {
        // Any other name, or a request without params, throws McpException.
        if (request.Params?.Name != "empezar-plan")
            throw new McpException($"No existe el prompt «{request.Params?.Name}».");

        // Arguments are trimmed strings. A missing or non-string cliente gives null, and the text
        // then just reads "Plan de ".
        var cliente = Argumento(request.Params.Arguments, "cliente");
        var tipo    = Argumento(request.Params.Arguments, "tipo");
        var (_, visibles, _) = await ArmarAsync(request.Services, ct);
        var planner = visibles.FirstOrDefault(t => t.Descriptor.Name == "planner_plan");
        // Without planner_plan the prompt still comes back, with a placeholder instead of the
        // plan, unlike LeerRecursoAsync, which throws in that case.
        var plan = planner is null
            ? "(Tu usuario no tiene acceso al Planner.)"
            : (await LlamarDirectoAsync(request.Services, planner,
                JsonSerializer.SerializeToElement(new Dictionary<string, string?> { ["cliente"] = cliente, ["tipo"] = tipo }), ct)).ModelContent;

        // A raw string literal: the indentation up to the closing quotes is removed, and the
        // trailing blank lines leave one blank line between the instructions and the plan.
        var instruccion = $"""
            Vamos a trabajar sobre el plan de {cliente}{(string.IsNullOrWhiteSpace(tipo) ? string.Empty : " (" + tipo + ")")}. Abajo está
            el plan como está hoy en el Planner de MelvaZa.
            1. Resumí en pocas líneas dónde está el plan y proponé por qué tarea arrancar (vencidas y en curso primero). Esperá mi OK.
            2. Mientras trabajamos, al terminar cada parte dejá el avance en la tarea con planner_avance (qué se hizo, el commit,
               qué falta) y marcá los pasos hechos.
            3. Si aparecen tareas nuevas, sumalas con planner_crear_plan; para mover de etapa o cerrar, crm_registrar_actividad.


            """;
        // The instructions and the plan travel as a single user message.
        return new GetPromptResult
        {
            Description = $"Plan de {cliente}",
            Messages    = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = instruccion + plan } }],
        };
    }

    /// <summary>
    /// Lists plans as resources only when agent.planner is granted, and caps the list at the first
    /// 100 plans returned.
    /// </summary>
    public static async ValueTask<ListResourcesResult> ListarRecursosAsync(
        RequestContext<ListResourcesRequestParams> request, CancellationToken ct)
    {
        var sp = request.Services;
        var (principal, _, granted) = await ArmarAsync(sp, ct);
        if (!granted.Contains("agent.planner"))
            return new ListResourcesResult { Resources = [] };

        try
        {
            // The plans are queried with the principal's data alias.
            var planes = await sp.GetRequiredService<ICrmPlannerService>().PlanesAsync(principal.AliasDatos, null, ct);
            return new ListResourcesResult
            {
                Resources = planes.Take(100).Select(p => new Resource
                {
                    Uri         = $"{PrefijoPlan}{p.Cuenta}",
                    Name        = $"plan-{p.Cuenta}",
                    Title       = $"Plan {p.CuentaNombre}",
                    Description = $"{p.Abiertas} abiertas, {p.Vencidas} vencidas, {p.Completadas} cerradas",
                    MimeType    = "text/markdown",
                }).ToList(),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these two exception types are read as "no access". Any other error propagates
            // to the MCP layer.
            return new ListResourcesResult { Resources = [] };   // sin acceso al Planner: no listo nada
        }
    }

    /// <summary>
    /// Reads one plan resource by account number with the same planner_plan tool.
    /// </summary>
    public static async ValueTask<ReadResourceResult> LeerRecursoAsync(
        RequestContext<ReadResourceRequestParams> request, CancellationToken ct)
    {
        var uri = request.Params?.Uri ?? string.Empty;
        // Takes whatever follows the prefix as an int with default parsing: ".../plan/1234" gives
        // 1234, while ".../plan/" or ".../plan/abc" throws.
        if (!uri.StartsWith(PrefijoPlan, StringComparison.Ordinal)
            || !int.TryParse(uri[PrefijoPlan.Length..], out var cuenta))
            throw new McpException($"No existe el recurso «{uri}».");

        var sp = request.Services;
        var (_, visibles, _) = await ArmarAsync(sp, ct);
        var planner = visibles.FirstOrDefault(t => t.Descriptor.Name == "planner_plan")
            ?? throw new McpException("Tu usuario no tiene acceso al Planner.");
        // The account goes as an invariant-culture string under "cuenta", not under "cliente" as
        // in the prompt.
        var resultado = await LlamarDirectoAsync(sp, planner,
            JsonSerializer.SerializeToElement(new { cuenta = cuenta.ToString(System.Globalization.CultureInfo.InvariantCulture) }), ct);
        // The tool's text is returned even when the tool reported an error, because only
        // ModelContent is read.
        return new ReadResourceResult
        {
            Contents = [new TextResourceContents { Uri = uri, MimeType = "text/markdown", Text = resultado.ModelContent }],
        };
    }

    /// <summary>
    /// Runs a tool for the prompt and the resources without the confirmation loop, the MCP origin
    /// scope, or the trimming and truncation that LlamarAsync applies.
    /// </summary>
    private static async Task<ToolResult> LlamarDirectoAsync(
        IServiceProvider sp, IAgentTool tool, JsonElement argumentos, CancellationToken ct)
    {
        // ArmarAsync runs again here, so these requests build the principal and the toolset twice.
        var (principal, visibles, granted) = await ArmarAsync(sp, ct);
        var contexto = new ToolExecutionContext(principal, new AgentEventEmitter(
            $"mcp:{principal.Alias.ToLowerInvariant()}:{principal.Usuario}", Guid.NewGuid().ToString("N"), []), granted)
        { Toolset = visibles };
        return await EjecutarAsync(tool, argumentos, contexto, ct);
    }

    /// <summary>
    /// Returns the trimmed string value, or null when the dictionary is null, the key is missing or
    /// the value is not a JSON string.
    /// </summary>
    private static string? Argumento(IDictionary<string, JsonElement>? argumentos, string nombre)
        => argumentos is not null && argumentos.TryGetValue(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Trim()
            : null;

    /// <summary>
    /// Wraps a single text block. The caller may add more content blocks afterwards, as LlamarAsync
    /// does with files.
    /// </summary>
    private static CallToolResult Resultado(string texto, bool error) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = error,
    };

    // Las tools del Planner (CRM incluido) que se exponen por MCP.
    private static readonly HashSet<string> DelPlanner = new(StringComparer.Ordinal)
    {
        "crm_oportunidades", "crm_registrar_actividad", "crm_planner_tarea", "crm_reuniones",
        "planner_crear_plan", "planner_eliminar",
    };

    // Las del Playground (demos).
    private static readonly HashSet<string> DelPlayground = new(StringComparer.Ordinal)
    {
        "playground_modelos", "playground_crear_demo", "playground_relevamiento",
        "playground_responder", "playground_aplicar_relevamiento", "playground_estructura",
        "playground_trabajos",
    };

    // Las de la ayuda pública, que además piden el permiso agent.docs.
    private static readonly HashSet<string> DelDocs = new(StringComparer.Ordinal)
    {
        "docs_ver", "docs_escribir", "docs_editar", "docs_archivo", "docs_estado",
        "youtube",
        "web_leer",
    };
}
