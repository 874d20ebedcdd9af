/*
 * Gathers proposals for use cases (menu screens and action permissions), menu branches, group
 * grants and web-only visibility from one agent tool call, and sends each one through a Proponer
 * call on IConfiguracionIAService. ExecuteAsync handles the parts in a fixed order: new branches,
 * then each use-case row, then the group grant, then the hide and show lists, then branch
 * removals. Each use-case row is built by Pedido from a row plus the top-level defaults. A copy of
 * an existing use case first goes through AjustarCopiaAsync, which loads the source once per code
 * and may change the request. Every outcome becomes an "ok · " or "error · " line, and the draft
 * is emitted only after at least one success.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Arma en el borrador altas, cambios y bajas de casos de uso. Nunca
/// ejecuta: la tarjeta la aprueba el humano en el portal.
/// </summary>
public sealed class ProponerCasoUsoTool : IAgentTool
{
    /// <summary>
    /// Public so other code can refer to this tool by name; it is also the Name in the descriptor.
    /// </summary>
    public const string ToolName = "proponer_caso_uso";

    /// <summary>
    /// Connector words that Palabras removes before building a code. They are compared ordinally
    /// because Palabras has already uppercased every word, so "de" reaches this set as "DE".
    /// </summary>
    private static readonly HashSet<string> Enlaces = new(StringComparer.Ordinal)
        { "DE", "DEL", "LA", "LAS", "EL", "LOS", "Y", "PARA", "CON", "EN", "POR", "A" };

    /// <summary>
    /// Used for every read and every proposal: the draft view, source lookups, free-code probes and
    /// all Proponer calls.
    /// </summary>
    private readonly IConfiguracionIAService _configuracion;
    /// <summary>
    /// This concrete instance is never called directly here. It is only handed to the
    /// ConfiguracionToolJson helpers that emit the draft and append its state to the reply.
    /// </summary>
    private readonly ConfiguracionIAService _draft;

    /// <summary>
    /// MaxLote caps the number of use-case rows in one call and is also quoted in the `lote` schema
    /// description.
    /// </summary>
    const int MaxLote = 40, LargoTexto = 40;

    public ProponerCasoUsoTool(IConfiguracionIAService configuracion, ConfiguracionIAService draft)
    {
        _configuracion = configuracion;
        _draft = draft;
        // The descriptor is built once per instance, and Descriptor only returns it. The
        // description text and schema tell the model the rules that ExecuteAsync applies, such as
        // `lote` rows inheriting the top-level fields.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Deja en el borrador un caso de uso nuevo, un cambio o una baja. NO escribe en la\r\n"
                + "base: arma la tarjeta para que el humano la apruebe.\r\n\r\n"
                + "Antes de llamarla: radiografia_caso_uso del código (en una copia, del molde). Trae las\r\n"
                + "claves que acepta cada plataforma: con eso armás el PARAME sin salir a buscar.\r\n"
                + "Al editar, `parame` reemplaza el PARAME entero: mandá las claves que ya tenía más las\r\n"
                + "nuevas. Lo que no pasás de los otros campos queda como está.\r\n\r\n"
                + "Para una pantalla de mantenimiento nueva (un ABM de una tabla maestra), el camino\r\n"
                + "normal es formul=frmABMobj con el PARAME que define la grilla: no hace falta\r\n"
                + "desarrollo. Mirá Agente/CasosDeUsoPantallas.md.\r\n\r\n"
                + "es_nodo=true es una pantalla del menú y necesita formul y rama. es_nodo=false es un\r\n"
                + "permiso de acción y no necesita ninguno de los dos.\r\n\r\n"
                + "Copia (`copiar_de`): sin `descri`, la descripción es la etiqueta nueva (no la del\r\n"
                + "molde). Si el molde está oculto, la copia nace visible salvo que pases oculta=true. Si\r\n"
                + "el molde es una apertura de comprobante (frmNoCon, frmVenCom, frmCobPag), el código\r\n"
                + "tiene que terminar en las mismas letras: sin `codigo` lo armo así (CERRO-COT).\r\n\r\n"
                + "Varios a la vez: `lote` con una fila por caso de uso; lo que pases afuera (rama,\r\n"
                + "formul, es_nodo, copiar_de) vale para todas. Sin `codigo` en un alta, el sistema lo\r\n"
                + "arma con la etiqueta y te lo devuelve. `ramas_nuevas` crea las carpetas del menú\r\n"
                + "que falten (van antes que las pantallas); `ramas_baja` elimina carpetas vacías (o que\r\n"
                + "quedan vacías con las bajas de esta misma tarjeta). `otorgar_a_grupo` le da al grupo lo que\r\n"
                + "se crea en esta llamada y, con `otorgar_codigos`, altas que ya están en la tarjeta\r\n"
                + "(sin repetirlas ni inventar un renglón editar). Una sola llamada: no una por fila.\r\n\r\n"
                + "Sólo en la web: `ocultar_en_web` con los códigos (pantallas o carpetas del menú, sin\r\n"
                + "tope) saca esas pantallas del menú del portal para todos y deja el escritorio igual;\r\n"
                + "`mostrar_en_web` las devuelve. Es un renglón por dirección con la lista entera: otra\r\n"
                + "llamada lo reemplaza, así que mandá siempre la lista completa. `oculta` es otra cosa:\r\n"
                + "esconde también en el escritorio. El resultado dice qué arrastra cada pantalla (la\r\n"
                + "Tienda B2B, las que cargan comprobantes, las que no existen): decidilo con el usuario.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["codigo"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Código, máximo 10 caracteres. Es también la URL del portal." },
                    ["accion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "alta", "editar", "baja" },
                        ["description"] = "Qué hacer. Por defecto alta.",
                    },
                    ["descri"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Descripción larga (40). Es lo que se ve al otorgar el permiso." },
                    ["label"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Etiqueta del menú (40). Vacía muestra la descripción." },
                    ["es_nodo"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = pantalla del menú; false = permiso de acción. En un alta, si no se pasa, es true. Al editar, si no se pasa, queda como está.",
                    },
                    ["formul"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Formulario o componente que abre. Obligatorio si es pantalla." },
                    ["parame"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Configuración de la pantalla, pares CLAVE=VALOR separados por coma." },
                    ["rama"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Rama del menú. Tiene que existir en ARBOL o el nodo no se dibuja." },
                    ["nodo"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Caso de uso padre, si cuelga de otro." },
                    ["copiar_de"] = new JsonObject { ["type"] = "string",
                        ["description"] = "Sólo en un alta: código de una fila existente a copiar entera (formulario, PARAME, rama, íconos, visibilidad). Lo que pases además pisa a la copia." },
                    ["oculta"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Esconde el ítem del menú en el escritorio y en la web. Para sacarlo sólo de la web, ocultar_en_web. Al editar, si no se pasa, queda como está." },
                    ["ocultar_en_web"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Pantallas a ocultar sólo en la web (marca OCULTA-EN-WEB): salen del menú y de la búsqueda del portal para todos, el escritorio no cambia. Códigos de pantalla o de carpeta del menú (toma todas sus pantallas y las de sus subcarpetas). La lista entera en una llamada, sin tope." },
                    ["mostrar_en_web"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Lo inverso de ocultar_en_web: pantallas o carpetas que vuelven al menú de la web." },
                    ["bloque"] = new JsonObject { ["type"] = "boolean",
                        ["description"] = "Deniega el permiso a todo usuario no supervisor. Usalo sólo si lo piden. Al editar, si no se pasa, queda como está." },
                    ["lote"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] =
                            $"Varios casos de uso en una llamada (hasta {MaxLote}). Cada fila acepta los mismos campos; los de afuera valen para todas.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["codigo"] = new JsonObject { ["type"] = "string" },
                                ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "alta", "editar", "baja" } },
                                ["descri"] = new JsonObject { ["type"] = "string" },
                                ["label"] = new JsonObject { ["type"] = "string" },
                                ["formul"] = new JsonObject { ["type"] = "string" },
                                ["parame"] = new JsonObject { ["type"] = "string" },
                                ["rama"] = new JsonObject { ["type"] = "string" },
                                ["copiar_de"] = new JsonObject { ["type"] = "string" },
                            },
                        },
                    },
                    ["ramas_nuevas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Carpetas del menú que hay que crear: codigo (opcional, hasta 10), label y padre (rama existente o una de esta lista).",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["codigo"] = new JsonObject { ["type"] = "string" },
                                ["label"] = new JsonObject { ["type"] = "string" },
                                ["padre"] = new JsonObject { ["type"] = "string" },
                            },
                        },
                    },
                    ["ramas_baja"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Códigos de carpetas del menú a eliminar. Tienen que quedar vacías: sin subcarpetas ni pantallas (o con sus pantallas dadas de baja en esta misma llamada).",
                    },
                    ["otorgar_a_grupo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Nombre de un grupo existente: se le suman al pack los casos de uso que se crean o editan en esta llamada, más los de otorgar_codigos.",
                    },
                    ["otorgar_codigos"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Con otorgar_a_grupo: códigos de altas que ya están en la tarjeta (pendientes o recién grabadas desde ella) para dárselas al grupo sin volver a proponerlas. Se puede llamar sólo con otorgar_a_grupo y esto. Un permiso sobre algo que ya existía antes es del oficio de usuarios.",
                    },
                },
            },
            Category = default(ToolCategory),
            RequiredCapability = "agent.configuracion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(12000, 180),
        };
    }

    /// <summary>
    /// Set only in the constructor.
    /// </summary>
    public ToolDescriptor Descriptor { get; }

    // el foco del oficio de caso de uso es su código; en una tanda,
    // la cuenta de lo que arma.
    public string DescribeCall(JsonElement arguments)
    {
        // The checks run in priority order: a `lote` wins even when a `codigo` is also present.
        // The count comes from GetArrayLength, so non-object elements are counted here even though
        // ExecuteAsync later skips them.
        if (arguments.TryGetProperty("lote", out var lote) && lote.ValueKind == JsonValueKind.Array)
        {
            return $"Armando {lote.GetArrayLength()} casos de uso";
        }

        if (arguments.TryGetProperty("codigo", out var codigo) && codigo.ValueKind == JsonValueKind.String)
        {
            return $"Armando el caso de uso {codigo.GetString()}";
        }

        // Lista drops blank and non-string entries. A list such as ["", " "] therefore counts as
        // empty and falls through to the generic text.
        if (Lista(arguments, "ocultar_en_web").Count > 0)
        {
            return "Armando qué se oculta en la web";
        }

        if (Lista(arguments, "mostrar_en_web").Count > 0)
        {
            return "Armando qué vuelve a la web";
        }

        return "Armando un caso de uso";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When the helper returns a result, that result is returned unchanged and nothing is
        // proposed.
        var otraEmpresa = ConfiguracionToolJson.SiMiraOtraEmpresa(context);
        if (otraEmpresa is not null)
        {
            return otraEmpresa;
        }

        // The alias and session are passed to every call on the configuration service below, so
        // all proposals in this call land in the same draft.
        var alias = context.Principal.AliasDatos;
        var sesion = ConfiguracionToolJson.Sesion(context);

        // `lineas` collects one line per outcome, and `huboRenglon` becomes true as soon as any
        // proposal succeeds. Failed proposals still add a line.
        var lineas = new List<string>();
        var huboRenglon = false;

        // Branches are proposed before any use case, so a row can name a `rama` created in the
        // same call. Non-object elements are skipped, and a missing codigo is passed as an empty
        // string.
        if (arguments.TryGetProperty("ramas_nuevas", out var ramas) && ramas.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in ramas.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object))
            {
                var pedido = new RamaMenuDTO
                {
                    Codigo = Texto(r, "codigo") ?? string.Empty,
                    Label = Texto(r, "label"),
                    Padre = Texto(r, "padre"),
                };
                var res = await _configuracion.ProponerRamaAsync(alias, pedido, sesion, cancellationToken)
                    .ConfigureAwait(false);
                huboRenglon |= res.Ok;
                lineas.Add((res.Ok ? "ok · " : "error · ") + res.Mensaje);
            }
        }

        // Branch codes are kept as given: blank entries are dropped, but the others are neither
        // trimmed nor uppercased, unlike the lists read through Lista.
        var ramasBaja = arguments.TryGetProperty("ramas_baja", out var rb) && rb.ValueKind == JsonValueKind.Array
            ? rb.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!)
                .Where(r => r.Trim().Length > 0).ToList()
            : new List<string>();

        // Una llamada puede traer un caso de uso suelto, una tanda (`lote`)
        // o una y la otra: lo que no es objeto se descarta.
        List<JsonElement> filas = arguments.TryGetProperty("lote", out var lote) && lote.ValueKind == JsonValueKind.Array
            ? lote.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).ToList()
            : (TraeUnCasoDeUso(arguments) ? new List<JsonElement>(1) { arguments } : new List<JsonElement>());

        // A `lote` of 41 object rows is rejected here before any use case is proposed.
        if (filas.Count > MaxLote)
        {
            return ToolResult.Error($"El lote trae {filas.Count} filas y el tope es {MaxLote}. Partilo en llamadas de hasta {MaxLote}.");
        }

        var grupo = Texto(arguments, "otorgar_a_grupo");
        var otorgarCodigos = Lista(arguments, "otorgar_codigos");
        var ocultarEnWeb = Lista(arguments, "ocultar_en_web");
        var mostrarEnWeb = Lista(arguments, "mostrar_en_web");
        // The call counts as empty only if there are no rows, no branch lines, no branch removals
        // and no hide or show list, and `otorgar_codigos` is not paired with a group. A group name
        // with no codes and no rows still ends here.
        if (filas.Count == 0 && lineas.Count == 0 && ramasBaja.Count == 0
            && ocultarEnWeb.Count == 0 && mostrarEnWeb.Count == 0
            && (string.IsNullOrWhiteSpace(grupo) || otorgarCodigos.Count == 0))
        {
            return ToolResult.Error("No hay nada para armar: pasá un caso de uso (codigo, label o copiar_de), un `lote`, `ramas_nuevas`, `ramas_baja`, `ocultar_en_web`, `mostrar_en_web`, o `otorgar_a_grupo` con `otorgar_codigos`.");
        }

        // Una misma pantalla no puede ir oculta y visible a la vez.
        var dobles = ocultarEnWeb.Intersect(mostrarEnWeb, StringComparer.OrdinalIgnoreCase).ToList();
        if (dobles.Count > 0)
        {
            return ToolResult.Error(string.Join(", ", dobles) +
                " está en ocultar_en_web y en mostrar_en_web a la vez. Decidí una sola.");
        }

        // Lo que ya está en el borrador (pendiente u otras llamadas de esta misma
        // tarjeta): el molde puede ser lo que acaba de proponer, y los códigos
        // de las aperturas no tienen que chocar entre sí ni con las pantallas.
        var bolsa = _configuracion.VerBorrador(alias, sesion);
        // A draft without a Previa is treated as holding no items.
        var enTarjeta = bolsa.Previa?.Items ?? new List<ConfiguracionPreviaItemVistaDTO>();

        // Codes already taken by use-case items in the draft. CodigoDeAperturaAsync skips them,
        // and each successful row adds its code, so two generated aperture codes in one call
        // cannot collide.
        var ocupados = new HashSet<string>(
            enTarjeta.Where(i => i.Tipo == "caso_uso").Select(i => i.Destino),
            StringComparer.OrdinalIgnoreCase);
        // Cache of source use cases keyed by uppercased code. A null result is cached too, so a
        // missing source is looked up only once per call.
        var moldes = new Dictionary<string, CasoUsoDetalleDTO?>(StringComparer.OrdinalIgnoreCase);

        // `codigos` collects the codes that go to the group. `vistos` collects the codes seen in
        // this lote, to reject repeats.
        var codigos = new List<string>();
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var fila in filas)
        {
            // For a single loose case, `fila` and `arguments` are the same element, so the
            // fallbacks in Pedido read the same fields again.
            var pedido = Pedido(fila, arguments);

            // En una copia: descripción, visibilidad y código de apertura según el molde.
            var (avisoCopia, errorCopia) = await AjustarCopiaAsync(alias, pedido, moldes, ocupados, cancellationToken)
                .ConfigureAwait(false);
            // An error from the copy step discards only this row. The label, or else the source
            // code, names the row in the error line.
            if (errorCopia is not null)
            {
                lineas.Add("error · " + (pedido.Label ?? pedido.CopiarDe) + ": " + errorCopia);
                continue;
            }

            // Un código repetido dentro del lote no agrega dos renglones.
            if (!string.IsNullOrWhiteSpace(pedido.Codigo) && !vistos.Add(pedido.Codigo.Trim()))
            {
                lineas.Add($"error · {pedido.Codigo}: está dos veces en el lote. Cada fila lleva su código.");
                continue;
            }

            var res = await _configuracion.ProponerCasoUsoAsync(alias, pedido, sesion, cancellationToken)
                .ConfigureAwait(false);
            huboRenglon |= res.Ok;
            // The row's code prefixes the message only when there are several rows. For two rows,
            // the line could read "ok · CERRO-COT: <message>". The copy warning is appended only
            // on success.
            lineas.Add((res.Ok ? "ok · " : "error · ")
                + (filas.Count > 1 ? (res.Codigo ?? pedido.Codigo ?? pedido.Label) + ": " : "")
                + res.Mensaje + (res.Ok && avisoCopia is not null ? " " + avisoCopia : ""));

            // A row that succeeds without a returned code is neither reserved nor granted.
            if (res.Ok && !string.IsNullOrWhiteSpace(res.Codigo))
            {
                ocupados.Add(res.Codigo);
                // Una baja no se otorga al grupo.
                if (pedido.Accion != "baja")
                {
                    codigos.Add(res.Codigo);
                }
            }
        }

        // With no group name, `otorgar_codigos` is ignored entirely.
        if (!string.IsNullOrWhiteSpace(grupo))
        {
            // Al grupo: lo que armó esta llamada más las altas que ya están
            // en la tarjeta y se piden en `otorgar_codigos`.
            var enTarjetaAlta = new HashSet<string>(
                enTarjeta.Where(i => i.Tipo == "caso_uso" && i.Accion == "alta").Select(i => i.Destino),
                StringComparer.OrdinalIgnoreCase);
            foreach (var pendiente in otorgarCodigos)
            {
                // A code is accepted if it is an alta already in the draft or was produced by this
                // call. The inner check keeps it from being added twice, because `codigos` may
                // already hold it.
                if (enTarjetaAlta.Contains(pendiente) || codigos.Contains(pendiente, StringComparer.OrdinalIgnoreCase))
                {
                    if (!codigos.Contains(pendiente, StringComparer.OrdinalIgnoreCase))
                    {
                        codigos.Add(pendiente);
                    }
                }
                else
                {
                    lineas.Add($"error · {pendiente}: no es un alta de esta tarjeta. Darle al grupo algo que ya existía es del oficio de usuarios.");
                }
            }

            // With nothing to grant, no grant is proposed and no line is added for the group.
            if (codigos.Count > 0)
            {
                var res = await _configuracion.ProponerOtorgarGrupoAsync(
                    alias, grupo, codigos, sesion, cancellationToken).ConfigureAwait(false);
                huboRenglon |= res.Ok;
                lineas.Add((res.Ok ? "ok · " : "error · ") + res.Mensaje);
            }
        }

        // Oculta en la web: un renglón por dirección con la lista entera.
        foreach (var (codSel, ocultar) in new[] { (ocultarEnWeb, true), (mostrarEnWeb, false) })
        {
            if (codSel.Count == 0)
            {
                continue;
            }

            var res = await _configuracion.ProponerVisibilidadWebAsync(
                alias, codSel, ocultar, sesion, cancellationToken).ConfigureAwait(false);
            huboRenglon |= res.Ok;
            lineas.Add((res.Ok ? "ok · " : "error · ") + res.Mensaje);
        }

        // Branch removals are proposed last, after the use-case removals of the same call have
        // been proposed.
        foreach (var codigoRama in ramasBaja)
        {
            var res = await _configuracion.ProponerBajaRamaAsync(
                alias, codigoRama, sesion, cancellationToken).ConfigureAwait(false);
            huboRenglon |= res.Ok;
            lineas.Add((res.Ok ? "ok · " : "error · ") + res.Mensaje);
        }

        // With no successful proposal, the draft is not emitted, but the error lines are still
        // returned.
        if (huboRenglon)
        {
            await ConfiguracionToolJson.EmitirDraftAsync(_draft, context, cancellationToken).ConfigureAwait(false);
        }

        // A single line loses its "ok · " or "error · " prefix: IndexOf finds the dot and +2 skips
        // it and the space, so "ok · Rama creada" becomes "Rama creada". Several lines are sorted
        // with errors first, because false orders before true and OrderBy keeps the original order
        // among equals.
        var bloque = lineas.Count == 1 ? lineas[0][(lineas[0].IndexOf('·') + 2)..]
            : string.Join('\n', lineas.OrderBy(l => l.StartsWith("ok", StringComparison.Ordinal)));
        var texto = ConfiguracionToolJson.ConEstadoDelBorrador(_draft, context, bloque);
        // The result is Ok even when every proposal failed. In that case "ok" in the metadata is
        // false, "filas" counts the rows received and "codigos" counts the codes sent to the
        // group.
        return ToolResult.Ok(
            texto,
            new Dictionary<string, object?>
            {
                ["ok"] = huboRenglon,
                ["filas"] = filas.Count,
                ["codigos"] = codigos.Count,
            });
    }

    /// <summary>
    /// Si la llamada trae los campos de un caso de uso suelto.
    /// </summary>
    private static bool TraeUnCasoDeUso(JsonElement arguments)
    {
        // True when any of these fields holds a non-blank string. `rama` or `es_nodo` alone does
        // not make a case.
        return new[] { "codigo", "label", "descri", "copiar_de", "formul", "parame" }
            .Any(n => !string.IsNullOrWhiteSpace(Texto(arguments, n)));
    }

    /// <summary>
    /// En un alta copiada: la descripción sale de la etiqueta, la copia de un
    /// molde oculto nace visible y el código de una apertura lleva su sufijo.
    /// Devuelve un aviso para el resultado o un error que descarta la fila.
    /// </summary>
    private async Task<(string? aviso, string? error)> AjustarCopiaAsync(
        string alias, CasoUsoPedidoDTO pedido,
        Dictionary<string, CasoUsoDetalleDTO?> moldes, HashSet<string> ocupados, CancellationToken ct)
    {
        // Only an alta that names a source is adjusted. Accion defaults to "alta" in Pedido, so a
        // copy without `accion` qualifies.
        if (!string.Equals(pedido.Accion, "alta", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(pedido.CopiarDe))
        {
            return (null, null);
        }

        // The source code is normalized, so "cerro" and " CERRO " share one lookup and one cache
        // entry.
        var clave = pedido.CopiarDe.Trim().ToUpperInvariant();
        if (!moldes.TryGetValue(clave, out var molde))
        {
            molde = await _configuracion.RadiografiaCasoUsoAsync(alias, clave, ct).ConfigureAwait(false);
            moldes[clave] = molde;
        }

        // When the source is not found or has no description, the row goes on unchanged. Its
        // outcome is left to ProponerCasoUsoAsync.
        if (molde is null || string.IsNullOrWhiteSpace(molde.Descri))
        {
            return (null, null);
        }

        var avisos = new List<string>();
        // The trimmed label feeds both the description and the code text.
        var texto = (pedido.Label ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pedido.Descri) && texto.Length > 0)
        {
            // Descriptions are capped at 40 characters: a 45-character label yields its first 40.
            pedido.Descri = texto.Length > 40 ? texto[..40] : texto;
        }

        // The copy is made visible only if the caller left `oculta` unset, the source is hidden
        // and is a menu node, and the row is not explicitly a permission (es_nodo=false).
        if (pedido.Oculta is null && molde.Oculta && molde.EsNodo && pedido.EsNodo != false)
        {
            pedido.Oculta = false;
            avisos.Add($"{clave} está oculto en el menú; la copia nace visible (si la querían escondida, oculta=true).");
        }

        // A formul passed in the request overrides the source's formul when finding the suffix.
        var formulElegido = string.IsNullOrWhiteSpace(pedido.Formul) ? molde.Formul : pedido.Formul;
        // A null suffix means no opening-code handling applies, so only the description and
        // visibility changes remain.
        var sufijo = RadiografiaCasoUsoTool.SufijoDeApertura(formulElegido, molde.Codigo);
        if (sufijo is not null)
        {
            if (string.IsNullOrWhiteSpace(pedido.Codigo))
            {
                // The code text is the label, or the description if the label is blank.
                var generado = await CodigoDeAperturaAsync(alias, Preferir(texto, pedido.Descri),
                    molde, sufijo, ocupados, ct).ConfigureAwait(false);
                // Returning an error here discards the row in ExecuteAsync.
                if (generado is null)
                {
                    return (null, $"no encontré un código libre que termine en {sufijo}. Pasá `codigo` (hasta 10 caracteres, terminado en {sufijo}).");
                }

                pedido.Codigo = generado;
                avisos.Add($"El código {generado} termina en {sufijo} para abrir el mismo comprobante que {clave}.");
            }
            else
            {
                // Advertir aunque dé: el sufijo define qué comprobante y qué renglones abre
                var elegido = RadiografiaCasoUsoTool.SufijoDeApertura(formulElegido, pedido.Codigo);
                if (!string.Equals(elegido, sufijo, StringComparison.OrdinalIgnoreCase))
                {
                    avisos.Add($"Ojo: {pedido.Codigo.Trim().ToUpperInvariant()} termina en {elegido}: va a abrir el comprobante {elegido}, "
                        + $"no {sufijo} como {clave}. Si es el mismo comprobante, el código tiene que terminar en {sufijo}.");
                }
            }
        }

        // Several warnings are joined with spaces into one text that ExecuteAsync appends to the
        // row's success line.
        return (avisos.Count == 0 ? null : string.Join(" ", avisos), null);
    }

    /// <summary>
    /// Arma un código libre de hasta 10 caracteres con las palabras de la
    /// etiqueta que no están en el molde, terminado en el sufijo de apertura.
    /// </summary>
    private async Task<string?> CodigoDeAperturaAsync(string alias, string texto, CasoUsoDetalleDTO molde,
        string sufijo, HashSet<string> ocupados, CancellationToken ct)
    {
        // Words shared with the source's label and description are removed, so the code reflects
        // what is new in the copy.
        var delMolde = Palabras((molde.Label ?? string.Empty) + " " + (molde.Descri ?? string.Empty));
        var delTexto = Palabras(texto).Where(p => !delMolde.Contains(p, StringComparer.Ordinal)).ToList();
        // If every word was shared, all of the label's words are used instead, so a copy labeled
        // like its source still gets a prefix.
        if (delTexto.Count == 0)
        {
            // Si todas las palabras ya están en el molde, se usan igual.
            delTexto = Palabras(texto);
        }

        // A suffix of up to 7 characters gets a hyphen. With "COT", the separator is "-" and
        // prefijoMax is 10 - 3 - 1 = 6. An 8-character suffix gets no separator and leaves 2
        // characters. A suffix of 10 or more characters leaves no room, and the method returns
        // null.
        var sep = sufijo.Length <= 7 ? "-" : string.Empty;
        var prefijoMax = 10 - sufijo.Length - sep.Length;
        // Words are joined without spaces: "CERRO" and "NORTE" become "CERRONORTE".
        var joined = string.Concat(delTexto);
        if (prefijoMax < 1 || joined.Length == 0)
        {
            return null;
        }

        // El largo del prefijo sigue a la etiqueta y se topa con el del sufijo
        var prefijo = joined.Length <= prefijoMax ? joined : joined[..prefijoMax];
        var candidatos = new List<string> { prefijo + sep + sufijo };
        // The numbered variants 2 to 9 cut one character when the prefix fills the room, so the
        // digit fits: "CERRO2-COT" through "CERRO9-COT".
        for (var n = 2; n <= 9; n++)
        {
            var baseCand = prefijo.Length < prefijoMax ? prefijo : prefijo[..(prefijoMax - 1)];
            candidatos.Add(baseCand + n + sep + sufijo);
        }

        // Candidates are tried in order. Codes already in the draft or taken in this call are
        // skipped without a lookup, and at most nine lookups are made.
        foreach (var c in candidatos)
        {
            if (c.Length > 10 || ocupados.Contains(c))
            {
                continue;
            }

            var libre = await _configuracion.RadiografiaCasoUsoAsync(alias, c, ct).ConfigureAwait(false);
            // A code counts as free when the lookup finds no use case with it.
            if (libre is null)
            {
                return c;
            }
        }

        // Null makes AjustarCopiaAsync report that no free code was found.
        return null;
    }

    private static List<string> Palabras(string texto)
    {
        // Uppercasing and FormD decomposition split accented letters into a base letter plus a
        // mark, and the marks are dropped below: "Cotización" becomes "COTIZACION" and "Año"
        // becomes "ANO".
        var sinTildes = (texto ?? string.Empty).ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(sinTildes.Length);
        foreach (var ch in sinTildes)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                // Anything other than an ASCII letter or digit becomes a space, so "Cerro/Cot."
                // splits into "CERRO" and "COT".
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? ch : ' ');
            }
        }

        // Connector words are removed after splitting: "Cierre de caja" gives "CIERRE" and "CAJA".
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !Enlaces.Contains(p)).ToList();
    }

    private static string Preferir(string? a, string? b)
    {
        // Trims the chosen value. When both values are blank or null, the result is an empty
        // string.
        return string.IsNullOrWhiteSpace(a) ? (b ?? string.Empty).Trim() : a.Trim();
    }

    private static List<string> Lista(JsonElement args, string nombre)
    {
        // Only string elements are kept, trimmed and uppercased. Blanks are dropped and duplicates
        // removed, so [" a", "A", ""] gives ["A"]. A missing or non-array property gives an empty
        // list.
        return args.TryGetProperty(nombre, out var lista) && lista.ValueKind == JsonValueKind.Array
            ? lista.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => (e.GetString() ?? string.Empty).Trim().ToUpperInvariant())
                .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
    }

    /// <summary>
    /// Una fila gana sobre lo que vino afuera; lo de afuera llena lo que la
    /// fila no trae (rama, formul, es_nodo, copiar_de).
    /// </summary>
    private static CasoUsoPedidoDTO Pedido(JsonElement fila, JsonElement general)
    {
        // Codigo, descri and label come only from the row, so a shared code or label is never
        // copied into every row. Every other field falls back to the top-level arguments.
        return new CasoUsoPedidoDTO
        {
            Codigo = Texto(fila, "codigo"),
            Accion = Texto(fila, "accion", general) ?? "alta",
            Descri = Texto(fila, "descri"),
            Label = Texto(fila, "label"),
            EsNodo = Bandera(fila, "es_nodo", general),
            Formul = Texto(fila, "formul", general),
            Parame = Texto(fila, "parame", general),
            Rama = Texto(fila, "rama", general),
            Nodo = Texto(fila, "nodo", general),
            Oculta = Bandera(fila, "oculta", general),
            Bloque = Bandera(fila, "bloque", general),
            CopiarDe = Texto(fila, "copiar_de", general),
        };
    }

    private static string? Texto(JsonElement args, string nombre)
    {
        // A property that is present but not a string, such as a number or null, counts as
        // missing.
        return args.TryGetProperty(nombre, out var valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;
    }

    private static string? Texto(JsonElement args, string nombre, JsonElement otra)
    {
        // The row's value wins; the other element is read only when the row has no string for that
        // name.
        return Texto(args, nombre) ?? Texto(otra, nombre);
    }

    private static bool? Bandera(JsonElement args, string nombre)
    {
        // The result has three states: null means "not passed", so on an edit the stored value
        // stays as it is. Strings such as "true" count as not passed.
        return args.TryGetProperty(nombre, out var valor)
            && valor.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? valor.GetBoolean()
            : null;
    }

    private static bool? Bandera(JsonElement args, string nombre, JsonElement otra)
    {
        // The row's flag wins even when it is false; the fallback applies only when the row has no
        // boolean.
        return Bandera(args, nombre) ?? Bandera(otra, nombre);
    }
}
