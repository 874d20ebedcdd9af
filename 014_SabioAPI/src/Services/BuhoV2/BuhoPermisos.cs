/*
 * Turns per-user permission codes into per-module access levels for the v2 routes and enforces
 * them. LeerAsync asks the config service which codes in Codigos are checked for an alias, and
 * Desde folds that dictionary into a Niveles record. Filtrar runs as an endpoint filter: it maps
 * the matched route pattern to a required module and level through Requerido, and answers 403 when
 * the user's level is lower. AGrabar goes the other way, turning requested level texts into
 * code/state pairs to store. FiltrarTareas trims a task list to what the levels allow, and Texto
 * produces the lowercase strings that IncluyeVer and EsCompleto read back.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Permisos de Búho (PWA para el depósito): qué puede hacer cada usuario.
/// </summary>
/// Cada módulo es un código que, estando tildado para el usuario, lo recorta.
/// Si el código de límite no está tildado, el operario puede todo.
public static class BuhoPermisos
{
    /// <summary>Códigos que hace falta poder leer para que Búho los honre.</summary>
    public static readonly string[] Codigos =
    [
        Limita, PedidosVer, PedidosHacer, ReposicionesVer, ReposicionesHacer,
        PickeoHacer, ConsultasVer, ArticulosHacer
    ];

    /// <summary>Descripciones de esos códigos.</summary>
    public static readonly IReadOnlyDictionary<string, string> Descripciones =
        new Dictionary<string, string>
        {
            [Limita] = "Búho: permisos por módulo",
            [PedidosVer] = "Búho: ver pedidos",
            [PedidosHacer] = "Búho: tomar y preparar pedidos",
            [ReposicionesVer] = "Búho: ver reposiciones",
            [ReposicionesHacer] = "Búho: reponer y reaprovisionar",
            [PickeoHacer] = "Búho: pickeo y conteo de stock",
            [ConsultasVer] = "Búho: consultas de stock",
            [ArticulosHacer] = "Búho: editar artículos"
        };

    /// <summary>
    /// Los permisos de un operario. Las excepciones no se capturan acá.
    /// </summary>
    public static async Task<Niveles> LeerAsync(ISistemaConfigService sistemaConfig, string alias)
    {
        // All codes are read in one call, and Desde treats any code missing from the result as
        // unchecked.
        var permisos = await sistemaConfig.CheckPermisosAsync(alias, Codigos);
        return Desde(permisos);
    }

    /// <summary>
    /// Los permisos de Búho, a partir del diccionario código → tildado.
    /// </summary>
    public static Niveles Desde(IReadOnlyDictionary<string, bool> p)
    {
        // GetValueOrDefault yields false for an absent code, so a missing entry counts as not
        // granted.
        bool tiene(string codigo) => p.GetValueOrDefault(codigo);

        // Doing outranks viewing. With PedidosHacer true and PedidosVer false the result is
        // Completo, and only the view code alone gives Ver.
        Nivel dosNiveles(string ver, string hacer) =>
            tiene(hacer) ? Nivel.Completo
            : tiene(ver) ? Nivel.Ver
            : Nivel.Apagado;

        // Without the limit code every module code is ignored and the user gets Completo
        // everywhere.
        if (!tiene(Limita))
            return Niveles.Todo;

        // Pickeo and Articulos have only a do code and Consultas only a view code, so each of them
        // is either that single level or Apagado.
        return new Niveles(
            Limitado: true,
            Pedidos: dosNiveles(PedidosVer, PedidosHacer),
            Reposiciones: dosNiveles(ReposicionesVer, ReposicionesHacer),
            Pickeo: tiene(PickeoHacer) ? Nivel.Completo : Nivel.Apagado,
            Consultas: tiene(ConsultasVer) ? Nivel.Ver : Nivel.Apagado,
            Articulos: tiene(ArticulosHacer) ? Nivel.Completo : Nivel.Apagado);
    }

    /// El código de ver se tilda con Ver o con Completo.
    internal static bool IncluyeVer(string nivel) => nivel is "ver" or "completo";

    /// El código de hacer se tilda solo con Completo.
    internal static bool EsCompleto(string nivel) => nivel is "completo";

    /// <summary>
    /// Apagado and any other value render as "apagado". These strings must match the ones
    /// IncluyeVer and EsCompleto compare against.
    /// </summary>
    public static string Texto(Nivel nivel) => nivel switch
    {
        Nivel.Ver => "ver",
        Nivel.Completo => "completo",
        _ => "apagado"
    };

    public static NivelesBuhoDTO Dto(Niveles n) => new()
    {
        Pedidos = Texto(n.Pedidos),
        Reposiciones = Texto(n.Reposiciones),
        Pickeo = Texto(n.Pickeo),
        Consultas = Texto(n.Consultas),
        Articulos = Texto(n.Articulos)
    };

    /// <summary>
    /// Los niveles -> un [Código, Estado] por cada uno, para mandársela a grabarla.
    /// </summary>
    public static List<(string Codigo, bool Estado)> AGrabar(GrabarPermisosBuhoRequest pedido)
    {
        // The limit code is always written, whether true or false.
        List<(string Codigo, bool Estado)> lista =
        [
            (Limita, pedido.Limitado)
        ];

        // Turning the limit off writes only that pair, so the stored module codes stay as they
        // were and Desde simply stops reading them.
        if (!pedido.Limitado)
            return lista;

        // With no Niveles every module string is null, which matches neither "ver" nor "completo",
        // so every module code is written as false. The comparisons are exact and case-sensitive,
        // so "Completo" also counts as off.
        NivelesBuhoDTO n = pedido.Niveles ?? new();

        // ver acepta ver o completo —hacer siempre lleva a ver—.
        // hacer es completo nada más: acá no hay un tercer nivel de por medio.
        lista.Add((PedidosVer, IncluyeVer(n.Pedidos)));
        // Pedidos = "completo" writes both Pedidos codes true, and "ver" writes only PedidosVer
        // true.
        lista.Add((PedidosHacer, EsCompleto(n.Pedidos)));
        lista.Add((ReposicionesVer, IncluyeVer(n.Reposiciones)));
        lista.Add((ReposicionesHacer, EsCompleto(n.Reposiciones)));
        // Modules with a single code take only the matching text: "ver" for Pickeo writes false,
        // and "completo" for Consultas writes true.
        lista.Add((PickeoHacer, EsCompleto(n.Pickeo)));
        lista.Add((ConsultasVer, IncluyeVer(n.Consultas)));
        lista.Add((ArticulosHacer, EsCompleto(n.Articulos)));

        return lista;
    }

    /// <summary>
    /// Prefijo del grupo de rutas de Búho v2.
    /// </summary>
    private const string Grupo = "buho/v2/";

    /// <summary>
    /// El módulo y el nivel mínimo que pide una ruta relativa al grupo, con la acción
    /// para el mensaje de error. null si la ruta no tiene candado.
    /// </summary>
    public static (Modulo modulo, Nivel minimo, string accion)? Requerido(string ruta, string metodo)
    {
        // The method only matters for the articulos/{codigo} arm, where a GET is treated as a
        // stock query.
        bool esGet = HttpMethods.IsGet(metodo);

        // The keys must equal the registered route templates relative to the group, including
        // constraints such as {pedido:int}. Any route not listed returns null and passes
        // unchecked. Arms are tried in order, so the GET-guarded articulos arm must stay before
        // the general one.
        return ruta switch
        {
            "pedidos" or "pedidos/{pedido:int}" or "pedidos/{pedido:int}/seguimiento" or "seguimiento/pedidos"
                => (Modulo.Pedidos, Nivel.Ver, "ver los pedidos"),
            "pedidos/{pedido:int}/tomar" or "pedidos/{pedido:int}/lineas/{linea:int}"
                or "pedidos/{pedido:int}/lineas/{linea:int}/faltante" or "pedidos/{pedido:int}/finalizar"
                or "pedidos/{pedido:int}/devolver"
                => (Modulo.Pedidos, Nivel.Completo, "preparar pedidos"),
            "reposiciones"
                => (Modulo.Reposiciones, Nivel.Ver, "ver las reposiciones"),
            "reposiciones/soltar" or "reposiciones/tomar" or "movimientos/reaprovisionamiento"
                => (Modulo.Reposiciones, Nivel.Completo, "reponer ni reaprovisionar"),
            "movimientos/conteo/diferencias" or "movimientos/ajuste" or "movimientos/conteo"
                => (Modulo.Pickeo, Nivel.Completo, "pickear ni contar stock"),
            "movimientos/ubicacion/{codigo}" or "movimientos/articulo/{codigo}" or "stock/articulo/{codigo}"
                or "stock/ubicacion/{codigo}" or "actividad" or "productividad"
                => (Modulo.Consultas, Nivel.Ver, "consultar el stock"),
            // Leer un artículo es una consulta; modificarlo es editarlo.
            "articulos/{codigo}" when esGet
                => (Modulo.Consultas, Nivel.Ver, "consultar el stock"),
            "articulos/{codigo}" or "articulos/{codigo}/fotos" or "articulos/{codigo}/fotos/{foto:int}"
                => (Modulo.Articulos, Nivel.Completo, "editar artículos"),
            _ => null
        };
    }

    /// <summary>
    /// Filtro de endpoint: responde 403 si el operario no tiene el nivel que pide la ruta.
    /// Si la ruta no tiene candado, no hay alias o no se pueden leer los permisos, la llamada sigue.
    /// </summary>
    public static async ValueTask<object?> Filtrar(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        HttpContext http = ctx.HttpContext;

        // Endpoints without a route pattern have nothing to look up and pass through.
        if (http.GetEndpoint() is not RouteEndpoint endpoint)
            return await next(ctx);

        string ruta = endpoint.RoutePattern.RawText ?? string.Empty;
        int enGrupo = ruta.IndexOf(Grupo, StringComparison.OrdinalIgnoreCase);
        // Everything up to and including the first "buho/v2/" is stripped, ignoring case. For
        // example, "api/buho/v2/pedidos/{pedido:int}" becomes "pedidos/{pedido:int}", and a
        // pattern without the prefix is used whole.
        string relativa = enGrupo < 0 ? ruta : ruta[(enGrupo + Grupo.Length)..];

        (Modulo modulo, Nivel minimo, string? accion)? requerido =
            BuhoPermisos.Requerido(relativa, http.Request.Method);

        // The alias claim is trimmed and lowercased before it is used to read permissions.
        string? alias = http.User.FindFirst("Alias")?.Value?.Trim().ToLowerInvariant();

        // Unlocked routes and requests without an alias skip the permission read entirely.
        if (requerido is null || string.IsNullOrEmpty(alias))
            return await next(ctx);

        Niveles niveles;
        try
        {
            // The config service is resolved from the request's services on every locked call.
            niveles = await BuhoPermisos.LeerAsync(
                http.RequestServices.GetRequiredService<ISistemaConfigService>(), alias);
        }
        catch (Exception ex)
        {
            // If the read fails, the request is let through after logging a warning.
            Comunes.MyLogger.logger.Warning(ex, "BuhoV2: no se pudieron leer los permisos de Búho del operario; la llamada sigue");
            return await next(ctx);
        }

        // The comparison relies on the declared order Apagado < Ver < Completo. For example,
        // Reposiciones = Ver on "reposiciones/tomar", which needs Completo, gets a 403.
        if (niveles.De(requerido.Value.modulo) >= requerido.Value.minimo)
            return await next(ctx);

        // The same 403 goes in both the error body and the HTTP status.
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = "SIN_PERMISO",
            Detail = $"Tu usuario no tiene permiso para {requerido.Value.accion} en Búho. Pedíselo a quien administra los permisos.",
            StatusCode = StatusCodes.Status403Forbidden
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Quita de la lista las tareas que el operario no puede hacer.
    /// </summary>
    public static void FiltrarTareas(TareasBuhoDTO tareas, Niveles niveles)
    {
        // Unlimited users keep every task.
        if (!niveles.Limitado)
            return;

        // Pedido and reposicion tasks need Completo, and Ver is not enough. Any other type is
        // always kept.
        bool puede(TareaBuhoDTO t) => t.Tipo switch
        {
            // retomar una tarea en curso es parte de hacerla.
            "pedido" or "continuar" => niveles.Pedidos == Nivel.Completo,
            "reposicion" => niveles.Reposiciones == Nivel.Completo,
            _ => true
        };

        // Despues is filtered before Ahora is replaced, so a replacement taken from it is already
        // allowed.
        tareas.EnElCamino = tareas.EnElCamino.Where(puede).ToList();
        tareas.Despues = tareas.Despues.Where(puede).ToList();

        if (tareas.Ahora is not null && !puede(tareas.Ahora))
        {
            // La tarea actual que no puede hacer se reemplaza por la primera de las siguientes.
            tareas.Ahora = tareas.Despues.FirstOrDefault();
            // When Despues is empty, Ahora ends up null.
            if (tareas.Ahora is not null)
                tareas.Despues.RemoveAt(0);
        }
    }

    /// <summary>
    /// Niveles escalonados: hacer (Completo) es más que ver.
    /// </summary>
    public enum Nivel { Apagado, Ver, Completo }

    /// <summary>
    /// De maps each member to its field. A new member not added there would fall into Articulos.
    /// </summary>
    public enum Modulo { Pedidos, Reposiciones, Pickeo, Consultas, Articulos }

    /// <summary>
    /// Codigos, Descripciones, Desde and AGrabar are all built on these codes, so changing one
    /// changes what is read and written.
    /// </summary>
    public const string Limita = "BUHOLIMITA";
    public const string PedidosVer = "BUHOPEDVER";
    public const string PedidosHacer = "BUHOPEDHAC";
    public const string ReposicionesVer = "BUHOREPVER";
    public const string ReposicionesHacer = "BUHOREPHAC";
    public const string PickeoHacer = "BUHOPICHAC";
    public const string ConsultasVer = "BUHOSTKVER";
    public const string ArticulosHacer = "BUHOARTHAC";

    /// <summary>
    /// Los permisos de un operario, ya leídos.
    /// </summary>
    /// <param name="Limitado">true = solo puede lo que marquen sus módulos.</param>
    public sealed record Niveles(
        bool Limitado,
        Nivel Pedidos,
        Nivel Reposiciones,
        Nivel Pickeo,
        Nivel Consultas,
        Nivel Articulos)
    {
        /// <summary>Usuario no administrado: puede todo.</summary>
        public static readonly Niveles Todo = new(false, Nivel.Completo, Nivel.Completo, Nivel.Completo, Nivel.Completo, Nivel.Completo);

        /// <summary>
        /// Any value not named earlier, including undefined casts, returns Articulos.
        /// </summary>
        public Nivel De(Modulo modulo) => modulo switch
        {
            Modulo.Pedidos => Pedidos,
            Modulo.Reposiciones => Reposiciones,
            Modulo.Pickeo => Pickeo,
            Modulo.Consultas => Consultas,
            _ => Articulos
        };
    }
}
