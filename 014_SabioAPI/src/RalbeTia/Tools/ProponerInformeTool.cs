/*
 * Turns the agent's last call into a report proposal that is shown to the user but not saved. SQL,
 * inputs and sample filters come from the arguments or, failing that, from a test run stored
 * earlier under a `prueba_id`. Options that write to the database (action buttons, editable
 * columns, a CRUD grid) are rejected unless the principal is root. The assembled request goes to
 * the reports service, which builds and checks the proposal. A successful proposal is stored per
 * company alias and user, linked to the current turn, and announced as a ProposedElement event.
 * The model then gets a Markdown summary and a small structured result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Cierra la tanda: junta el SQL, las entradas y las salidas del informe y las deja a la vista del
    /// usuario en una tarjeta, sin grabar. El que comanda es el SQL; las salidas sólo marcan `total` y `oculto`.
    /// </summary>
    public sealed class ProponerInformeTool : IAgentTool
    {
        /// <summary>
        /// The tool's name as the model sees it. The descriptor is built from this constant, so
        /// code that refers to the tool can use it instead of repeating the literal.
        /// </summary>
        public const string ToolName = "proponer_informe";

        /// <summary>
        /// Built once in the constructor and never changed. Its schema lists every argument that
        /// ExecuteAsync and the Leer* helpers read.
        /// </summary>
        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Builds and validates the proposal from an InformePropuestaDTO and reports any problems
        /// as text.
        /// </summary>
        private readonly IReportesIAService _reportes;
        /// <summary>
        /// Holds two kinds of entry here: test runs under "informe-prueba", which are only read,
        /// and proposals under "informe", which are written. Both are keyed by company alias and
        /// user.
        /// </summary>
        private readonly RalbeTiaPropuestaStore _propuestas;
        /// <summary>
        /// Used only to turn a company alias into a display name for the summary.
        /// </summary>
        private readonly IConfiguracionEmpresasService _empresas;

        public ProponerInformeTool(
            IReportesIAService reportes,
            RalbeTiaPropuestaStore propuestas,
            IConfiguracionEmpresasService empresas)
        {
            // The Description text is the model's usage guide and the schema is its argument
            // contract. The 3-item limit on `acciones` is stated only in the schema: LeerAcciones
            // reads every object element it is given.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description = """
                    Último paso, obligatorio aunque `buscar_informe_base` haya fallado. Vuelve a
                    probar el SQL y deja el informe PREPARADO en la tarjeta, sin grabarlo: se publica
                    con el botón Publicar o con `publicar_informe` cuando el usuario diga que sí.
                    0 filas no es error: el informe puede estar vacío.

                    Informe que ya existe (el usuario dio el N, o el nombre ya está tomado): pasá
                    `numero_editar` con su N. Se pisan su SQL, entradas y salidas; el caso de uso y
                    los permisos quedan. Sin entradas, se usan las que ya tenía. No dupliques.

                    Pasá el `prueba_id` de probar_sql_reporte en vez de repetir sql, entradas y filtros.

                    Informe nuevo: `nombre` obligatorio. Si no pasás rama, se elige una de ARBOL donde
                    ya hay informes. No se crean ramas. Un archivo, dataset Datos, tipo Excel.
                    Cada @TOKEN con su entrada. No mandes `salidas` salvo para marcar una columna
                    `total` u `oculto`: el servicio arma los anchos y el encabezado es el alias.

                    Botones de acción (sólo si quien pide es supervisor): `acciones`, hasta 3, cada uno con su nombre y el SQL
                    que graba por cada fila que el usuario tilde (UPDATE, INSERT, MERGE, EXECUTE BLOCK…). En ese SQL,
                    `@COLUMNA` es el valor de esa columna (su alias) en la fila, y `@KEY` el de un filtro. `columnas_editables`:
                    los alias que el usuario escribe en la grilla antes de tocar el botón (un saldo, un precio nuevo). Se
                    valida que cada @ exista y que el SQL compile contra la base, sin ejecutarlo. Al editar, sin `acciones` los
                    botones que tenía quedan; con una lista vacía se sacan.

                    El SQL no vuelve en la respuesta: lo muestra la tarjeta. Al usuario no se lo pegues.

                    No la uses para pensar. La usás cuando el SQL ya corrió (con o sin filas).
                    """,
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["numero_editar"] = new JsonObject
                        {
                            ["type"] = "integer",
                            ["description"] = "N del informe de esta empresa que se modifica. Vacío = informe nuevo."
                        },
                        ["nombre"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Nombre del informe (máx. 50). Obligatorio si es nuevo; al editar, vacío deja el que tenía."
                        },
                        ["descri"] = new JsonObject { ["type"] = "string", ["description"] = "Descripción corta (máx. 50). Si falta, se usa el nombre." },
                        ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "Código de menú de hasta 10 caracteres, legible (HOJARUTA, no un GUID). Si falta, se deriva del nombre. No se usa al editar." },
                        ["label"] = new JsonObject { ["type"] = "string", ["description"] = "Etiqueta de menú (máx. 40). Si falta, se usa el nombre." },
                        ["rama"] = new JsonObject { ["type"] = "string", ["description"] = "Rama de menú existente. La del informe base, o una de las que listó buscar_informe_base." },
                        ["prueba_id"] = new JsonObject { ["type"] = "string", ["description"] = "El que devolvió probar_sql_reporte. Con él no hace falta repetir sql, entradas ni filtros." },
                        ["sql"] = new JsonObject { ["type"] = "string", ["description"] = "SELECT ya probado. No hace falta si pasás prueba_id." },
                        ["entradas"] = InformeToolJson.EsquemaEntradas("Los filtros del informe, igual que en probar_sql_reporte. No hace falta si pasás prueba_id."),
                        ["filtros"] = InformeToolJson.EsquemaFiltros("Valores de ejemplo con los que se prueba, igual que en probar_sql_reporte."),
                        ["salidas"] = InformeToolJson.EsquemaSalidas("Sólo las columnas que llevan `total` u `oculto` (las demás se arman solas, con el alias de encabezado). Ej.: [{\"campo\":\"TOTAL\",\"format\":\"total\"},{\"campo\":\"NUMINT\",\"format\":\"oculto\"}]. Vacío = se arman todas."),
                        ["numero_base"] = new JsonObject { ["type"] = "integer", ["description"] = "N del informe del que partiste, si hubo vecino." },
                        ["nombre_base"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del informe base, para declararlo en supuestos." },
                        ["supuestos"] = new JsonObject { ["type"] = "string", ["description"] = "Qué asumiste (plantilla mínima, dialecto @X=0, un archivo, sin PDF)." },
                        ["acciones"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["maxItems"] = 3,
                            ["description"] = "Botones de acción (sólo supervisor). Cada uno corre su SQL por fila tildada.",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Lo que dice el botón (máx. 30): «Desdoblar»." },
                                    ["sql"] = new JsonObject { ["type"] = "string", ["description"] = "Lo que graba por cada fila tildada. @COLUMNA = valor de la fila; @KEY = filtro." },
                                    ["sql_previo"] = new JsonObject { ["type"] = "string", ["description"] = "Opcional: corre una vez antes de las filas." },
                                    ["sql_final"] = new JsonObject { ["type"] = "string", ["description"] = "Opcional: corre una vez al final, con los valores de la última fila." },
                                },
                                ["required"] = new JsonArray("nombre", "sql"),
                            },
                        },
                        ["columnas_editables"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Alias de columnas que el usuario edita en la grilla antes del botón (sólo supervisor)."
                        },
                        ["agrupar_por"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Alias de la columna por la que agrupa la grilla, con subtotales de las que suman."
                        },
                        ["excel_con_titulo"] = new JsonObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "El Excel lleva título, filtros y totales."
                        },
                        ["crud"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["description"] = "La grilla carga, cambia y borra filas de una tabla (sólo supervisor). El SELECT tiene que traer la clave de la tabla, como columna oculta si no se ve. Las columnas se marcan con `control` en `salidas`.",
                            ["properties"] = new JsonObject
                            {
                                ["tabla"] = new JsonObject { ["type"] = "string", ["description"] = "La tabla del modelo donde graba." },
                                ["alta"] = new JsonObject { ["type"] = "boolean", ["description"] = "Deja agregar filas." },
                                ["modifica"] = new JsonObject { ["type"] = "boolean", ["description"] = "Deja cambiar filas." },
                                ["baja"] = new JsonObject { ["type"] = "boolean", ["description"] = "Deja borrar filas." },
                                ["permiso"] = new JsonObject { ["type"] = "string", ["description"] = "Permiso que hace falta para grabar. Vacío: el de abrir el informe." },
                            },
                            ["required"] = new JsonArray("tabla"),
                        },
                    },
                },
                Category = ToolCategory.Mutation,
                RequiredCapability = "agent.reportes",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(16000, 45)
            };
            _reportes = reportes;
            _propuestas = propuestas;
            _empresas = empresas;
        }

        /// <inheritdoc />
        public string DescribeCall(JsonElement arguments)
        {
            // GetInt can yield no value. The `is > 0` pattern treats a missing, zero or negative
            // `numero_editar` as a new report, the same test ExecuteAsync uses when filling
            // NumeroEditar.
            return ToolArguments.GetInt(arguments, "numero_editar") is > 0
                ? "Preparando el cambio del informe"
                : "Preparando el informe";
        }

        /// <inheritdoc />
        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Con `prueba_id` (el que devolvió probar_sql_reporte) no hay que repetirle al modelo ni el SQL, ni
            // las entradas, ni los filtros.
            // Los filtros del modelo ganan sobre los de la prueba: si corrigió alguno, lo que aprueba es lo que corrió.
            var pruebaId = ToolArguments.GetString(arguments, "prueba_id");
            // A blank id skips the store entirely. The lookup is scoped to the caller's Alias and
            // Usuario, so an id from another user or company resolves to null.
            var prueba = string.IsNullOrWhiteSpace(pruebaId)
                ? null
                : _propuestas.Recuperar<InformePruebaGuardada>(context.Principal.Alias, context.Principal.Usuario, "informe-prueba", pruebaId);
            // A non-blank id that resolves to nothing is an error, not a silent fallback to the
            // other arguments. Proposing without the tested SQL would publish something that never
            // ran.
            if (!string.IsNullOrWhiteSpace(pruebaId) && prueba == null)
            {
                // The message sends the model back to probar_sql_reporte, the only way to get a
                // valid id again.
                return ToolResult.Error("No encuentro esa prueba (venció o es de otro chat). Probá el SQL de nuevo con probar_sql_reporte.");
            }

            // Null means the argument was absent. An empty list means the argument was sent with
            // no buttons. The root check below tests `Count > 0`, so an empty `acciones` list
            // passes it for any principal.
            var acciones = LeerAcciones(arguments);
            var editables = LeerTextos(arguments, "columnas_editables");
            if (acciones is { Count: > 0 } || editables is { Count: > 0 })
            {
                // El blanco es la tabla misma: lo que el SQL pisa va directo a la base, sin pasar por la propuesta
                // ni la lista de SQL que se muestra en la tarjeta. Es la escalada típica: uno al que le dijeron que
                // no puede escribir propone el UPDATE y el informe, y la tabla recibe lo que el informe debería ser.
                if (!context.Principal.EsRoot)
                {
                    // The error gives the model a way forward: propose without these options and
                    // pass the limitation on to the user.
                    return ToolResult.Error("Los botones de acción y las columnas editables graban en la base: los arma un supervisor. " +
                        "Proponé el informe sin ellos y decile al usuario que un supervisor los puede agregar.");
                }
            }

            // LeerWeb runs for everyone. Only its Crud part needs root; grouping and the titled
            // Excel are open to any principal.
            var web = LeerWeb(arguments);
            if (web?.Crud is not null && !context.Principal.EsRoot)
            {
                return ToolResult.Error("Una grilla que graba la arma un supervisor. Proponé el informe sin `crud` y decile al usuario que un supervisor lo puede agregar.");
            }

            // These lists win only when non-empty. An empty list here falls through to the stored
            // test's values in the DTO below.
            var entradas = InformeToolJson.LeerEntradas(arguments, "entradas");
            var filtros = InformeToolJson.LeerFiltros(arguments, "filtros");

            // Precedence per field: a `sql` argument beats the test's SQL. Non-empty `entradas` or
            // `filtros` replace the test's lists wholesale, with no merging. Example: the test ran
            // with {SUC: 1, DESDE: …} and the model sends filtros {SUC: 2}; the proposal keeps
            // only {SUC: 2}. Salidas never come from the test. With no argument and no test, each
            // field ends up empty rather than null.
            var pedido = new InformePropuestaDTO
            {
                NumeroEditar = ToolArguments.GetInt(arguments, "numero_editar") is > 0 ? ToolArguments.GetInt(arguments, "numero_editar") : null,
                Nombre = ToolArguments.GetString(arguments, "nombre") ?? string.Empty,
                Descri = ToolArguments.GetString(arguments, "descri") ?? string.Empty,
                CodigoUseCase = ToolArguments.GetString(arguments, "codigo") ?? string.Empty,
                LabelUseCase = ToolArguments.GetString(arguments, "label") ?? string.Empty,
                Rama = ToolArguments.GetString(arguments, "rama") ?? string.Empty,
                Sql = ToolArguments.GetString(arguments, "sql") ?? prueba?.Sql ?? string.Empty,
                Entradas = entradas.Count > 0 ? entradas : prueba?.Entradas ?? [],
                Salidas = InformeToolJson.LeerSalidas(arguments, "salidas"),
                FiltrosPrueba = filtros.Count > 0 ? filtros : prueba?.Filtros ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase),
                NumeroBase = ToolArguments.GetInt(arguments, "numero_base"),
                NombreBase = ToolArguments.GetString(arguments, "nombre_base"),
                Supuestos = ToolArguments.GetString(arguments, "supuestos"),
                Acciones = acciones,
                ColumnasEditables = editables,
                Web = web,
            };
            // AliasDatos, the company whose data is queried, is passed to the service. Alias is
            // used for the store. Either the proposal is null or the text in `problemas` explains
            // why.
            var (propuesta, problemas) = await _reportes.ArmarPropuestaAsync(context.Principal.AliasDatos, pedido, cancellationToken, context.Principal.EsEmpresaEquipo).ConfigureAwait(false);
            if (propuesta is null)
            {
                // The service's own explanation goes back to the model so it can correct the
                // arguments. The generic text covers a null with no reason given.
                return ToolResult.Error(problemas ?? "No se pudo armar el informe.");
            }

            // Se guarda amarrado a una empresa y un usuario: el id es algo que el modelo puede repetir o inventar,
            // y no tiene por qué corresponderle al chat en que aparece.
            propuesta.AliasDestino = context.Principal.AliasDatos;
            // Stores the data company and session in the proposal itself, so whatever publishes it
            // later can read the target from the proposal rather than from the chat.
            propuesta.SesionId = context.Emitter.SessionId;
            // Guardar returns the id that the event, the summary and the result all carry.
            // AnotarTurno then links that id to the turn that produced it.
            var propuestaId = _propuestas.Guardar(context.Principal.Alias, context.Principal.Usuario, "informe", propuesta);
            _propuestas.AnotarTurno(context.Principal.Alias, context.Principal.Usuario, "informe", propuestaId, context.Emitter.TurnId);

            // The card event reuses generic keys: the name goes in cuentaDescripcion, the menu
            // code in comprobante, the test row count in renglones, and a short text such as "3
            // filtros" in total.
            await context.Emitter.EmitFactAsync(AgentEventType.ProposedElement, new Dictionary<string, object?>
            {
                ["tipo"] = "informe",
                ["propuesta"] = propuestaId,
                ["cuentaDescripcion"] = propuesta.Nombre,
                ["comprobante"] = propuesta.CodigoUseCase,
                ["renglones"] = propuesta.FilasPrueba,
                ["total"] = $"{propuesta.Entradas.Count} filtros",
            }, cancellationToken).ConfigureAwait(false);

            // The company is named only when the user is looking at another company's data.
            // Otherwise the summary says nothing about where the report goes.
            var empresaAbierta = context.Principal.ConsultaOtraEmpresa ? NombreEmpresa(context.Principal.AliasDatos) : null;
            var dondeEmpresa = empresaAbierta is null ? string.Empty : " para " + empresaAbierta;

            // A blank branch label drops the menu clause from both sentences below instead of
            // leaving an empty name.
            var rama = string.IsNullOrWhiteSpace(propuesta.RamaLabel) ? null : propuesta.RamaLabel;
            var sb = new System.Text.StringBuilder();
            sb.Append("## Informe\n\n");
            // The wording follows the NumeroEditar of the proposal the service returned, not the
            // request, so the service's decision between editing and creating is the one reported.
            if (propuesta.NumeroEditar is > 0)
            {
                sb.Append("Quedó preparado el cambio del informe existente **").Append(propuesta.Nombre).Append("**").Append(dondeEmpresa)
                    .Append(rama is null ? string.Empty : " (en el menú: " + rama + ")")
                    .Append(". Todavía no se grabó: la versión anterior queda guardada en la tarjeta.\n");
            }
            else
            {
                sb.Append("Quedó preparado el informe nuevo **").Append(propuesta.Nombre).Append("**").Append(dondeEmpresa)
                    .Append(rama is null ? string.Empty : "; al publicarlo queda en el menú en " + rama)
                    .Append(". Todavía no se grabó.\n");
            }
            // The publishing line is a fixed text for the model to repeat. Which text depends on
            // whether another company is being viewed.
            sb.Append(LineaDePublicacion(context, empresaAbierta)).Append("\n\n");
            // Zero rows is reported as a valid result, matching the tool's rule that an empty
            // report is not an error. The sentence runs into the "Prueba:" line with no line
            // break.
            if (propuesta.FilasPrueba == 0)
            {
                sb.Append("La prueba corrió y no trajo filas: el informe puede estar vacío, no es un error. ");
            }
            // Los nombres vienen de las entradas, no del KEY: sin ellos la frase queda con huecos
            // que el modelo le traslada al usuario tal cual.
            var nombreFiltro = propuesta.Entradas
                .Where(e => !string.IsNullOrWhiteSpace(e.Key) && !string.IsNullOrWhiteSpace(e.Nombre))
                .GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Nombre.Trim(), StringComparer.OrdinalIgnoreCase);
            // nombreFiltro is grouped by key case-insensitively, so entries whose keys differ only
            // in case don't make ToDictionary throw; the first entry's name wins.
            sb.Append("Prueba: ");
            if (propuesta.FiltrosPrueba.Count == 0)
            {
                sb.Append("(sin filtros) → ").Append(FilasTexto(propuesta.FilasPrueba)).Append('\n');
            }
            else
            {
                // Each filter shows as its entry name, or the raw key if no entry names it,
                // followed by its formatted value. Example: {SUC: 3} with an entry named
                // "Sucursal" and 7 rows gives "Prueba: Sucursal 3 → 7 filas".
                sb.Append(string.Join(", ", propuesta.FiltrosPrueba.Select(kv =>
                    (nombreFiltro.GetValueOrDefault(kv.Key) ?? kv.Key) + " " + FormatoFiltro(kv.Value))));
                sb.Append(" → ").Append(FilasTexto(propuesta.FilasPrueba)).Append('\n');
            }
            // Counts only columns the user will see: hidden formats and the COLOR_FONDO column are
            // left out. With no outputs the grid line is skipped.
            if (propuesta.Salidas.Count > 0)
            {
                var visibles = propuesta.Salidas.Where(s => !SalidaExportacionFormato.EsOculto(s.Format) && !string.Equals(s.Campo, "COLOR_FONDO", StringComparison.OrdinalIgnoreCase)).ToList();
                sb.Append("Grilla: ").Append(visibles.Count).Append(" columnas visibles.\n");
            }
            // Warnings may be null; the empty fallback lets the loop run with nothing to print.
            foreach (var warning in propuesta.Warnings ?? [])
            {
                sb.Append("Aviso: ").Append(warning).Append('\n');
            }

            // The structured part carries the ids the model needs for a later `publicar_informe`
            // call. The SQL is kept out, as the descriptor promises.
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
            {
                ["propuesta"] = propuestaId,
                ["codigo"] = propuesta.CodigoUseCase,
                ["filas"] = propuesta.FilasPrueba,
                ["editar"] = propuesta.NumeroEditar,
            });
        }

        /// <summary>
        /// Qué le dice el modelo al usuario sobre cómo publicar: si mira otra empresa con el selector,
        /// se publica sólo con el botón de la tarjeta.
        /// </summary>
        private static string LineaDePublicacion(ToolExecutionContext context, string? empresa)
        {
            // Viewing the principal's own company allows both the card button and a chat reply to
            // publish. Viewing another company through the selector allows only the button.
            if (!context.Principal.ConsultaOtraEmpresa)
            {
                return "Decile tal cual: «Se publica con el botón Publicar de la tarjeta o respondiendo “sí, publicalo”.»";
            }
            // `empresa` is the name from NombreEmpresa, or the alias when no name is configured.
            return $"Decile tal cual: «Como estás mirando {empresa} con el selector, se publica sólo con el botón Publicar " +
                   $"de la tarjeta (graba en {empresa}); desde el chat no se puede.»";
        }

        /// <summary>
        /// Falls back to the alias itself when the configuration is missing or its name is blank,
        /// so the summary never shows an empty company.
        /// </summary>
        private string NombreEmpresa(string alias)
        {
            var nombre = _empresas.ObtenerConfigPorAlias(alias)?.Nombre;
            return string.IsNullOrWhiteSpace(nombre) ? alias : nombre.Trim();
        }

        /// <summary>
        /// Caps the wording at 20: a count of 20 or more prints "20 filas o más", and 7 prints "7
        /// filas". The suffix is always the plural, even for 1.
        /// </summary>
        private static string FilasTexto(int filas) => filas >= 20
            ? "20 filas o más"
            : filas + " filas";

        /// <summary>
        /// Filter values print in Argentine Spanish formats. Null becomes "(vacío)". DateTime and
        /// DateTimeOffset print as day/month/year with no time. Anything else goes through Convert
        /// with the es-AR culture, so a decimal 1234.5 prints as "1234,5".
        /// </summary>
        private static string FormatoFiltro(object? valor)
        {
            if (valor is null)
            {
                return "(vacío)";
            }
            if (valor is DateTime fecha)
            {
                return fecha.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-AR"));
            }
            if (valor is DateTimeOffset fechaHora)
            {
                return fechaHora.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-AR"));
            }
            return Convert.ToString(valor, CultureInfo.GetCultureInfo("es-AR")) ?? string.Empty;
        }

        /// <summary>
        /// Los botones de acción, cada uno con su SQL por fila. Null si no los mandó (al editar: sin lista los que
        /// tenía quedan). Lista vacía = los saca.
        /// </summary>
        private static List<InformeAccionDTO>? LeerAcciones(JsonElement arguments)
        {
            // Returns null whenever `acciones` is missing, is not an array, or the arguments are
            // not an object. Null keeps the existing buttons on edit; an empty list removes them.
            if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("acciones", out var lista) || lista.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            // Non-object elements are dropped without error. A missing `nombre` or `sql` becomes
            // an empty string and is left for the service to validate. The optional previous and
            // final SQL stay null when absent.
            return lista.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.Object).Select(a => new InformeAccionDTO
            {
                Nombre = ToolArguments.GetString(a, "nombre") ?? string.Empty,
                Sql = ToolArguments.GetString(a, "sql") ?? string.Empty,
                SqlPrevio = ToolArguments.GetString(a, "sql_previo"),
                SqlFinal = ToolArguments.GetString(a, "sql_final"),
            }).ToList();
        }

        /// <summary>
        /// Same null-versus-empty contract as LeerAcciones, for string arrays. Non-strings are
        /// ignored, values are trimmed and blanks dropped: [" SALDO ", "", 5] gives ["SALDO"].
        /// Duplicates are kept.
        /// </summary>
        private static List<string>? LeerTextos(JsonElement arguments, string nombre)
        {
            if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty(nombre, out var lista) || lista.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            return lista.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// La configuración web del informe: agrupación de la grilla, Excel con título y grilla que graba.
        /// Null si no vino nada de eso.
        /// </summary>
        private static EsquemaConfigWebDTO? LeerWeb(JsonElement arguments)
        {
            // Grouping column alias; it counts only if it has non-blank text.
            var agruparPor = ToolArguments.GetString(arguments, "agrupar_por");
            // Only a JSON literal true turns the titled Excel on. A missing property, false, or
            // the string "true" all leave it off.
            var excelConTitulo = arguments.TryGetProperty("excel_con_titulo", out var xt) && xt.ValueKind == JsonValueKind.True;

            // `alta`, `modifica` y `baja` valen salvo que vengan en false.
            JsonElement c;
            // `si` reads `c`, which the TryGetProperty below assigns before `si` is ever called. A
            // flag counts as on unless it is the JSON literal false, so missing, null or a string
            // value such as "no" all give true.
            bool si(string nombre) => !c.TryGetProperty(nombre, out var v) || v.ValueKind is not JsonValueKind.False;
            CrudInformeDTO? crud = null;
            // A `crud` that is present but not an object is ignored, as if it had not been sent.
            if (arguments.TryGetProperty("crud", out c) && c.ValueKind == JsonValueKind.Object)
            {
                var tabla = ToolArguments.GetString(c, "tabla");
                // A missing or empty `tabla` discards the whole crud object. Crud then stays null
                // and the root-only check in ExecuteAsync does not fire.
                if (!string.IsNullOrEmpty(tabla))
                {
                    // The table name is trimmed and upper-cased with the invariant culture: "
                    // clientes" becomes "CLIENTES". The permission is kept as given, or null when
                    // absent.
                    crud = new CrudInformeDTO
                    {
                        Tabla = tabla!.Trim().ToUpperInvariant(),
                        Alta = si("alta"),
                        Modifica = si("modifica"),
                        Baja = si("baja"),
                        Permiso = ToolArguments.GetString(c, "permiso"),
                    };
                }
            }

            // With no grouping, no titled Excel and no crud, null is returned. The request's Web
            // then stays null and no web configuration is proposed.
            if (string.IsNullOrWhiteSpace(agruparPor) && !excelConTitulo && crud is null)
            {
                return null;
            }
            // A blank grouping is stored as null rather than empty. Any one of the three settings
            // alone is enough to produce this object.
            return new EsquemaConfigWebDTO
            {
                AgruparPor = string.IsNullOrWhiteSpace(agruparPor) ? null : agruparPor!.Trim(),
                ExcelConTitulo = excelConTitulo,
                Crud = crud,
            };
        }
    }
}
