/*
 * Wraps each Buho v2 endpoint call to keep the live map of devices up to date, using the device
 * header and the "Alias" claim as the key. Before the endpoint runs, it stores the operator's name
 * the first time it sees them, touches the device, and may ask the devices service to join a
 * previous device id. After the endpoint runs, successful results are matched by route pattern and
 * update the device's current task, add an event, or request a reload. Every failure in this
 * bookkeeping is logged as a warning and never changes the response.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.BuhoV2;

/// <summary>Acompa√±a cada llamada de Buh√≥ para mantener el mapa de equipos en vivo.</summary>
public static class BuhoEquiposFiltro
{
    /// <summary>
    /// Prefix cut from the route pattern so the switch compares relative routes; for example
    /// "api/buho/v2/pedidos/{pedido:int}" becomes "pedidos/{pedido:int}".
    /// </summary>
    private const string Grupo = "buho/v2/";

    public static async ValueTask<object?> Filtrar(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        HttpContext http = ctx.HttpContext;
        BuhoEquipoCabecera? equipo = BuhoEquipoCabecera.Leer(http.Request);
        // The alias is trimmed and lowercased so the same tenant always maps to the same key in
        // the live map.
        string? alias = http.User.FindFirst("Alias")?.Value?.Trim().ToLowerInvariant();

        // Sin los dos datos el equipo no se conoce: se atiende igual y queda sin
        // poder registrarse ni mostrarse en el mapa.
        if (equipo is null || string.IsNullOrEmpty(alias))
        {
            return await next.Invoke(ctx);
        }

        var vivo = http.RequestServices.GetRequiredService<SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo>();
        // If the claim is missing or does not parse, usuario stays 0, which skips the operator
        // lookup and the join below while Tocar still runs with 0.
        short.TryParse(http.User.FindFirst("UserId")?.Value, out short usuario);

        // El registro nunca estorba a la operaci√≥n: ante cualquier fallo se sigue.
        try
        {
            // The database is queried only while the map has no name for this alias and user.
            if (usuario > 0 && vivo.Operario(alias, usuario) is null)
            {
                await RecordarOperarioAsync(http, vivo, alias, usuario);
            }

            vivo.Tocar(alias, equipo, usuario);

            // UnirAsync runs only when there is a previous id and AnotarUnion returns true for it.
            if (usuario > 0 && equipo.Antes is { } antes && vivo.AnotarUnion(alias, antes))
            {
                await http.RequestServices.GetRequiredService<SabioAPI.Interfaces.BuhoV2.IBuhoEquiposService>()
                    .UnirAsync(equipo);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "BuhoV2: no se pudo registrar la llamada del equipo {Equipo}", equipo.Id);
        }

        // The endpoint is invoked outside both try blocks, so its own exceptions propagate
        // unchanged.
        object? resultado = await next.Invoke(ctx);

        // Lo que el equipo hizo queda anotado solo cuando la llamada sali√≥ bien.
        try
        {
            await InterpretarAsync(ctx, alias, equipo, resultado, vivo);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "BuhoV2: no se pudo registrar lo que hizo el equipo {Equipo}", equipo.Id);
        }

        return resultado;
    }

    /// <summary>Registra en el mapa quién es el operario.</summary>
    private static async Task RecordarOperarioAsync(
        HttpContext http, SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo vivo, string alias, short usuario)
    {
        var fabrica = http.RequestServices.GetRequiredService<ISabioDbContextFactory>();
        // A context is created for the caller's alias and disposed as soon as the single query
        // ends.
        await using SabioDbContext.SabioDbContext db = fabrica.CreateDbContext(alias);
        string? nombre = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuario)
            .Select(u => u.Nombre)
            .FirstOrDefaultAsync();

        // A blank or missing name falls back to the number, so user 7 is shown as "Usuario 7".
        vivo.RecordarOperario(alias, usuario, string.IsNullOrWhiteSpace(nombre) ? $"Usuario {usuario}" : nombre!.Trim());
    }

    /// <summary>Anota en la bit√°cora lo que la llamada hizo.</summary>
    private static async Task InterpretarAsync(
        EndpointFilterInvocationContext ctx, string alias, BuhoEquipoCabecera equipo,
        object? resultado, SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo vivo)
    {
        // Results that do not implement IStatusCodeHttpResult also return here, leaving the map
        // untouched.
        if (resultado is not IStatusCodeHttpResult { StatusCode: >= 200 and < 300 })
        {
            return;
        }

        HttpContext http = ctx.HttpContext;
        // Without a RouteEndpoint the pattern is empty, so no case below matches.
        string patron = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? string.Empty;
        int inicio = patron.IndexOf(Grupo, StringComparison.OrdinalIgnoreCase);
        // When the prefix is absent, the whole pattern is compared as it stands.
        string ruta = inicio < 0 ? patron : patron[(inicio + Grupo.Length)..];

        object? valor = (resultado as IValueHttpResult)?.Value;
        // POST marks an action; the only non-POST case is reading an order.
        bool limpieza = HttpMethods.IsPost(http.Request.Method);
        string id = equipo.Id;
        // The route value may be an int or a string; Entero accepts both and gives null otherwise.
        int? pedido = Entero(http.Request.RouteValues.GetValueOrDefault("pedido"));

        switch (ruta)
        {
            // Empieza o recarga un pedido propio.
            case "pedidos/{pedido:int}/tomar" when limpieza
                && valor is QuataTia.DTOs.BuhoV2.PedidoDetalleBuhoDTO tomado:
            {
                QuataTia.DTOs.BuhoV2.TareaEquipoBuhoDTO? anterior = vivo.TareaActual(alias, id);
                // Taking the same order the device already shows is a reload, so no map reload is
                // requested for it.
                bool recarga = anterior is { Tipo: "pedido", Numero: not null }
                    && anterior.Pedido == tomado.Numint;
                vivo.PedidoAbierto(alias, id, tomado);
                if (!recarga)
                {
                    vivo.Recargar(alias);
                }
                break;
            }

            // Lo mismo al consultarlo, si lo tiene tomado este usuario.
            case "pedidos/{pedido:int}" when !limpieza
                && valor is QuataTia.DTOs.BuhoV2.PedidoDetalleBuhoDTO recuperado
                && recuperado.TomadoPorMi:
                vivo.PedidoAbierto(alias, id, recuperado);
                break;

            // Informa su pantalla: si está en un pedido, se recupera.
            case "equipo/estado" when limpieza:
            {
                var estado = ctx.Arguments.OfType<QuataTia.DTOs.BuhoV2.EstadoEquipoBuhoRequest>().FirstOrDefault();
                // Only a "pedido" screen that carries an order number triggers recovery.
                if (estado?.Pantalla == "pedido" && estado.Pedido is { } numero)
                {
                    await RecuperarPedidoAsync(http, vivo, alias, id, numero);
                }
                break;
            }

            // Trabaja una línea del pedido.
            case "pedidos/{pedido:int}/lineas/{linea:int}" when limpieza && pedido is { } numeroPedido:
                // The order is rebuilt first, so the line is recorded against an open order task.
                await RecuperarPedidoAsync(http, vivo, alias, id, numeroPedido);
                // A missing or unparsable line number is recorded as 0.
                vivo.Linea(alias, id, numeroPedido, Entero(http.Request.RouteValues.GetValueOrDefault("linea")) ?? 0);
                vivo.Recargar(alias);
                break;

            // El pedido se cierra o se devuelve: la tarea termina.
            case "pedidos/{pedido:int}/finalizar" or "pedidos/{pedido:int}/devolver"
                when limpieza && pedido is { } numero:
                vivo.TerminarTarea(alias, id, "pedido", numero);
                vivo.Recargar(alias);
                break;

            // Toma una reposición, salvo que ya la tenga en curso.
            case "reposiciones/tomar" when limpieza:
            {
                QuataTia.DTOs.BuhoV2.TareaEquipoBuhoDTO? controlada = vivo.TareaActual(alias, id);
                // An ongoing reposition is kept as is, so taking another one does not reset it.
                if (controlada is { Tipo: "reposicion" })
                {
                    break;
                }

                var toma = ctx.Arguments.OfType<QuataTia.DTOs.BuhoV2.ReposicionTomarBuhoRequest>().FirstOrDefault();
                // The code is null when the request body was not among the arguments.
                vivo.TareaStock(alias, id, "reposicion", null, toma?.Codigo);
                break;
            }

            case "reposiciones/soltar" when limpieza:
                vivo.TerminarTarea(alias, id, "reposicion");
                break;

            // Confirmar envi√≥ lo pickeado: la tarea queda resuelta.
            case "movimientos/reaprovisionamiento" when limpieza
                && valor is QuataTia.DTOs.BuhoV2.ComprobanteBuhoDTO:
                vivo.TerminarTarea(alias, id, "reposicion");
                vivo.Recargar(alias);
                break;

            case "movimientos/conteo" when limpieza
                && valor is QuataTia.DTOs.BuhoV2.ConteoDiferenciasBuhoDTO conteo:
                vivo.TerminarTarea(alias, id, "conteo");
                // With a receipt the map is reloaded; without one, a count event is added with a
                // final value of 0.
                if (conteo.Comprobante is not null)
                {
                    vivo.Recargar(alias);
                }
                else
                {
                    vivo.Evento(alias, BuhoEquiposTextos.Conteo(
                        BuhoEquiposTextos.Ahora, id, equipo.Nombre, Operario(vivo, alias, http), conteo.Ubicacion, 0));
                }
                break;

            case "movimientos/ajuste" when limpieza
                && valor is QuataTia.DTOs.BuhoV2.ComprobanteBuhoDTO:
                vivo.TerminarTarea(alias, id, "pickeo");
                vivo.Recargar(alias);
                break;
        }
    }

    /// <summary>Reconstruye en el equipo un pedido que ya estaba tomado en el servidor.</summary>
    private static async Task RecuperarPedidoAsync(
        HttpContext http, SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo vivo, string alias, string id, int pedido)
    {
        QuataTia.DTOs.BuhoV2.TareaEquipoBuhoDTO? actual = vivo.TareaActual(alias, id);
        // Skips the service call when the device already shows this same order.
        if (actual is { Tipo: "pedido", Numero: not null } && actual.Pedido == pedido)
        {
            return;
        }

        QuataTia.DTOs.BuhoV2.PedidoDetalleBuhoDTO respuesta = await http.RequestServices
            .GetRequiredService<SabioAPI.Interfaces.BuhoV2.IBuhoPedidosService>().DetalleAsync(pedido);

        // The order is opened only when the lookup succeeded and the order is taken by this same
        // user.
        if (respuesta.Success && respuesta.TomadoPorMi)
        {
            vivo.PedidoAbierto(alias, id, respuesta);
        }
    }

    private static string? Operario(
        SabioAPI.Interfaces.BuhoV2.IBuhoEquiposEnVivo vivo, string alias, HttpContext http)
    {
        // Same claim parsing as in Filtrar; null when there is no positive user id.
        return short.TryParse(http.User.FindFirst("UserId")?.Value, out short usuario) && usuario > 0
            ? vivo.Operario(alias, usuario)
            : null;
    }

    /// <summary>Une el tipo y el número de comprobante en un solo texto.</summary>
    public static string Numero(string compro, string nrocom)
    {
        // For example ("FA ", " 0012") gives "FA 0012", and an empty number gives "FA" because the
        // outer Trim drops the joining space.
        return (compro.Trim() + " " + nrocom.Trim()).Trim();
    }

    /// <summary>
    /// An int passes through and a numeric string is parsed, so "12" gives 12 while "x" or any
    /// other type gives null.
    /// </summary>
    private static int? Entero(object? valor) => valor switch
    {
        int entero => entero,
        string texto when int.TryParse(texto, out int analizado) => analizado,
        _ => null
    };
}
