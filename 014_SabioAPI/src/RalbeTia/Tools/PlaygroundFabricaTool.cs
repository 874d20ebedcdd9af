/*
 * Agent tool that turns a client's database into something to work on: a demo for a prospect, a
 * working copy with the real data, a base for investigating an error, or a ready recipe per
 * business type. `ExecuteAsync` dispatches on `accion`, and `IniciarAsync` settles the source in
 * one of three ways: an uploaded backup, the recipe for a `rubro`, or a named `origen`. It then
 * either creates the demo straight from an existing template or estimates the heavy build and
 * starts it. Every heavy launch goes through `Freno`, which needs `pedido_explicito` (an uploaded
 * backup counts instead), refuses while a "plantilla" job runs on the server, and reserves one
 * launch per turn in the static `Pesadas` dictionary. Paths that pass `Freno` but launch nothing
 * release that reservation. When a name is known, the build gets a callback that creates the demo
 * or copy in a new DI scope once the build finishes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Construye, muestra y administra plantillas de demo a partir de la base de un cliente.
/// </summary>
public sealed class PlaygroundFabricaTool : IAgentTool
{
    /// <summary>
    /// Name the model uses to call the tool; `Descriptor` reuses it so the two cannot drift apart.
    /// </summary>
    public const string ToolName = "playground_desde_cliente";
    /// <summary>
    /// Caps how many recipes `PrepararAsync` estimates one by one before the brake; the rest get
    /// one summary line. For example, 5 recipes to build give 3 estimates plus "y 2 más".
    /// </summary>
    private const int MaxEstimadas = 3;

    /// <summary>
    /// The constructor only stores its dependencies; all the work happens per call in
    /// `ExecuteAsync`.
    /// </summary>
    public PlaygroundFabricaTool(
        IPlaygroundFabricaService fabrica,
        IPlaygroundService playground,
        IConfiguration configuracion,
        IConfiguracionEmpresasService empresas,
        IHttpContextAccessor http,
        IServiceScopeFactory scopes,
        PlaygroundDespertar despertar)
    {
        // `_fabrica` builds, finds, estimates and renames templates; most actions go through it.
        _fabrica = fabrica;
        // `_playground` creates demos directly and lists server jobs; `Freno` uses that list to
        // look for a running "plantilla" job.
        _playground = playground;
        _configuracion = configuracion;
        _empresas = empresas;
        // `_http` is only read through `PlaygroundTrabajoTexto.Numero`, which gives the number
        // passed along with every creation or launch.
        _http = http;
        // The completion callback gets its own `IPlaygroundService` from a new scope made here
        // instead of capturing `_playground`, and it passes `CancellationToken.None`, so it does
        // not depend on the call's token.
        _scopes = scopes;
        // `_despertar` receives the `iniciar` result and the job ids queued by `preparar`.
        _despertar = despertar;
    }

    private readonly IPlaygroundFabricaService _fabrica;
    private readonly IPlaygroundService _playground;
    private readonly IConfiguration _configuracion;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly IHttpContextAccessor _http;
    private readonly IServiceScopeFactory _scopes;
    private readonly PlaygroundDespertar _despertar;

    /// <summary>
    /// Only `accion` is required by the schema; every other argument is optional and is read
    /// through `Texto` or `Bool`, so a missing or wrongly typed value counts as empty or false
    /// instead of failing.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Trabaja con la base de un cliente real, de tres formas:
            - Para investigar (`tipo: "investigacion"`, lo normal con un backup adjunto): su base tal cual vino, en un
              solo restore (minutos), para buscar la causa de un error con sus datos y su estructura. No se toca nada
              más que lo que la conecta con el mundo real. Cuando está, pasás la charla a ella con `trabajar_en`.
            - Demo para un prospecto (`tipo: "demo"`, o sin backup): copia la base, lee el relevamiento de la base y de la
              ficha del cliente (Docs/Clientes: rubro, módulos, circuito), deja una muestra de su catálogo
              real con fotos, vacía y anonimiza lo demás. Se llama por el TIPO DE NEGOCIO, nunca por el cliente.
            - Copia de trabajo (`copia: true`): la base del cliente con SUS datos, aislada, para mostrarle un
              módulo nuevo sobre su información, probar una migración o importación, o trabajar su configuración
              sin riesgo. No se anonimiza; sólo se corta lo que la conecta con el mundo real.
            En las dos la facturación va a la homologación de ARCA y los mails a la casilla de prueba.

            Recetas por rubro: cada cliente de la casa con ficha es la receta de las demos de su rubro (droguería
            → DRN, autopartes → RPX…). Su base limpia se arma una vez; después cada demo de ese rubro se clona en
            segundos con la configuración, los flujos, la tienda y los comprobantes reales.

            `accion`:
            - `iniciar`, de una (sin pedir confirmación ni datos que se pueden deducir):
              - "Una demo de una droguería / de repuestos / de una cantera" sin nombrar un cliente: `rubro` con
                lo que dijo; se elige la receta de ese rubro. Es el camino por defecto para una demo de un rubro.
              - Si el usuario adjuntó un backup en el chat ("Backup subido al servidor: «X»"): `backup` con ese nombre, en la
                primera vuelta. Es para investigar salvo que pida una demo para un prospecto (`tipo: "demo"`) o un corte.
              - Si nombró un cliente ("como la de RPX", "una copia de Castelmar"): `origen` tal cual, uno solo: la
                base limpia sale de la base de un cliente. Si nombró dos ("RPX y Nortelia"), preguntale de cuál sale
                (o armá una receta por cada uno si lo pidió). Para una
                demo, si ya está la base limpia de ese cliente se reusa salvo `rearmar: true` (pidió rearmarla o
                dijo que hay un backup más nuevo). Una copia de trabajo se arma siempre de nuevo.
              - Receta lista: la demo sale en segundos. Armar la base (receta sin armar, backup, copia, `rearmar`)
                es PESADO: sin `pedido_explicito` no se lanza y te devuelve cuánto tardaría y qué carga; con
                eso, si el usuario pidió sólo un rubro, elegí una receta lista o un modelo por rubro. Va una
                pesada a la vez en el servidor: si hay otra en curso, no se lanza.
              - `copia: true` si quiere trabajar sobre la base del cliente con sus datos ("una copia de RPX para
                mostrarle el CRM", "para probar la migración"); si es para un prospecto, no.
              - `perfil`: qué es la BASE de origen (el negocio del cliente del backup, no el del prospecto),
                corto: "Venta de ropa usada", "Distribuidora mayorista con picking". Sólo si el usuario lo dijo
                de ese cliente; si no, vacío (se deduce de la base). Lo del prospecto va en `prospecto`.
              - `demo`: el nombre del prospecto si lo dijo; si no, inventá uno de fantasía del rubro (nunca el
                del cliente de origen). En una copia de trabajo, vacío ("Copia de <cliente>"). Se crea sola al
                terminar.
              Tarda de 1 a 60 minutos; corre sola y avisa. Una a la vez.
            - `recetas`: las recetas (cliente, rubro, módulos, si está lista); con `rubro`, las que calzan, la
              mejor primero.
            - `preparar` con `clientes` (aliases, o ["todas"]): arma en cola las bases limpias que faltan, sin
              crear demos, para que después salgan en segundos. Pesado: sólo con `pedido_explicito`.
            `pedido_explicito: true` SÓLO si el usuario pidió con sus palabras armar o rearmar la base de ese
            cliente, la copia de trabajo o preparar recetas (una demo "como la de" ese cliente ya lo es). Un
            backup adjunto no lo necesita: subirlo ya es el pedido. Nunca para destrabar una demo por tu cuenta.
            Va una operación pesada por turno.
            - `renombrar` con `modelo` (id `cli_…`) y `perfil`: le cambia el nombre a una plantilla.
            - `buscar` con `origen`: empresas de este servidor y carpetas del FTP que lo contienen. Sólo si
              `iniciar` dijo que no lo encuentra.
            - `estado`: cómo va la que está corriendo o cómo terminó la última.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("iniciar", "estado", "buscar", "renombrar", "recetas", "preparar")
                },
                ["rubro"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "El rubro de la demo como lo dijo el usuario (\"droguería\", \"repuestos de autos\"): elige la receta. Sin `origen` ni `backup`."
                },
                ["clientes"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Para preparar: aliases de los clientes (de `recetas`), o [\"todas\"]."
                },
                ["backup"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre del backup que el usuario adjuntó en el chat (tal cual: \"EJEMPLO_Martes.fbk\")."
                },
                ["origen"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Un solo cliente de origen, como lo dijo el usuario (alias, nombre o carpeta del FTP)."
                },
                ["perfil"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Qué negocio es el cliente de la base (no el prospecto), corto. Vacío: se deduce de la base."
                },
                ["demo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre del prospecto para la demo (o uno de fantasía del rubro); nunca el del cliente de origen."
                },
                ["prospecto"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Para quién es la demo y en qué se diferencia de la base (\"vende ropa nueva, no usada\"), si se sabe."
                },
                ["rearmar"] = new JsonObject { ["type"] = "boolean", ["description"] = "Rearmar la base limpia de ese cliente aunque ya exista." },
                ["pedido_explicito"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true sólo si el usuario pidió con sus palabras esta operación pesada (armar o rearmar la base de un cliente, la copia de trabajo, la demo desde su backup, preparar recetas). Sin esto, la tool devuelve cuánto tardaría y no la lanza."
                },
                ["copia"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Copia de trabajo con los datos reales del cliente (no una demo para un prospecto)."
                },
                ["tipo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("investigacion", "copia", "corte", "preparacion", "migracion", "demo"),
                    ["description"] = "Para qué es la base: `investigacion` (lo normal con un backup adjunto: buscar la causa de un error sobre su base tal cual, sale en un restore); `copia` para mostrarle algo, probar o trabajarle datos (pone la estructura al día); `corte` si es para un corte histórico (el corte la usa como su producción: al cortarla deja de estar); `preparacion` para dejarla lista (unificar sucursales, limpiar, reaplicar configuración); `migracion` si se está pasando de versión o de motor; `demo` para un prospecto (anonimizada). Todas menos la demo van a «Bases de clientes» con los datos reales."
                },
                ["modelo"] = new JsonObject { ["type"] = "string", ["description"] = "Para renombrar: id de la plantilla (cli_…)." }
            },
            ["required"] = new JsonArray("accion")
        },
        Category = ToolCategory.Build,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(6000, 120)
    };

    /// <summary>
    /// Un turno lanza, a lo sumo, UNA operación pesada.
    /// Compartido entre las acciones que lanzan restores: si `preparar` o `iniciar` ya lanzaron una
    /// en el mismo turno, el resto se rehúsa aunque alguien lo haya autorizado en texto.
    /// </summary>
    private static class Pesadas
    {
        /// <summary>
        /// El recuerdo vive horas: el trabajo que la tool lanza sigue corriendo y no hay nada que desbloquee antes.
        /// </summary>
        private static readonly TimeSpan Recuerdo = TimeSpan.FromHours(6);
        /// <summary>
        /// The key is the turn id, or "session|user" when the turn id is blank (see `Turno`); the
        /// value is when it was reserved and what was launched. The field is static, so every
        /// instance of the tool in the process shares it.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Desde, string Que)> PorTurno = new(StringComparer.Ordinal);

        /// <summary>Si es el primer lanzamiento pesado de ese turno/sesión; si no, dice cuál fue.</summary>
        public static bool Reservar(string turno, string que, out string? previa)
        {
            // Expired entries are purged on every call instead of by a timer, so a stale turn only
            // goes away when some later reservation runs. For example, an entry from 7 hours ago
            // is dropped here and the same key can reserve again.
            var ahora = DateTime.UtcNow;
            // The expired keys are collected into a list first, then removed one by one.
            foreach (var vieja in PorTurno.Where(p => ahora - p.Value.Desde > Recuerdo).Select(p => p.Key).ToList())
            {
                PorTurno.TryRemove(vieja, out _);
            }
            // `TryAdd` is atomic: if two calls for the same turn race, exactly one gets true and
            // launches.
            if (PorTurno.TryAdd(turno, (ahora, que)))
            {
                previa = null;
                return true;
            }
            // If the entry was removed between `TryAdd` and this read (for example by `Soltar`),
            // the message falls back to naming the current operation.
            previa = PorTurno.TryGetValue(turno, out var quien) ? quien.Que : que;
            return false;
        }

        /// <summary>Para que un reintento que se rehusó no consuma el único lanzamiento del turno.</summary>
        public static void Soltar(string turno) => PorTurno.TryRemove(turno, out _);
    }

    /// <summary>
    /// Short label for the call while it runs. `iniciar` with a `rubro` and no `origen` names the
    /// business type. Every other `iniciar` goes to `DescribirInicio`. Any action not listed,
    /// including "estado", an empty one or an unknown one, gets the status label.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => Texto(arguments, "accion") switch
    {
        "iniciar" when Texto(arguments, "rubro") is { Length: > 0 } r && Texto(arguments, "origen").Length == 0 => $"Armando una demo de {r}",
        "iniciar" => DescribirInicio(arguments),
        "buscar" => "Buscando a " + Texto(arguments, "origen"),
        "recetas" => "Mirando las recetas por rubro",
        "preparar" => "Preparando recetas",
        "renombrar" => "Renombrando la plantilla",
        _ => "Mirando cómo va la plantilla"
    };

    private static string DescribirInicio(JsonElement arguments)
    {
        // The backup name wins over `origen` as the name shown, just as the backup replaces
        // `origen` in `IniciarAsync`.
        var fuente = Texto(arguments, "backup") is { Length: > 0 } bk ? bk : Texto(arguments, "origen");
        // Client kinds (such as investigation, copy or cut) are named by their normalized kind, in
        // lower case.
        var tipo = PlaygroundTipos.Normalizar(Texto(arguments, "tipo"));
        if (PlaygroundTipos.EsDeCliente(tipo))
        {
            return $"Armando la base de {fuente} ({PlaygroundTipos.Nombre(tipo).ToLowerInvariant()})";
        }
        // Echoes the default in `IniciarAsync`: a backup with no `tipo` and no demo name is
        // labeled as an investigation.
        return Texto(arguments, "backup").Length > 0 && Texto(arguments, "tipo").Length == 0 && Texto(arguments, "demo").Length == 0
            ? "Armando la copia de " + fuente + " para investigar"
            : "Armando la demo desde " + fuente;
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // `SinAcceso` returns a ready rejection when the caller may not use the tool and null
        // otherwise, so nothing below runs without access.
        if (PlaygroundToolBase.SinAcceso(_configuracion, context) is { } rechazo)
        {
            return rechazo;
        }

        // `origen` is read once here: `buscar` uses it as given, and `IniciarAsync` may replace it
        // with the backup's or the recipe's origin.
        var origen = Texto(arguments, "origen");
        switch (Texto(arguments, "accion"))
        {
            case "iniciar":
                // The `iniciar` result, success or error, goes through `_despertar.Registrar`
                // together with the context before it is returned.
                return _despertar.Registrar(context, await IniciarAsync(arguments, origen, context, cancellationToken));

            case "renombrar":
            {
                // `Renombrar` returns an error message, or null on success; the reply repeats
                // `perfil` as the new name.
                var error = _fabrica.Renombrar(Texto(arguments, "modelo"), Texto(arguments, "perfil"));
                return error is not null
                    ? ToolResult.Error(error)
                    : ToolResult.Ok($"La plantilla ahora se llama «{Texto(arguments, "perfil")}».");
            }

            case "recetas":
                return Recetas(Texto(arguments, "rubro"));

            case "preparar":
                return await PrepararAsync(arguments, context, cancellationToken);

            case "buscar":
            {
                // Searches by the name as given; at most 30 matches go into the reply so a broad
                // search does not flood it.
                var encontrados = await _fabrica.BuscarEnFtpAsync(origen, cancellationToken);
                var donde = encontrados.Count > 0
                    ? "Encontré: " + string.Join(", ", encontrados.Take(30))
                    : $"No hay empresas de este servidor ni carpetas del FTP con «{origen}». Que adjunte su backup (.fbk o .zip) acá en el chat.";
                return ToolResult.Ok(donde);
            }

            // "estado", plus any missing or unrecognized action, reports the last build recorded
            // by `_fabrica`.
            default:
                return ToolResult.Ok(Estado(_fabrica.Estado()));
        }
    }

    /// <summary>
    /// Resolves where the base comes from, then takes the quickest path possible. An existing
    /// template with a demo name creates the demo at once. An existing template without a demo name
    /// is only reported. Otherwise the origin is checked, the build is estimated, passed through
    /// `Freno` and started, with an optional callback that creates the demo or copy when the build
    /// ends.
    /// </summary>
    private async Task<ToolResult> IniciarAsync(JsonElement arguments, string origen, ToolExecutionContext context, CancellationToken ct)
    {
        var usuario = context.Principal.Usuario;
        // The same `numero` goes to the direct creation, to the callback and to `Iniciar`.
        var numero = PlaygroundTrabajoTexto.Numero(_http);
        var demo = Texto(arguments, "demo");
        var prospecto = Texto(arguments, "prospecto");
        var perfil = Texto(arguments, "perfil");
        string? archivo = null;
        var backup = Texto(arguments, "backup");
        // `tipoArg` is mutable because an unqualified backup gets a default kind just below.
        var tipoArg = Texto(arguments, "tipo");
        // Un backup adjunto sin decir para qué es, y sin pedir una demo ni una copia, es para
        // investigar un error: la base tal cual vino, sin preparar.
        if (tipoArg.Length == 0 && backup.Length > 0 && !Bool(arguments, "copia") && demo.Length == 0 && prospecto.Length == 0)
        {
            // Example: only `backup: "X.fbk"` → `tipo` "investigacion" → `copia` true and
            // `tipoBase` "investigacion", so the base is restored as is and ends up named through
            // `NombreDeBase`.
            tipoArg = "investigacion";
        }
        // A kind that `EsDeCliente` does not recognize (or none) leaves `copia` to the explicit
        // flag; `tipoBase` is then "copia" when the flag is set.
        var copia = Bool(arguments, "copia") || PlaygroundTipos.EsDeCliente(tipoArg);
        // `copia: true` sin un tipo de cliente es el tipo «copia».
        var tipoBase = PlaygroundTipos.EsDeCliente(tipoArg) ? PlaygroundTipos.Normalizar(tipoArg) : "copia";
        // A backup overrides any `origen`: `archivo` points to the uploaded file and `origen`
        // becomes the name taken from its upload record.
        if (backup.Length > 0)
        {
            var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var error);
            if (carpeta is null)
            {
                // `Carpeta` fills `error` whenever it returns null, which is why the `!` is used
                // here.
                return ToolResult.Error(error!);
            }
            // The search is scoped to the current user, so a backup uploaded by someone else, or
            // one still being uploaded, is not found.
            var encontrado = PlaygroundSubidas.Buscar(carpeta, usuario, backup);
            if (encontrado is null)
            {
                return ToolResult.Error($"No encuentro el backup «{backup}» subido por este usuario (o todavía se está subiendo). Que lo adjunte de nuevo y espere a que termine la barra.");
            }
            var (rutaServidor, ficha) = encontrado.Value;
            archivo = rutaServidor;
            origen = PlaygroundSubidas.Origen(ficha.Nombre);
        }
        else if (origen.Length == 0 && Texto(arguments, "rubro").Length == 0)
        {
            // Without a backup, at least a `rubro` or an `origen` is needed; the error names all
            // three so the next call can supply one.
            return ToolResult.Error("Falta de dónde sale: el rubro (`rubro`), el backup adjunto (`backup`) o el cliente (`origen`).");
        }
        else if (origen.Length == 0)
        {
            // Demo por rubro: la base limpia es la receta de ese rubro, si hay un cliente de la casa.
            var carpetaRubro = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var errorRubro);
            if (carpetaRubro is null)
            {
                return ToolResult.Error(errorRubro!);
            }
            // With a `rubro` and no `origen`, the recipe list is filtered by that business type,
            // best match first.
            var recetasRubro = PlaygroundRecetas.Listar(_configuracion, carpetaRubro, _fabrica);
            // Takes the first match that is either ready or has a backup source. A recipe with
            // neither could not produce a demo, so it is skipped and the next match is tried.
            var recetaRubro = PlaygroundRecetas
                .Buscar(recetasRubro, Texto(arguments, "rubro"))
                .FirstOrDefault(r => r.Estado == "lista" || r.Fuente.Length > 0);
            if (recetaRubro is null)
            {
                // Lists the distinct business types that have recipes, so the caller can retry
                // with one or fall back to a model per business type.
                return ToolResult.Error($"No hay una receta de «{Texto(arguments, "rubro")}» entre los clientes de la casa. Rubros con receta: {string.Join(", ", recetasRubro.Select(r => r.Rubro).Distinct())}. Si ninguno calza, playground_crear_demo con un modelo por rubro.");
            }
            // From here on, a demo by business type follows the same path as a demo named after
            // that recipe's client.
            origen = recetaRubro.Origen;
        }
        // Si ya está la base limpia de ese cliente, la demo sale en segundos de esa plantilla.
        if (archivo is null && !copia && !Bool(arguments, "rearmar"))
        {
            // Fast path, only with no backup, no copy and no `rearmar`: if `origen` already has a
            // template, nothing heavy runs and `Freno` is not consulted.
            if (_fabrica.PlantillaDe(origen) is { } plantilla)
            {
                if (perfil.Length > 0)
                {
                    // `perfil` renames the existing template even on the fast path; any error from
                    // `Renombrar` is ignored here.
                    _fabrica.Renombrar(plantilla.Id, perfil);
                }
                if (demo.Length > 0)
                {
                    // A demo name is enough to create the demo right away on the existing
                    // template.
                    return await CrearAsync(_playground, plantilla.Id, demo, prospecto, usuario, numero, ct);
                }
                // Without a demo name nothing is created or launched; the reply only reports the
                // template, its model id and its build date, and points to `rearmar`.
                return ToolResult.Ok($"Ya está la plantilla «{PerfilPlantilla.De(plantilla)}» (modelo `{plantilla.Id}`), armada el {plantilla.Creada:dd/MM}. " +
                    "Si hay un backup más nuevo, `rearmar: true`.");
            }
        }
        // Only a named or recipe origin is checked for existence; a backup was already located on
        // disk.
        if (archivo is null && await _fabrica.OrigenInexistenteAsync(origen, ct) is { } noExiste)
        {
            return ToolResult.Error(noExiste);
        }
        // The estimate feeds both the brake message and the final reply (`Duracion`, `Carga`).
        var estimacion = await _fabrica.EstimarAsync(origen, archivo, copia, ct);
        // The first letter of `Que` is lowered so it reads inside the brake sentence: "Armar la
        // base…" becomes "armar la base…". An uploaded backup (`archivo` set) skips the
        // `pedido_explicito` check, but not the running-job and per-turn checks.
        if (Freno(arguments, context, $"{char.ToLowerInvariant(estimacion.Que[0])}{estimacion.Que[1..]}", estimacion.Texto, archivo is not null) is { } refrenado)
        {
            return refrenado;
        }
        // The name comes from `demo` if given; a copy without one gets `NombreDeBase(tipoBase,
        // origen)`; a demo without a name stays null, so only the template is built.
        var nombre = demo.Length > 0
            ? demo
            : copia ? PlaygroundTipos.NombreDeBase(tipoBase, origen) : (string?)null;
        // Runs once the build finishes and receives the new model id. It creates the demo or copy
        // on it and returns the text to report. `Tipo` is set only for copies, so a prospect demo
        // is created as a plain demo.
        Func<string, Task<string?>>? alTerminar = nombre is null ? null : async modelo =>
        {
            using var scope = _scopes.CreateScope();
            var creada = await scope.ServiceProvider.GetRequiredService<IPlaygroundService>()
                .CrearAsync(new PlaygroundCrearRequestDTO { Modelo = modelo, Nombre = nombre, Prospecto = prospecto.Length > 0 ? prospecto : null, Tipo = copia ? tipoBase : null }, usuario, numero, CancellationToken.None);
            // The message depends on the case: a failed creation gives the error detail, an
            // investigation copy points to `trabajar_en`, then come the working copy and the
            // prospect demo.
            return creada.Demo is null
                ? "No se pudo crear: " + creada.Error?.Detail
                : tipoBase == "investigacion" && copia
                    ? $"Quedó {creada.Demo.Nombre} (alias {creada.Demo.Alias}): pasá la charla a ella con trabajar_en y seguí investigando ahí."
                    : copia
                        ? $"Quedó la copia de trabajo {creada.Demo.Nombre} (alias {creada.Demo.Alias})."
                        : $"Se creó la demo {creada.Demo.Nombre} (alias {creada.Demo.Alias}) y se está preparando.";
        };
        // The last three flags are copy, cut (`tipoBase` "corte") and investigation. Both cut and
        // investigation require `copia`, so a prospect demo always passes false for them. An empty
        // `perfil` goes as null.
        var arranque = _fabrica.Iniciar(origen, perfil.Length > 0 ? perfil : null, usuario, numero, archivo, alTerminar, copia,
            copia && tipoBase == "corte", copia && tipoBase == "investigacion");
        if (arranque.Error is not null)
        {
            // No se lanzó: el turno no gasta su operación pesada.
            Pesadas.Soltar(Turno(context));
            // `Freno` already reserved the turn's launch; since nothing started, it is released so
            // a corrected retry in the same turn can launch.
            if (archivo is not null)
            {
                return ToolResult.Error(arranque.Error);
            }
            // For a named origin, the FTP is searched with its first four characters to suggest
            // similar names; for example "Ejemplo" searches "Ejem". A failed backup launch returns
            // just the error.
            var encontrados = await _fabrica.BuscarEnFtpAsync(origen.Length > 4 ? origen[..4] : origen, ct);
            return ToolResult.Error(arranque.Error + (encontrados.Count > 0 ? " Parecidos: " + string.Join(", ", encontrados.Take(10)) + "." : ""));
        }
        // An investigation gets its own reply: it is a single restore and tells the caller to move
        // the conversation to the copy with `trabajar_en` once it is ready.
        if (copia && tipoBase == "investigacion")
        {
            return ToolResult.Ok(
                $"Arrancó la copia de {origen} para investigar (tal cual vino, un restore); cuando esté, queda «{nombre}». " +
                $"Trabajo `{arranque.Trabajo}`: tarda {estimacion.Duracion}. Mientras, contale al usuario que se está " +
                "restaurando y qué vas a mirar; cuando termine te aviso y pasás la charla a la copia con trabajar_en.",
                new Dictionary<string, object?> { ["trabajo"] = arranque.Trabajo });
        }
        // The reply names what started and what it will be called when done, along with the job id
        // and the estimate. The job id also goes back as data under "trabajo" for the follow-up
        // wait.
        return ToolResult.Ok(
            $"Arrancó {(copia ? "la copia de trabajo de " + origen + " (con sus datos, aislada)" : "la demo desde la base del cliente")}" +
            $"{(nombre is not null ? "; cuando esté, queda «" + nombre + "»" + (copia ? "." : " y se prepara (catálogo real con fotos, precios movidos, nombres de fantasía, relevamiento de la base y su ficha).") : ".")} " +
            $"Trabajo `{arranque.Trabajo}`: tarda {estimacion.Duracion}. {estimacion.Carga} " +
            "Seguí con playground_esperar con ese trabajo (espera también la preparación) y después playground_revisar. No pidas datos que la base va a decir.",
            new Dictionary<string, object?> { ["trabajo"] = arranque.Trabajo });
    }

    /// <summary>
    /// Returns null when a heavy launch may go ahead, and in that case the turn's single launch is
    /// already reserved. The checks run in this order: explicit request (or upload), no heavy job
    /// running on the server, then the per-turn reservation. Because the reservation is last, a
    /// call refused by the first two checks does not use up the turn.
    /// </summary>
    private global::RalbeTia.Sdk.Tools.ToolResult? Freno(JsonElement arguments, ToolExecutionContext context, string que, string estimacion, bool subido = false)
    {
        // Subir un backup en el chat ES la aprobación. Fuera de eso, `pedido_explicito` sigue siendo el freno.
        if (!subido && !Bool(arguments, "pedido_explicito"))
        {
            return global::RalbeTia.Sdk.Tools.ToolResult.Error(
                $"No lo lancé. {estimacion}\nEs una operación pesada: va sólo si el usuario pidió con sus palabras {que} (una demo " +
                "«como la de» ese cliente, desde su backup o una copia de trabajo ya lo son); entonces, la misma llamada con `pedido_explicito: true`. " +
                "Si pidió sólo una demo de un rubro, no la lances: usá una receta lista (`recetas`) o un modelo por rubro (`playground_modelos` y `playground_crear_demo`) y decí en el cierre cuánto tardaría armarla y que necesita su OK.");
        }
        // Only a running job of type "plantilla" blocks; the message says whether it is queued or
        // running, and names its title, id and creator.
        var pendiente = _playground.Trabajos().Trabajos.FirstOrDefault(t => t.Corriendo && t.Tipo == "plantilla");
        if (pendiente is not null)
        {
            return global::RalbeTia.Sdk.Tools.ToolResult.Error(
                $"No lo lancé: ya hay una operación pesada {(pendiente.EnCola ? "en cola" : "corriendo")} en el servidor («{pendiente.Titulo}», " +
                $"trabajo `{pendiente.Id}`, de {pendiente.Creador}). Van de a una para no tener el Firebird a full horas seguidas. Si es la " +
                $"misma base que necesitás, esperala (`playground_esperar` con ese trabajo) y volvé a iniciar: con la base lista, la demo se clona en segundos. Si es otra, no la encoles detrás ni la cambies por un modelo de rubro: decí en el cierre que se puede lanzar cuando termine esa. {estimacion}");
        }
        // Una por turno: el servidor sólo rechaza la de la cola, y dos pesadas seguidas igual queman horas.
        if (!Pesadas.Reservar(Turno(context), que, out var previa))
        {
            // `previa` is what the turn already launched, so the refusal can say which operation
            // took the slot.
            return global::RalbeTia.Sdk.Tools.ToolResult.Error($"No lo lancé: en este turno ya se lanzó una operación pesada ({previa}). Va una por turno para no tener el Firebird " +
                $"a full: lo demás, en otro pedido del usuario (decilo en el cierre). {estimacion}");
        }
        // All three checks passed and the reservation is held by the caller's turn.
        return null;
    }

    /// <summary>El turno de la respuesta: el id del SDK; si vino vacío, la sesión y el usuario.</summary>
    private static string Turno(ToolExecutionContext context) =>
        string.IsNullOrWhiteSpace(context.Emitter.TurnId)
            ? context.Emitter.SessionId + "|" + context.Principal.Usuario
            : context.Emitter.TurnId!;

    /// <summary>Creación directa de la demo sobre una plantilla que ya estaba.</summary>
    private static async Task<ToolResult> CrearAsync(IPlaygroundService playground, string modelo, string nombre, string prospecto, string usuario, int numero, CancellationToken ct)
    {
        // Unlike the completion callback, this creation uses the call's token and sets no `Tipo`,
        // so it is always a plain prospect demo.
        var creada = await playground.CrearAsync(new PlaygroundCrearRequestDTO { Modelo = modelo, Nombre = nombre, Prospecto = prospecto.Length > 0 ? prospecto : null }, usuario, numero, ct);
        if (creada.Demo is null)
        {
            // When the service gives no error detail, a generic message is used.
            return ToolResult.Error(creada.Error?.Detail ?? "No se pudo crear la demo.");
        }
        var texto = new StringBuilder($"La plantilla `{modelo}` ya estaba: se creó la demo directo.\n");
        // `PlaygroundToolBase.Demo` writes the new demo's details into the same builder, between
        // the header and the next steps.
        PlaygroundToolBase.Demo(texto, creada.Demo);
        texto.Append("Se está preparando sola (fotos, precios movidos, nombres de fantasía). Seguí con playground_esperar con la demo y playground_revisar; el relevamiento ya trae lo deducido de la base del cliente: lo que falta, `playground_relevamiento`.\n");
        // The alias is returned as data so the next tools can address the demo.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["alias"] = creada.Demo.Alias });
    }

    /// <summary>Las recetas por rubro, con su estado.</summary>
    private ToolResult Recetas(string rubro)
    {
        // Lists every recipe under the configured folder, or only those for `rubro`.
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var error);
        if (carpeta is null)
        {
            return ToolResult.Error(error!);
        }
        var todas = PlaygroundRecetas.Listar(_configuracion, carpeta, _fabrica);
        // With a `rubro`, `PlaygroundRecetas.Buscar` ranks the matches; without one, the full list
        // is used as is.
        var recetas = rubro.Length > 0 ? PlaygroundRecetas.Buscar(todas, rubro) : todas;
        if (recetas.Count == 0)
        {
            // No match is a normal answer, not an error: it lists every business type that has a
            // recipe.
            return ToolResult.Ok($"Ninguna receta calza con «{rubro}». Rubros con receta: {string.Join(", ", todas.Select(r => r.Rubro).Distinct())}.");
        }
        // The header count is the full number of matches, which can exceed what is printed below.
        var detalle = new StringBuilder($"## Recetas{(rubro.Length > 0 ? " para «" + rubro + "», la mejor primero" : "")} ({recetas.Count})\n");
        // At most 8 lines when filtering by business type (the best ones come first) and 60 for
        // the full list.
        foreach (var r in recetas.Take(rubro.Length > 0 ? 8 : 60))
        {
            detalle.Append($"- {r.Cliente}: {r.Rubro} / {r.Subrubro}");
            if (r.Modulos.Count > 0)
            {
                detalle.Append($" — {string.Join(", ", r.Modulos)}");
            }
            // Any state other than "lista" or "armandose" is shown by its source: with a backup
            // folder it can be built in minutes; without one, it cannot be built.
            detalle.Append(r.Estado switch
            {
                "lista" => $" — LISTA (`{r.Modelo}`, {r.Armada:dd/MM}, {r.Comprobantes} comprobantes, {r.Articulos} artículos): la demo sale en segundos",
                "armandose" => " — armándose",
                _ => r.Fuente.Length > 0 ? " — sin armar (backup en " + r.Fuente + ": tarda minutos)" : " — sin backup",
            });
            detalle.Append('\n');
        }
        return ToolResult.Ok(detalle.ToString(), new Dictionary<string, object?> { ["recetas"] = recetas.Count });
    }

    /// <summary>
    /// Queues template builds for several recipes at once without creating demos. The whole batch
    /// shares one pass through `Freno` and one per-turn reservation.
    /// </summary>
    private async Task<ToolResult> PrepararAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        var usuario = context.Principal.Usuario;
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out var error);
        if (carpeta is null)
        {
            return ToolResult.Error(error!);
        }
        // Only string items of `clientes` count, trimmed; blank items and other types are dropped,
        // so a non-array value gives an empty list and the error below.
        var pedidos = arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("clientes", out var lista) && lista.ValueKind == JsonValueKind.Array
            ? lista.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).ToList()
            : new List<string>();
        if (pedidos.Count == 0)
        {
            return ToolResult.Error("Faltan los `clientes` a preparar (aliases de `recetas`, o [\"todas\"]).");
        }
        var rearmar = Bool(arguments, "rearmar");
        var recetas = PlaygroundRecetas.Listar(_configuracion, carpeta, _fabrica);
        // "todas" anywhere in the list picks recipes with a backup source: with `rearmar`, every
        // one not already building; without it, only those in "sin_armar". Otherwise recipes are
        // matched by client alias, ignoring case.
        var elegidas = pedidos.Any(p => p.Equals("todas", StringComparison.OrdinalIgnoreCase))
            ? recetas.Where(r => r.Fuente.Length > 0 && (rearmar ? r.Estado != "armandose" : r.Estado == "sin_armar")).ToList()
            : recetas.Where(r => pedidos.Contains(r.Cliente, StringComparer.OrdinalIgnoreCase)).ToList();
        // One `numero` for every job queued in this batch.
        var numero = PlaygroundTrabajoTexto.Numero(_http);
        // Antes de encolar, se estiman las primeras y se pasa por el freno.
        var aArmar = elegidas.Where(r => r.Estado != "lista" || rearmar).ToList();
        if (aArmar.Count > 0)
        {
            var estimadas = new List<string>();
            foreach (var r in aArmar.Take(MaxEstimadas))
            {
                // Each estimate is for a plain template build: no uploaded file and no copy.
                estimadas.Add("- " + (await _fabrica.EstimarAsync(r.Origen, null, false, ct)).Texto);
            }
            if (aArmar.Count > MaxEstimadas)
            {
                estimadas.Add($"- y {aArmar.Count - MaxEstimadas} más, de 5 a 60 minutos cada una.");
            }
            // Names at most six clients in the description of the operation, with "…" when there
            // are more.
            var que = $"preparar {aArmar.Count} receta(s) ({string.Join(", ", aArmar.Take(6).Select(r => r.Cliente))}{(aArmar.Count > 6 ? "…" : "")})";
            if (Freno(arguments, context, que, "Van de a una, en cola:\n" + string.Join("\n", estimadas)) is { } refrenado)
            {
                return refrenado;
            }
        }
        var detalle = new StringBuilder();
        var trabajos = new List<string>();
        // Goes over every chosen recipe: ready ones are only reported, and each build is queued
        // separately, with its error noted per client instead of stopping the batch.
        foreach (var receta in elegidas)
        {
            if (receta.Estado == "lista" && !rearmar)
            {
                detalle.Append($"- {receta.Cliente}: ya está lista (`{receta.Modelo}`).\n");
                continue;
            }
            // A plain template build: no profile, no file, no completion callback and no copy, cut
            // or investigation flags, so no demo is created at the end.
            var gestion = _fabrica.Iniciar(receta.Origen, null, usuario, numero, null, null, false, false, false);
            if (gestion.Error is not null)
            {
                detalle.Append($"- {receta.Cliente}: {gestion.Error}\n");
                continue;
            }
            trabajos.Add(gestion.Trabajo);
            detalle.Append($"- {receta.Cliente}: en cola (trabajo `{gestion.Trabajo}`).\n");
        }
        // Reports names that match no recipe; "todas" is not a name, so it is skipped.
        foreach (var pedido in pedidos)
        {
            if (!pedido.Equals("todas", StringComparison.OrdinalIgnoreCase) && !recetas.Any(r => r.Cliente.Equals(pedido, StringComparison.OrdinalIgnoreCase)))
            {
                detalle.Append($"- {pedido}: no tiene ficha con rubro (no es una receta).\n");
            }
        }
        if (detalle.Length == 0)
        {
            // Reached only when nothing was chosen and every name matched, for example "todas"
            // when no recipe is left unbuilt.
            detalle.Append("No falta armar ninguna.\n");
        }
        // Si no se encoló nada, el turno no se queda con su único lanzamiento.
        if (aArmar.Count > 0 && trabajos.Count == 0)
        {
            // The brake reserved the turn's launch but every `Iniciar` failed, so the reservation
            // is released for a retry.
            Pesadas.Soltar(Turno(context));
        }
        // The job ids, possibly none, are recorded for the session through `_despertar`.
        _despertar.AnotarSesion(context, trabajos);
        // The summary line goes at the start, once the number of queued jobs is known.
        detalle.Insert(0, trabajos.Count > 0 ? $"Quedan {trabajos.Count} en cola; se arman de a una (minutos cada una) y avisan al terminar.\n" : "");
        return ToolResult.Ok(detalle.ToString(), new Dictionary<string, object?> { ["trabajos"] = trabajos });
    }

    /// <summary>Resumen legible del estado de la última gestión desde este servidor.</summary>
    private static string Estado(PlaygroundFabricaEstadoDTO estado)
    {
        // A null `Origen` means no build is recorded; the message says "since the server started".
        if (estado.Origen is null)
        {
            return "No se armó ninguna plantilla desde un cliente desde que arrancó el servidor.";
        }
        var texto = new StringBuilder();
        // Times use hours and minutes only; the model id appears only once the estado has one.
        texto.Append($"Plantilla desde {estado.Origen}{(estado.Modelo is not null ? " (modelo `" + estado.Modelo + "`)" : "")}, pedida por {estado.Creador} a las {estado.Inicio:HH:mm}: ");
        if (estado.Corriendo)
        {
            texto.Append($"sigue corriendo — {estado.Paso}.\n");
        }
        else if (estado.Exito)
        {
            texto.Append($"lista a las {estado.Fin:HH:mm}. Ya se pueden crear demos con ese modelo.\n");
        }
        else
        {
            texto.Append($"no se pudo armar: {estado.Error}\n");
        }
        // Only the first 10 warnings are listed, each as a line to review.
        foreach (var aviso in estado.Avisos.Take(10))
        {
            texto.Append("- Revisar: ").Append(aviso).Append('\n');
        }
        return texto.ToString();
    }

    /// <summary>
    /// Only a JSON `true` counts; the string "true", the number 1, null or a missing key all give
    /// false.
    /// </summary>
    private static bool Bool(JsonElement arguments, string nombre) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(nombre, out var valor) && valor.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Only JSON strings are read, trimmed; a number, a bool, null or a missing key gives "", which
    /// every caller treats as not given.
    /// </summary>
    private static string Texto(JsonElement arguments, string nombre) =>
        arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(nombre, out var valor) && valor.ValueKind == JsonValueKind.String
            ? (valor.GetString() ?? "").Trim()
            : "";
}
