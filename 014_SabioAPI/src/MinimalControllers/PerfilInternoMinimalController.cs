/*
 * Registers the profile-photo and portal-preference endpoints under perfil/interno, all of which
 * need a JWT bearer token in the Interno role. Each route resolves its service per request and
 * passes the body fields and cancellation token through. The service's response model then goes to
 * Responder, which picks 200 or 400 from Success. No handler passes a user id to its service.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Services;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.MinimalControllers;

public static class PerfilInternoMinimalController
{
    public static void Map(WebApplication app)
    {
        // Authorization set on the group applies to every route mapped on it, so a caller without
        // the role is stopped before any handler runs.
        var group = app.MapGroup("perfil/interno")
                       .WithTags("Perfil")
                       .RequireAuthorization(new Microsoft.AspNetCore.Authorization.AuthorizeAttribute
                       {
                           AuthenticationSchemes = Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme,
                           Roles = "Interno"
                       });

        // ----- quién soy + fotos -----
        group.MapGet("", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.ObtenerAsync(ct)));

        group.MapGet("foto", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.FotoAsync(ct)));

        group.MapGet("fotos-equipo", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.FotosDelEquipoAsync(ct)));

        // Only the Base64 string from the body is forwarded, and this handler does no check on it.
        group.MapPut("foto", async ([FromBody] PerfilFotoSubirRequestDTO request, [FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.SubirFotoAsync(request.Base64, ct)));

        // This POST and the next one take no body; the service call alone decides where the photo
        // comes from.
        group.MapPost("foto/microsoft", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.FotoDeMicrosoftAsync(ct)));

        group.MapPost("foto/fija", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.FotoFijaAsync(ct)));

        group.MapDelete("foto", async ([FromServices] IPerfilInternoService s, CancellationToken ct) =>
            Responder(await s.QuitarFotoAsync(ct)));

        // ----- portal (preferencias) -----
        group.MapGet("portal", async ([FromServices] IPortalPreferenciasService s, CancellationToken ct) =>
            Responder(await s.ObtenerAsync(ct)));

        group.MapPut("portal/fijados", async ([FromBody] PortalFijadosRequestDTO request, [FromServices] IPortalPreferenciasService s, CancellationToken ct) =>
            Responder(await s.GuardarFijadosAsync(request.Fijados, ct)));

        // Both Pantalla and Vistas come from the one body and are passed to the service as
        // separate arguments.
        group.MapPut("portal/vistas", async ([FromBody] PortalVistasRequestDTO request, [FromServices] IPortalPreferenciasService s, CancellationToken ct) =>
            Responder(await s.GuardarVistasAsync(request.Pantalla, request.Vistas, ct)));

        // The whole menu DTO is forwarded as is, unlike the other PUTs, which unwrap fields.
        group.MapPut("portal/menu", async ([FromBody] PortalMenuDTO request, [FromServices] IPortalPreferenciasService s, CancellationToken ct) =>
            Responder(await s.GuardarMenuAsync(request, ct)));
    }

    /// <summary>
    /// The ResponseModelDTO constraint ensures a Success flag exists. A failed result still returns
    /// its full body, with status 400. Being internal, it can be shared by other code in the same
    /// assembly.
    /// </summary>
    internal static IResult Responder<T>(T r) where T : ResponseModelDTO => r.Success ? Results.Ok(r) : Results.BadRequest(r);
}
