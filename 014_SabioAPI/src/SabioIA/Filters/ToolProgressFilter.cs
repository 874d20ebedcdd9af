using System.Diagnostics;
using System.Linq;
using Microsoft.SemanticKernel;
using SabioAPI.SabioIA.Services;

namespace SabioAPI.SabioIA.Filters;

/// <summary>
/// Filtro de invocación automática que publica eventos meta (<c>tool_start</c> / <c>tool_end</c>) en el
/// <see cref="ToolProgressChannel" /> actual, para que el frontend muestre qué está haciendo el motor mientras arma
/// la respuesta, sin requerir cooperación del LLM.
/// </summary>
/// <remarks>
/// Siempre publica eventos (no depende de un modo debug).
/// Las frases siguen un patrón <b>gerundio + objeto breve</b> (p.ej. «Buscando casos de uso»,
/// «Cruzando tu pregunta con la documentación técnica», «Trayendo las ramas del árbol»). Cuando una herramienta tiene
/// varias frases en su pool, se elige una de forma estable con <see cref="HashCode.Combine{T1,T2}"/> sobre el nombre
/// y los <c>KernelArguments</c>, para que el panel no se vea repetitivo. Si hay un hint corto (operación, código,
/// label, codigoRama…) se adjunta entre paréntesis.
/// </remarks>
public sealed class ToolProgressFilter : IAutoFunctionInvocationFilter
{
    private readonly ToolProgressChannel _channel;

    /// <summary>Frases humanas por herramienta. Si hay varias, se elige una de forma estable.</summary>
    private static readonly Dictionary<string, string[]> ToolLabelPools =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Base de conocimiento (RAG).
            ["BuscarAsync"] = new[]
            {
                "Buscando en la base de conocimiento del ERP",
                "Cruzando tu pregunta con la documentación técnica",
                "Repasando los temas relevantes a tu consulta",
                "Rastreando chunks de doc que apliquen",
                "Activando el RAG sobre la base de conocimiento",
            },
            // Dominio puntual del RAG.
            ["BuscarEnDominioAsync"] = new[]
            {
                "Profundizando en el dominio puntual",
                "Buscando en una colección específica del RAG",
                "Acotando la búsqueda a un eje del ERP",
            },
            // Capacidades (entendimiento operativo).
            ["LeerCapacidadAsync"] = new[]
            {
                "Leyendo la ficha de capacidad",
                "Repasando qué cubre y qué no esta capacidad",
                "Revisando la definición operativa de la capacidad",
            },
            // Datos vivos del cliente (solo lectura).
            ["LeerDatosAsync"] = new[]
            {
                "Leyendo datos vivos del cliente",
                "Consultando el estado real en la base",
                "Cruzando alias y dominio para traer datos",
                "Trayendo configuración actual del cliente",
            },
            // Ejecución de action plans.
            ["EjecutarRalsaRensync"] = new[]
            {
                "Ejecutando la acción del plan",
                "Aplicando cambio en la base del cliente",
                "Procesando paso del plan autorizado",
                "Persistiendo la modificación pedida",
            },
            // Mantenimiento.
            ["ConsultarAsync"] = new[]
            {
                "Consultando registros de la tabla",
                "Buscando en el ABM activo",
                "Leyendo datos de la entidad",
            },
            ["CrearAsync"] = new[]
            {
                "Creando registro en la tabla",
                "Dando de alta el registro pedido",
                "Persistiendo el nuevo registro",
            },
            ["EditarAsync"] = new[]
            {
                "Editando registro de la tabla",
                "Actualizando campos del registro",
                "Guardando cambios en la entidad",
            },
            ["EliminarAsync"] = new[]
            {
                "Eliminando registro de la tabla",
                "Borrando el registro indicado",
                "Aplicando baja en la entidad",
            },
            ["ConsultarOpcionesFkAsync"] = new[]
            {
                "Cargando opciones de la tabla relacionada",
                "Consultando valores de la clave foránea",
                "Buscando registros de la tabla vinculada",
            },
            // Conocimiento de casos de uso (agente avanzado).
            ["BuscarCasosDeUsoAsync"] = new[]
            {
                "Buscando casos de uso con el motor potente",
                "Rastreando el caso de uso en el índice",
                "Cruzando tu búsqueda con los casos de uso",
            },
            ["LeerDocumentacionCasoDeUsoAsync"] = new[]
            {
                "Leyendo la documentación del caso de uso",
                "Trayendo los parámetros documentados del componente",
                "Revisando la doc del componente",
            },
            // ABM de ramas + casos de uso (modo avanzado).
            ["ListarRamasAsync"] = new[]
            {
                "Listando las secciones del menú",
                "Trayendo las ramas del árbol",
                "Revisando dónde ubicar el caso de uso",
            },
            ["ObtenerRamaAsync"] = new[]
            {
                "Leyendo el detalle de la sección",
                "Revisando la rama del menú",
            },
            ["ListarCasosDeUsoDeRamaAsync"] = new[]
            {
                "Listando los casos de uso de la sección",
                "Revisando qué cuelga de esta rama",
            },
            ["CrearRamaAsync"] = new[]
            {
                "Creando la sección nueva en el menú",
                "Dando de alta la rama del árbol",
            },
            ["EditarRamaCampoAsync"] = new[]
            {
                "Actualizando la sección del menú",
                "Guardando el cambio en la rama",
            },
            ["CrearCasoDeUsoAsync"] = new[]
            {
                "Creando el caso de uso nuevo",
                "Dando de alta el caso de uso en la rama",
            },
            // Catálogo de parámetros generales.
            ["BuscarParametroEnCatalogoAsync"] = new[]
            {
                "Buscando en el catálogo de parámetros generales",
                "Cruzando tu pedido con ParametrosGenerales.md",
                "Rastreando el parámetro documentado que aplica",
            },
            ["LeerParametroDelCatalogoAsync"] = new[]
            {
                "Leyendo la ficha del parámetro en el catálogo",
                "Trayendo campos e impacto del parámetro documentado",
                "Revisando la entrada del catálogo de parámetros",
            },
            // Catálogo de comportamientos (COMPOR).
            ["BuscarEnDocumentacionAsync"] = new[]
            {
                "Buscando en la documentación de comprobantes",
                "Cruzando tu pedido con Comprobantes.md",
                "Rastreando el comportamiento documentado que aplica",
            },
            ["LeerComportamientoAsync"] = new[]
            {
                "Leyendo la ficha del comportamiento (COMPOR)",
                "Trayendo la definición de la clave COMPOR",
                "Revisando qué hace ese comportamiento",
            },
            ["LeerComportamientosActualesAsync"] = new[]
            {
                "Leyendo los comportamientos actuales del comprobante",
                "Trayendo el COMPOR configurado",
                "Revisando el estado actual del comprobante",
            },
            ["SetComportamientoAsync"] = new[]
            {
                "Aplicando el comportamiento al comprobante",
                "Mergeando la clave COMPOR pedida",
                "Guardando el cambio de comportamiento",
            },
            // Seguridad — usuarios.
            ["ListarUsuariosAsync"] = new[]
            {
                "Buscando usuarios",
                "Listando los usuarios del sistema",
                "Trayendo el listado de usuarios",
            },
            ["ObtenerUsuarioAsync"] = new[]
            {
                "Trayendo el detalle del usuario",
                "Leyendo los datos del usuario",
                "Consultando la ficha del usuario",
            },
            ["ConsultarCatalogosUsuarioAsync"] = new[]
            {
                "Cargando áreas, depósitos y unidades de negocio",
                "Trayendo los catálogos para el usuario",
            },
            ["CrearUsuarioAsync"] = new[]
            {
                "Creando el usuario",
                "Dando de alta el usuario pedido",
            },
            ["EditarUsuarioAsync"] = new[]
            {
                "Actualizando el usuario",
                "Guardando los cambios del usuario",
            },
            ["EliminarUsuarioAsync"] = new[]
            {
                "Eliminando el usuario",
                "Aplicando la baja del usuario",
            },
            // Seguridad — grupos.
            ["ListarGruposAsync"] = new[]
            {
                "Listando los grupos de seguridad",
                "Trayendo los grupos",
            },
            ["CrearGrupoAsync"] = new[]
            {
                "Creando el grupo",
                "Dando de alta el grupo",
            },
            ["EditarGrupoAsync"] = new[]
            {
                "Renombrando el grupo",
                "Guardando los cambios del grupo",
            },
            ["EliminarGrupoAsync"] = new[]
            {
                "Eliminando el grupo",
                "Aplicando la baja del grupo",
            },
            ["ConsultarMiembrosGrupoAsync"] = new[]
            {
                "Trayendo los miembros del grupo",
                "Listando los usuarios del grupo",
            },
            ["ConsultarGruposDeUsuarioAsync"] = new[]
            {
                "Trayendo los grupos del usuario",
                "Listando a qué grupos pertenece",
            },
            ["SetMembresiaGrupoAsync"] = new[]
            {
                "Actualizando la membresía del grupo",
                "Moviendo el usuario en el grupo",
            },
            // Seguridad — permisos.
            ["BuscarPermisoEnCatalogoAsync"] = new[]
            {
                "Buscando el permiso en el catálogo de seguridad",
                "Cruzando tu pedido con PermisosYUseCase.md",
                "Rastreando el código de permiso que aplica",
            },
            ["LeerPermisoDelCatalogoAsync"] = new[]
            {
                "Leyendo la ficha del permiso",
                "Trayendo la definición del permiso",
            },
            ["BuscarPermisoExistenteAsync"] = new[]
            {
                "Buscando permisos existentes en la empresa",
                "Rastreando códigos USECASE que coincidan",
            },
            ["ConsultarPermisosAsync"] = new[]
            {
                "Trayendo los permisos habilitados",
                "Consultando la matriz de seguridad",
            },
            ["SetPermisoAsync"] = new[]
            {
                "Aplicando el cambio de permiso",
                "Guardando el permiso pedido",
            },
            // Seguridad — logs.
            ["ConsultarLogsAsync"] = new[]
            {
                "Consultando los logs de auditoría",
                "Trayendo el historial de operaciones",
            },
            // Análisis de compras (agente operativo).
            ["ObtenerTendenciaMensualConDetalleAsync"] = new[]
            {
                "Preparando gráfico interactivo",
                "Armando vista mes a mes",
                "Cargando tus compras por período",
            },
        };

    /// <summary>Siglas que conviene mantener en MAYÚSCULA en el label humanizado.</summary>
    private static readonly HashSet<string> KnownAcronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "AFIP", "CAE", "CAEA", "IVA", "B2B", "FAC", "REM", "PED", "PROCE", "HIS", "ERP", "CRM", "WMS", "SQL", "XML",
        "PDF", "URL", "UI", "ABM", "USECASE", "COMPOR", "PARAME",
    };

    /// <summary>Constructor para el filtro del progreso por request.</summary>
    public ToolProgressFilter(ToolProgressChannel channel)
    {
        _channel = channel;
    }

    /// <summary>Publica <c>tool_start</c>, ejecuta la herramienta y publica <c>tool_end</c> con su duración.</summary>
    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        var toolName = context.Function.Name;
        var label = BuildLabel(toolName, context.Arguments);

        // TryWrite never waits; if the channel refuses the event it is dropped and the tool still
        // runs, so progress reporting can never block or fail a tool call.
        _channel.Events.Writer.TryWrite(new ToolProgressEvent
        {
            Type = "tool_start",
            Tool = toolName,
            Label = label,
        });

        var sw = Stopwatch.StartNew();
        try
        {
            await next(context);
        }
        finally
        {
            sw.Stop();
            // Written in finally so every tool_start gets a matching tool_end even when the tool
            // throws or the call is cancelled; the panel would otherwise show a tool as running
            // forever.
            _channel.Events.Writer.TryWrite(new ToolProgressEvent
            {
                Type = "tool_end",
                Tool = toolName,
                Label = label,
                DurationMs = sw.ElapsedMilliseconds,
            });
        }
    }

    /// <summary>Construye el texto amigable a partir del pool + hint corto de los argumentos.</summary>
    private static string BuildLabel(string toolName, KernelArguments arguments)
    {
        var seed = BuildSaltForStablePick(arguments);
        var human = PickPhrase(toolName, seed);
        var hint = TryExtractHint(arguments);
        // The hint is appended in parentheses only when one exists, e.g. "Buscando usuarios
        // (juan)"; otherwise the phrase stands alone.
        return string.IsNullOrWhiteSpace(hint) ? human : $"{human} ({hint})";
    }

    /// <summary>Sal determinista a partir de los pares argumento-valor (para elegir una frase del pool sin que cambie entre invocaciones iguales).</summary>
    private static string BuildSaltForStablePick(KernelArguments arguments)
    {
        // With no arguments the salt is empty, so every argumentless call of a tool gets the same
        // phrase.
        if (arguments.Count == 0) return string.Empty;
        var parts = new List<string>(arguments.Count);
        // Keys are sorted so the salt does not depend on argument insertion order; two calls with
        // the same pairs in a different order give the same phrase.
        foreach (var kv in arguments.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var s = kv.Value switch
            {
                string str => str,
                null => string.Empty,
                _ => kv.Value.ToString() ?? string.Empty,
            };
            // Empty or whitespace values are left out, so a call with an empty argument hashes the
            // same as one without it.
            if (string.IsNullOrWhiteSpace(s)) continue;
            // Example: arguments query="iva" and codigo="FAC" give the salt
            // "codigo=FAC|query=iva".
            parts.Add($"{kv.Key}={s}");
        }
        return string.Join("|", parts);
    }

    /// <summary>Elige una frase del pool de la herramienta (estable por (toolName, salt)); fallback: humanizar el nombre.</summary>
    private static string PickPhrase(string toolName, string salt)
    {
        // Tools missing from the pool, or with an empty pool, fall back to a label built from the
        // method name, so new tools need no entry here.
        if (!ToolLabelPools.TryGetValue(toolName, out var pool) || pool.Length == 0)
            return Humanize(toolName);
        var index = StablePickIndex(toolName, salt, pool.Length);
        return pool[index];
    }

    /// <summary>Índice estable dentro del proceso (no usa <c>Random</c> a propósito, para que la misma invocación tenga la misma frase).</summary>
    private static int StablePickIndex(string toolName, string salt, int poolLength)
    {
        // A single-phrase pool skips hashing and always returns index 0.
        if (poolLength <= 1) return 0;
        // HashCode.Combine is seeded per process, so the same tool and arguments pick the same
        // phrase only within one run; after a restart the choice may differ.
        var hash = HashCode.Combine(toolName, salt);
        // Modulo positivo: HashCode puede dar negativos.
        return (int)((uint)hash % (uint)poolLength);
    }

    /// <summary>"ListarRamasAsync" → "Listando Ramas Async" (gerundio + resto capitalizado). Conserva siglas conocidas en mayúscula.</summary>
    private static string Humanize(string toolName)
    {
        // Blank names come back unchanged rather than producing an empty label.
        if (string.IsNullOrWhiteSpace(toolName)) return toolName;
        var tokens = SplitToolWords(toolName).ToList();
        if (tokens.Count == 0) return toolName;

        // 1. Verb head → gerundio (más cálido y coherente con el pool).
        tokens[0] = tokens[0] switch
        {
            "Leer" => "Leyendo",
            "Get" => "Obteniendo",
            "List" or "Listar" => "Listando",
            "Search" or "Buscar" => "Buscando",
            "Consultar" => "Consultando",
            "Comparar" => "Comparando",
            "Update" or "Actualizar" => "Actualizando",
            "Toggle" => "Cambiando",
            "Create" => "Creando",
            "Intentar" => "Intentando",
            _ => FormatToolWord(tokens[0]),
        };

        // 2. Resto: siglas en MAYÚSCULA, demás palabras con inicial mayúscula.
        for (var i = 1; i < tokens.Count; i++) tokens[i] = FormatToolWord(tokens[i]);
        // Example: "ListarRamasAsync" splits into Listar, Ramas, Async and joins as "Listando
        // Ramas Async".
        return string.Join(" ", tokens);
    }

    /// <summary>Atomiza un nombre de herramienta en tokens "humanos" (PascalCase + snake_case).</summary>
    private static IEnumerable<string> SplitToolWords(string value)
    {
        // Underscores split first and each piece is then split on case changes, so "get_user_PDF"
        // yields get, user, PDF.
        foreach (var part in value.Split('_', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var token in SplitPascalSegment(part)) yield return token;
        }
    }

    /// <summary>Atomiza un segmento PascalCase conservando siglas como un solo token (HTTPSuccess → "HTTP", "Success").</summary>
    private static IEnumerable<string> SplitPascalSegment(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) yield break;
        var start = 0;
        for (var i = 1; i < segment.Length; i++)
        {
            var prev = segment[i - 1];
            var cur = segment[i];
            var next = i + 1 < segment.Length ? segment[i + 1] : '\0';
            var boundary =
                // Cambio de minúscula a mayúscula: nexo clásico Pascal.
                (char.IsUpper(cur) && (char.IsLower(prev) || char.IsDigit(prev))) ||
                // Cierre de sigla en mayúscula: "HTTPSuccess" → "HTTP|Success" (la mayúscula seguida de minúscula abre la palabra siguiente).
                (char.IsUpper(cur) && char.IsUpper(prev) && next != '\0' && char.IsLower(next));
            if (boundary)
            {
                yield return segment[start..i];
                start = i;
            }
        }
        // The last word is always emitted, so a segment with no boundaries comes back as one
        // token.
        yield return segment[start..];
    }

    /// <summary>Siglas conocidas → mayúsculas; el resto → inicial mayúscula y resto en minúscula.</summary>
    private static string FormatToolWord(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return word;
        // Known acronyms are checked case-insensitively, so "Iva" or "iva" both become "IVA".
        if (KnownAcronyms.Contains(word)) return word.ToUpperInvariant();
        // OAuth keeps its mixed case, which the general capitalisation rule would turn into
        // "Oauth".
        if (word.Equals("OAuth", StringComparison.OrdinalIgnoreCase)) return "OAuth";
        // Si es de 1 letra, se deja en mayúscula.
        return word.Length == 1 ? word.ToUpperInvariant() : char.ToUpper(word[0]) + word[1..].ToLowerInvariant();
    }

    /// <summary>Extrae un hint corto (p.ej. el valor de <c>operacion</c> o <c>codigo</c>) de los argumentos.</summary>
    private static string? TryExtractHint(KernelArguments arguments)
    {
        if (arguments.Count == 0) return null;
        var candidates = new[]
        {
            "operacion", "codigo", "label", "codigoRama", "padreCodigo", "ramaCodigo", "field",
            "codigoPermiso", "loginOrNumero", "grupoNumero", "formul", "concepto", "clave",
            "query", "consulta", "consultaUsuario", "nombreColeccion", "parametrosNuevos",
            "newValue", "oculta",
        };
        // Candidates are tried in array order and the first non-blank one wins, so "operacion"
        // beats "codigo", and so on; reordering the array changes which hint is shown.
        foreach (var name in candidates)
        {
            if (!arguments.TryGetValue(name, out var raw)) continue;
            var text = raw switch
            {
                string s => s,
                bool b => b ? "sí" : "no",
                null => null,
                _ => raw.ToString(),
            };
            if (string.IsNullOrWhiteSpace(text)) continue;
            // parametrosNuevos gets the tighter 28-character cap, other hints 40; e.g. a
            // 50-character query shows its first 40 characters followed by "…".
            var trimmed = Truncate(text.Trim(), name == "parametrosNuevos" ? 28 : 40);
            // A field value is prefixed with "campo" so a bare column name reads as a field in the
            // label.
            return name == "field" ? $"campo {trimmed}" : trimmed;
        }
        return null;
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";
}
