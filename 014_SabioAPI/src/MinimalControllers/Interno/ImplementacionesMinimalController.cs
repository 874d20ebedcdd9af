/*
 * Exposes the internal HTTP API for implementations as one authorized route group, with a lambda
 * handler per endpoint. Each handler reads the caller's alias from the user claims and gets
 * IImplementacionesService from dependency injection. It calls one service method and hands the
 * result to Responder, which picks the HTTP status from the response's Success flag. Handlers that
 * change data also pass the numeric user id from Usuario. The "opciones" and "acceso" handlers
 * also check the InternoRoot role and PlaygroundAcceso.Habilitado before calling the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Implementaciones;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Implementaciones;

namespace SabioAPI.MinimalControllers.Interno;

/// <summary>
/// Holds no state. The routes exist only after Map has run against the application at startup.
/// </summary>
public static class ImplementacionesMinimalController
{
    /// <summary>
    /// Literal segments such as "opciones" and "cuentas" never collide with the "{numero:int}"
    /// routes, because the int constraint rejects non-numeric text. GET implementaciones/12 reaches
    /// the record, GET implementaciones/opciones reaches the form options, and GET
    /// implementaciones/abc matches no route and gets 404.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Everything chained here applies to every endpoint mapped on the group. Authorization
        // with the Bearer scheme and the "Interno" role runs before the endpoint filter, so a
        // request without a valid token or that role never reaches the filter or any handler.
        var grupo = app.MapGroup("implementaciones")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(ImplementacionesAcceso.Filtro)
            .WithTags("Implementaciones");

        // The empty pattern maps to the group prefix itself, so this answers GET implementaciones
        // with no trailing segment.
        grupo.MapGet("", async (HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.ListarAsync(http.User.GetAlias(), ct)))
            .WithDescription("La lista de implementaciones: primero las demos pedidas, después las más nuevas.");

        grupo.MapGet("opciones", async (HttpContext http,
            [FromServices] IImplementacionesService s,
            [FromServices] IConfiguration configuracion, CancellationToken ct) =>
        {
            var alias = http.User.GetAlias();
            // The && short-circuits, so Habilitado is consulted only for InternoRoot callers. A
            // root user without the Playground enabled gets false, the same as any other internal
            // user.
            var soloMios = http.User.IsInRole("InternoRoot")
                && PlaygroundAcceso.Habilitado(configuracion, alias);
            return Responder(await s.OpcionesAsync(alias, Usuario(http), soloMios, ct));
        })
            .WithDescription("Lo que necesitan los formularios: implementadores, puntos de partida, tipos del Planner y demos sin vincular.");

        // The search text comes from an optional query parameter. A request without "texto"
        // reaches the service with null, which answers with no accounts.
        grupo.MapGet("cuentas", async ([FromQuery] string? texto, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.BuscarCuentasAsync(http.User.GetAlias(), texto, ct)))
            .WithDescription("Cuentas del CRM por nombre, CUIT o número.");

        // The route value is bound as an int, so a number too large for Int32 fails the constraint
        // and the route does not match.
        grupo.MapGet("{numero:int}", async (int numero, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.FichaAsync(http.User.GetAlias(), numero, ct)))
            .WithDescription("La ficha de una implementación.");

        // Shares the empty pattern with the list endpoint and is told apart only by the POST verb.
        // Usuario returns 0 when the token carries no usable "UserId" claim, and that 0 reaches
        // the service unchanged.
        grupo.MapPost("", async ([FromBody] ImplementacionGuardarDTO datos, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.CrearAsync(http.User.GetAlias(), datos, Usuario(http), ct)))
            .WithDescription("Alta desde el equipo: nace en curso.");

        grupo.MapPut("{numero:int}", async (int numero, [FromBody] ImplementacionGuardarDTO datos, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.GuardarAsync(http.User.GetAlias(), numero, datos, Usuario(http), ct)))
            .WithDescription("Cambia los datos de una implementación.");

        // The body DTO carries the requested transition, and the service decides whether it is
        // allowed from the current state.
        grupo.MapPost("{numero:int}/estado", async (int numero, [FromBody] ImplementacionEstadoDTO cambio, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.CambiarEstadoAsync(http.User.GetAlias(), numero, cambio, Usuario(http), ct)))
            .WithDescription("Tomar un pedido, pasar a seguimiento, cerrar, descartar o reabrir.");

        // Both numero and paso must be integers, so a request to pasos/x on an existing
        // implementation gets 404 from routing rather than a validation error.
        grupo.MapPost("{numero:int}/pasos/{paso:int}", async (int numero, int paso, [FromBody] ImplementacionPasoCambioDTO cambio,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.CambiarPasoAsync(http.User.GetAlias(), numero, paso, cambio, Usuario(http), ct)))
            .WithDescription("Empieza, cumple o vuelve atrás un paso.");

        // Unlinking uses this same POST, with an empty alias in the body instead of a separate
        // DELETE route.
        grupo.MapPost("{numero:int}/demo", async (int numero, [FromBody] ImplementacionDemoVinculoDTO vinculo,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.VincularDemoAsync(http.User.GetAlias(), numero, vinculo, Usuario(http), ct)))
            .WithDescription("Vincula una demo del Playground, o la suelta con el alias vacío.");

        grupo.MapPost("{numero:int}/plan", async (int numero, [FromBody] ImplementacionPlanArmarDTO pedido,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.ArmarPlanAsync(http.User.GetAlias(), numero, pedido, Usuario(http), ct)))
            .WithDescription("Arma el plan en el Planner con la plantilla: una tarea por paso.");

        grupo.MapPost("{numero:int}/acceso", async (int numero, HttpContext http,
            [FromServices] IImplementacionesService s,
            [FromServices] IConfiguration configuracion,
            CancellationToken ct) =>
        {
            // The refusal is built directly with Results.Json and status 403 and does not go
            // through Responder, which can only yield 200 or 400. Both checks run before the
            // service, so a refused caller triggers no access generation.
            var alias = http.User.GetAlias();
            // El acceso lo arma un supervisor con el Playground habilitado.
            if (!http.User.IsInRole("InternoRoot")
                || !PlaygroundAcceso.Habilitado(configuracion, alias))
                return Results.Json(new ErrorModelDTO
                {
                    ErrorTitle = "SIN_PERMISO",
                    Detail = "El acceso del cliente lo arma un supervisor con el Playground habilitado.",
                    StatusCode = 403
                }, statusCode: 403);

            // With no Origin header, ToString gives an empty string. That case, like a
            // whitespace-only value, is turned into null before it reaches the service, so the
            // service never has to handle blank text.
            var origen = http.Request.Headers.Origin.ToString();
            var respuesta = await s.GenerarAccesoAsync(alias, numero, Usuario(http),
                string.IsNullOrWhiteSpace(origen) ? null : origen, ct);
            return Responder(respuesta);
        })
            .WithDescription("Le arma al cliente su acceso a la demo (su usuario con una clave nueva) y devuelve el mensaje para mandárselo.");

        grupo.MapPost("{numero:int}/acceso/enviado", async (int numero, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.MarcarAccesoEnviadoAsync(http.User.GetAlias(), numero, Usuario(http), ct)))
            .WithDescription("Anota que el acceso ya se le mandó al cliente.");

        grupo.MapPost("{numero:int}/notas", async (int numero, [FromBody] ImplementacionNotaDTO nota,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.AnotarAsync(http.User.GetAlias(), numero, nota, Usuario(http), ct)))
            .WithDescription("Deja una nota del equipo en la bitácora.");

        grupo.MapGet("{numero:int}/relevamiento", async (int numero, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.RelevamientoAsync(http.User.GetAlias(), numero, ct)))
            .WithDescription("El relevamiento de la implementación: cada pregunta con su respuesta y su destino, las piezas y el avance.");

        grupo.MapPut("{numero:int}/relevamiento", async (int numero, [FromBody] ImplementacionResponderDTO pedido,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.ResponderAsync(http.User.GetAlias(), numero, pedido, Usuario(http), ct)))
            .WithDescription("Graba respuestas del relevamiento (vacía borra; igual a la que estaba, confirma). La demo viva recibe lo mismo.");

        grupo.MapPost("{numero:int}/configuracion", async (int numero, [FromBody] ImplementacionConfigurarDTO pedido,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.ConfigurarAsync(http.User.GetAlias(), numero, pedido, Usuario(http), ct)))
            .WithDescription("Marca respuestas como ya configuradas en la base de la implementación, o como que faltan.");

        // pieza has no route constraint, so any text segment binds here, and the service has to
        // judge whether it names a real piece.
        grupo.MapPost("{numero:int}/piezas/{pieza}", async (int numero, string pieza, [FromBody] ImplementacionPiezaCambioDTO cambio,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.CambiarPiezaAsync(http.User.GetAlias(), numero, pieza, cambio, Usuario(http), ct)))
            .WithDescription("Cambia una pieza: si el cliente la lleva, cómo quedó en la base o el resultado de su prueba.");

        // Unlike the optional search text on "cuentas", cuit is a non-nullable string. Minimal API
        // binding therefore answers 400 before the handler runs when the query string lacks it.
        grupo.MapGet("{numero:int}/arca", async (int numero, [FromQuery] string cuit, HttpContext http,
            [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.ConsultarArcaAsync(http.User.GetAlias(), numero, cuit, ct)))
            .WithDescription("Consulta en ARCA la constancia de ese CUIT y devuelve lo que adelanta del relevamiento. No graba.");

        // Shares its route with the GET above. GET only asks for a proposal, while this POST
        // writes the chosen parts of it.
        grupo.MapPost("{numero:int}/arca", async (int numero, [FromBody] ImplementacionArcaCargarDTO pedido,
            HttpContext http, [FromServices] IImplementacionesService s, CancellationToken ct) =>
            Responder(await s.CargarDeArcaAsync(http.User.GetAlias(), numero, pedido, Usuario(http), ct)))
            .WithDescription("Carga al relevamiento, como «a confirmar», lo elegido de la propuesta de ARCA.");
    }

    /// <summary>
    /// Takes the first claim of type "UserId". A missing claim gives null, TryParse fails and the
    /// result is 0, and a value such as "abc" also gives 0. A value of "57" gives 57.
    /// </summary>
    private static int Usuario(HttpContext http) =>
        int.TryParse(http.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var id) ? id : 0;

    /// <summary>
    /// The ResponseModelDTO constraint is what makes Success readable here. The same object is the
    /// body in both branches, so a failed call still returns the service's full response, only with
    /// status 400 instead of 200.
    /// </summary>
    private static IResult Responder<T>(T respuesta) where T : ResponseModelDTO =>
        respuesta.Success ? Results.Ok(respuesta) : Results.BadRequest(respuesta);
}
