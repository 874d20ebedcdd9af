using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services.Playground;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Corre, dentro de una demo, una herramienta de configuración de las que el playground no trae programadas:
/// un parámetro general, el comportamiento de un comprobante, talonarios, un usuario, permisos de usuarios,
/// una lista de precios, un vendedor.
/// <para>
/// La herramienta es la misma que está registrada en este servidor; se la invoca como <c>sysamos</c>
/// dentro de la demo.
/// </para>
/// <para>
/// Las propuestas de borrador que la herramienta anuncia se anotan en la demo, y las operaciones que se
/// aplican en el mismo turno quedan en el registro de la demo.
/// </para>
/// </summary>
public sealed class PlaygroundEnDemoTool : IAgentTool
{
    public const string ToolName = "playground_en_demo";

    /// <summary>
    /// Son las herramientas de configuración que se le puede pedir a una demo, y nada más.
    /// </summary>
    public static readonly IReadOnlyList<string> Permitidas = new[]
    {
        //radiografía: si ya tiene un parámetro / un comprobante / la empresa un caso de uso, y qué hace
        "buscar_configuracion", "radiografia_caso_uso", "radiografia_parametro", "radiografia_comprobante",
        "inventario_casos_uso", "inventario_comprobantes",
        //comportamiento de comprobantes
        "comportamientos_comprobante", "tipo_comprobante", "circuito_comprobantes",
        "flujo_comprobante", "reglas_comprobante_disponibles", "lookups_comprobantes", "cajas_comprobantes",
        "proponer_flujo_comprobantes", "borrador_comprobantes", "aplicar_comprobantes",
        //configuración general (parámetros)
        "borrador_configuracion", "aplicar_configuracion",
        //casos de uso y parámetros nuevos
        "proponer_caso_uso", "proponer_parametro",
        //maestros
        "borrador_maestros", "aplicar_maestros",
        //usuarios y permisos
        "borrador_usuarios", "aplicar_usuarios", "listar_usuarios", "listar_vendedores",
        "grabar_usuario", "grabar_vendedor", "grabar_grupo", "catalogo_pantallas_empresa",
        "otorgar_pantallas", "acceso_portal_cuenta", "acceso_portal_vendedor", "preparar_usuario_web",
        //listas de precios
        "leer_lista_precios", "proponer_lista_precios",
        //alta de entidades
        "que_falta", "describir_tabla",
        //radiografía de clientes / cuentas
        "buscar_cuentas", "catalogo_cuentas", "radiografia_cuenta", "grabar_cuenta", "alta_proveedor",
        //radiografía de vendedores
        "radiografia_vendedor", "cuenta_corriente",
        //diagnóstico de accesos
        "por_que_no_ve", "quien_tiene", "diagnosticar_usuario", "comparar_usuarios",
        //informes: buscar un base filtrable, mirar su esquema / probar su SQL y anotarlo para el menú,
        //y las herramientas de tablero (mirar, armar vista, datos, publicar)
        "buscar_informe_base", "leer_esquema_reporte", "probar_sql_reporte", "proponer_informe", "publicar_informe",
        "tablero_leer", "tablero_consulta", "tablero_editar", "tablero_datos", "tablero_accion"
    };

    /// <summary>
    /// Tipos de tarjeta de propuesta que se anotan en la demo cuando la herramienta los anuncia.
    /// <c>tablero</c> se anota también, pero aparte.
    /// </summary>
    private static readonly string[] TarjetasDeLaSesion =
        ["usuarios", "comprobantes", "configuracion", "maestros", "lista_precios", "informe"];

    /// <summary>
    /// El sink que recibe lo que la herramienta emite: las propuestas de borrador anunciadas se van sumando
    /// para anotarlas en la demo cuando termina. Los eventos siguen yendo al turno real, salvo las tarjetas
    /// de tablero.
    /// </summary>
    private sealed class TarjetasDeLaDemo : IAgentEventSink
    {
        private readonly AgentEventEmitter _turno;
        private readonly List<(string Tipo, string Propuesta)> _anunciadas = new();

        public TarjetasDeLaDemo(AgentEventEmitter turno)
        {
            _turno = turno;
        }

        /// <summary>Lo que la herramienta anunció en este turno, en orden.</summary>
        public IReadOnlyList<(string Tipo, string Propuesta)> Anunciadas
        {
            // A copy is returned under the lock, so the caller can iterate while the tool may
            // still be emitting from another thread.
            get { lock (_anunciadas) return _anunciadas.ToArray(); }
        }

        public async ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
        {
            if (agentEvent.Type == AgentEventType.UiHint && agentEvent.Facts is { } facts)
            {
                var tipo = Convert.ToString(facts.GetValueOrDefault("tipo")) ?? string.Empty;
                var propuesta = Convert.ToString(facts.GetValueOrDefault("propuesta")) ?? string.Empty;
                // Only announcements with a non-empty proposal and a known card type are recorded;
                // anything else, including a card with an empty proposal, is passed through to the
                // turn untouched.
                if (propuesta.Length > 0 && (TarjetasDeLaSesion.Contains(tipo) || tipo == "tablero"))
                {
                    lock (_anunciadas) _anunciadas.Add((tipo, propuesta));
                    //la tarjeta de tablero se anota y no se reenvía al turno
                    if (tipo == "tablero") return;
                }
            }
            await _turno.EmitAsync(agentEvent, cancellationToken).ConfigureAwait(false);
        }

        public ValueTask CompleteAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }

    private readonly PlaygroundOperador _operador;
    private readonly IPlaygroundService _playground;
    private readonly IConfiguration _configuracion;
    private readonly RalbeTiaPropuestaStore _propuestas;
    private readonly IServiceProvider _servicios;
    private static string? _firmas;
    private ToolDescriptor? _descriptor;

    static string Firmas(IEnumerable<IAgentTool> todas, bool conValores)
    {
        // Duplicate registrations under one name are reduced to the first; the output follows the
        // order of Permitidas, and names with no registered tool are skipped.
        var porNombre = todas.Where(t => Permitidas.Contains(t.Descriptor.Name)).GroupBy(t => t.Descriptor.Name)
            .ToDictionary(g => g.Key, g => g.First());
        var sb = new System.Text.StringBuilder("Herramientas y sus parámetros (* = obligatorio):\n");
        foreach (var nombre in Permitidas)
            if (porNombre.GetValueOrDefault(nombre) is { } tool)
                sb.Append("- ").Append(nombre).Append('(').Append(ParametrosCortos(tool.Descriptor.ParametersSchema, conValores)).Append(")\n");
        return sb.ToString();
    }

    static string ParametrosCortos(JsonObject? esquema, bool conValores = true)
    {
        if (esquema?["properties"] is not JsonObject props) return string.Empty;
        // A missing or non-array "required" gives an empty set, so every parameter is shown
        // without the asterisk.
        var obligatorios = (esquema["required"] as JsonArray)?
            .Select(n => n?.GetValue<string>()).Where(n => n != null).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string?>();
        return string.Join(", ", props.Select(p =>
        {
            var v = obligatorios.Contains(p.Key) ? p.Key + "*" : p.Key;
            //la lista de valores válidos se incluye completa cuando no es enorme:
            //sin ella el modelo no sabe qué mandar y prueba, se equivoca y gasta intentos.
            if (conValores && p.Value is JsonObject def && def["enum"] is JsonArray valores && valores.Count <= 6)
                return v + ": " + string.Join("|", valores.Select(x => x?.ToString()));
            return v;
        }));
    }

    /// <summary>
    /// Los parámetros van en el error: son cortos y así el modelo rearma con nombres correctos en vez de
    /// volver a probar.
    /// </summary>
    static ToolResult ConParametros(ToolResult resultado, IAgentTool tool)
        => new()
        {
            ModelContent = resultado.ModelContent + "\n\nParámetros de " + tool.Descriptor.Name + ": " + ParametrosCortos(tool.Descriptor.ParametersSchema),
            Facts = resultado.Facts,
            IsError = true,
            Truncated = resultado.Truncated
        };

    public PlaygroundEnDemoTool(PlaygroundOperador operador, IPlaygroundService playground, IConfiguration configuracion,
        RalbeTiaPropuestaStore propuestas, IServiceProvider servicios)
    {
        _operador = operador;
        _playground = playground;
        _configuracion = configuracion;
        _propuestas = propuestas;
        _servicios = servicios;
    }

    /// <summary>
    /// Built lazily on first use, not in the constructor, because the other tools have to be
    /// registered before their parameters can be listed.
    /// </summary>
    public ToolDescriptor Descriptor => _descriptor ??= Armar(FirmasDeLaDescripcion());

    /// <summary>
    /// La descripción del servidor mismo: lista las herramientas que se le pueden correr. Se arma la primera
    /// vez que se la necesita, cuando ya están registradas todas las herramientas del servidor.
    /// </summary>
    string? FirmasDeLaDescripcion()
    {
        // The signatures are cached in a static field, so the first instance that builds them
        // fixes them for the whole process; a failed build leaves null and is tried again next
        // time.
        if (_firmas is not null) return _firmas;
        try
        {
            // This tool is excluded so that resolving the list does not ask for its own descriptor
            // while that descriptor is being built.
            _firmas = Firmas(_servicios.GetServices<IAgentTool>().Where(t => t is not PlaygroundEnDemoTool), conValores: false);
        }
        catch (InvalidOperationException ex)
        {
            //sin las herramientas no se sabe qué mandarle: el modelo las mira con la acción «ver»
            MyLogger.logger.Warning(ex, "playground_en_demo: no se pudieron armar los parámetros de las herramientas.");
        }
        return _firmas;
    }

    static ToolDescriptor Armar(string? firmas) => new()
    {
        Name = ToolName,
        Description = "Corre una herramienta de configuración de Selrovik ADENTRO de una demo, como su sysamos (la sesión\r\n" +
            "del usuario no cambia). Para lo que `playground_ajustar` no trae programado: un parámetro general,\r\n" +
            "el comportamiento de un comprobante, talonarios, usuarios y permisos, una lista de precios, una\r\n" +
            "cuenta (límite de crédito, condición de venta, vendedor), un vendedor, por qué alguien no ve algo,\r\n" +
            "un informe para el menú (grilla + Excel) o un tablero.\r\n" +
            "Un parámetro de una pantalla: `radiografia_caso_uso` muestra los que tiene y qué hace cada uno.\r\n" +
            "- `accion: \"correr\"` con `herramienta` y `argumentos` (el objeto que pide esa herramienta): corré\r\n" +
            "  directo con los parámetros de abajo; si no coinciden, el error trae los de esa herramienta.\r\n" +
            "- `accion: \"ver\"` con `herramienta`: su descripción entera, sólo si los parámetros no alcanzan.\r\n" +
            "Las de borrador → aplicar: armás el borrador y lo aplicás EN EL MISMO TURNO, sin esperar el sí\r\n" +
            "(es una demo de prueba; queda en su registro), salvo que el usuario haya pedido esperar o dejarlo\r\n" +
            "preparado. Informe: `proponer_informe` → `publicar_informe`. Tablero: `tablero_editar` →\r\n" +
            "`tablero_accion` con `publicar` (el de una demo no se publica con el botón de la tarjeta).\r\n" +
            (firmas is null
                ? "Herramientas: " + string.Join(", ", Permitidas) + "."
                : firmas),
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." },
                ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("ver", "correr") },
                ["herramienta"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(Permitidas.Select(p => (JsonNode)p).ToArray()),
                    ["description"] = "Obligatoria para correr."
                },
                ["argumentos"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Los argumentos de esa herramienta."
                }
            },
            ["required"] = new JsonArray("demo", "accion")
        },
        Category = ToolCategory.Configuration,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(16000, 180)
    };

    public string DescribeCall(JsonElement arguments)
    {
        var demo = ToolArguments.GetString(arguments, "demo");
        var alias = PlaygroundResolverDemo.Resolver(_playground, demo).Item1?.Alias ?? demo;
        var h = ToolArguments.GetString(arguments, "herramienta");
        return string.IsNullOrWhiteSpace(h)
            ? "Mirando las herramientas de la demo " + alias
            : $"{(ToolArguments.GetString(arguments, "accion") == "ver" ? "Mirando" : "Usando")} {h} en la demo {alias}";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (PlaygroundToolBase.SinAcceso(_configuracion, context) is { } denegado) return denegado;
        var nombre = ToolArguments.GetString(arguments, "herramienta") ?? "";
        // "ver" with no tool lists every allowed tool; any other case needs a name from
        // Permitidas, including an empty name with "correr".
        var verTodas = nombre.Length == 0 && ToolArguments.GetString(arguments, "accion") == "ver";
        //sólo se corren las que están en Permitidas
        if (!verTodas && !Permitidas.Contains(nombre))
            return ToolResult.Error($"«{nombre}» no se corre en una demo. Se pueden: {string.Join(", ", Permitidas)}.");

        var alias = PlaygroundToolBase.AliasDe(_playground, arguments, "demo", out var falta);
        if (falta is not null) return falta;
        // The alias has already been checked, but the demo can still be missing and is handled as
        // its own error.
        var demo = _playground.Obtener(alias!).Demo;
        if (demo is null) return ToolResult.Error("No hay una demo «" + alias + "».");

        //los argumentos de la herramienta van como objeto; si vienen como texto se parsean
        //(un texto que no es JSON queda como objeto vacío).
        var argumentos = arguments.TryGetProperty("argumentos", out var a)
            ? a.ValueKind == JsonValueKind.String ? Parsear(a.GetString()) : a.Clone()
            : JsonDocument.Parse("{}").RootElement;

        //ver devuelve la descripción entera de la herramienta
        var ver = ToolArguments.GetString(arguments, "accion") == "ver";
        //las propuestas de borrador que la herramienta anuncie se anotan en la demo, por sesión
        var tarjetas = new TarjetasDeLaDemo(context.Emitter);
        try
        {
            // Everything inside runs as sysamos in the demo, and the tools are resolved from the
            // scope it passes in, not from this server's root provider, so each tool sees the
            // demo's services.
            return await _operador.ComoSeldetiaAsync(demo.Alias, async sp =>
            {
                if (verTodas) return ToolResult.Ok(Firmas(sp.GetServices<IAgentTool>(), conValores: true)
                    + "\nPara la descripción entera de una, `ver` con `herramienta`.");
                var tool = sp.GetServices<IAgentTool>().FirstOrDefault(t => t.Descriptor.Name == nombre);
                if (tool is null) return ToolResult.Error("La herramienta " + nombre + " no está en este servidor.");
                if (ver) return ToolResult.Ok($"## {nombre}\n{tool.Descriptor.Description}\n\nParámetros: {tool.Descriptor.ParametersSchema?.ToJsonString()}");
                //las de aplicar, en una demo de playground, se aplican en el mismo turno
                var directo = AplicaDirecto(nombre, demo, context);
                // The copy of the context swaps the principal for the demo's root user and routes
                // events through the card sink; the caller's own context stays unchanged so the
                // notes in finally still use the real user and alias.
                var sesion = context with
                {
                    Principal = context.Principal with { Alias = demo.Alias, Usuario = "sysamos", AliasConsulta = null, EsRoot = true },
                    //lo que la herramienta emite pasa por las tarjetas de la demo
                    Emitter = new AgentEventEmitter(context.Emitter.SessionId, directo ? DemoDirecta.TurnoDeAplicar(context.Emitter.TurnId) : context.Emitter.TurnId, [tarjetas])
                };
                // The direct-apply permission is opened only for this call and released when the
                // lambda returns, after the result has been recorded.
                using var permiso = directo ? DemoDirecta.Abrir(demo.Alias) : null;
                // The result is cut to the inner tool's own limit before it is recorded, so the
                // log and the model see the same text; a limit of zero or less leaves it whole.
                var resultado = Recortar(await tool.ExecuteAsync(argumentos, sesion, cancellationToken), tool.Descriptor.Limits.MaxResultChars);
                resultado = Registrar(directo, demo.Alias, nombre, context, resultado);
                // On an error the parameters of that tool are appended, so the model can retry
                // with correct names without spending a "ver" call.
                return resultado.IsError ? ConParametros(resultado, tool) : resultado;
            }, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes an error result; other exceptions propagate,
            // but the finally block still runs.
            return ToolResult.Error(ex.Message);
        }
        finally
        {
            //lo que la herramienta anunció se anota en la demo aunque haya fallado a medio camino
            foreach (var (tipo, propuesta) in tarjetas.Anunciadas)
                _propuestas.AnotarEnDemo(context.Principal.Alias, context.Principal.Usuario, tipo, propuesta, demo.Alias, context.Emitter.SessionId);
        }
    }

    /// <summary>
    /// Se aplica en el mismo turno si la herramienta es de las que aplican, la demo está en una base de
    /// playground y el usuario ve toda la empresa.
    /// </summary>
    static bool AplicaDirecto(string herramienta, PlaygroundDemoDTO demo, ToolExecutionContext context)
        => DemoDirecta.Aplicadoras.Contains(herramienta)
           && DemoDirecta.EsBasePlayground(demo.Base)
           && context.Principal.Alcance.VeTodaLaEmpresa;

    /// <summary>
    /// Si se aplicó en el mismo turno, lo anota en el registro de la demo y, si salió bien, se lo avisa
    /// al modelo.
    /// </summary>
    static ToolResult Registrar(bool directo, string demo, string herramienta, ToolExecutionContext sesion, ToolResult resultado)
    {
        if (!directo) return resultado;
        var texto = resultado.ModelContent.Trim();
        // Failed direct applies are recorded too, marked as not successful; only successful ones
        // get the note for the model.
        PlaygroundService.AnotarAplicadoDirecto(demo, new PlaygroundAplicadoDirecto(
            System.DateTime.Now, sesion.Principal.Usuario, herramienta, sesion.Perfil,
            sesion.Emitter.SessionId, sesion.Emitter.TurnId,
            !resultado.IsError, texto.Length > 600 ? texto[..600] + "…" : texto));
        if (resultado.IsError) return resultado;
        return new ToolResult
        {
            ModelContent = resultado.ModelContent + "\n\n(En una demo se aplica en el mismo turno: quedó en su registro.)",
            Facts = resultado.Facts,
            IsError = false,
            Truncated = resultado.Truncated
        };
    }

    static ToolResult Recortar(ToolResult resultado, int maximo)
    {
        // When truncation happens, IsError is kept and Truncated is set, and the note tells the
        // model to ask for a smaller section.
        if (maximo <= 0 || resultado.ModelContent.Length <= maximo) return resultado;
        return new ToolResult
        {
            ModelContent = resultado.ModelContent[..maximo] + $"\n\n[resultado recortado en {maximo} caracteres: pedí un tramo más chico o filtrá más]",
            Facts = resultado.Facts,
            IsError = resultado.IsError,
            Truncated = true
        };
    }

    static JsonElement Parsear(string? texto)
    {
        // Clone detaches the element from the document that was parsed.
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto!).RootElement.Clone(); }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
    }
}
