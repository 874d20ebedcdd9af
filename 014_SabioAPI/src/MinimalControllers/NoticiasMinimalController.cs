/*
 * Exposes the news endpoints under "noticias", which need a bearer token with the "Interno" role.
 * Each handler gets INoticiasService from DI, passes it the route, query or body values and the
 * cancellation token, and hands the returned DTO to Responder. Responder turns the DTO's Success
 * flag into a 200 or 400 response. The root GET chooses between the current feed and older items
 * depending on whether a date is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Noticias;
using QuataTia.DTOs.Noticias;

namespace SabioAPI.MinimalControllers
{
    public static class NoticiasMinimalController
    {
        public static void Map(WebApplication app)
        {
            // The authorization and tag set on this group apply to every route mapped on G below,
            // so a new endpoint added here inherits them.
            RouteGroupBuilder G = app.MapGroup("noticias")
                .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" })
                .WithTags("Noticias");

            // GET /noticias?antes=fecha&cantidad=10&tema=ia
            G.MapGet("", async
                (string? antes, int? cantidad, string? tema, [FromServices] INoticiasService s, CancellationToken ct) =>
            {
                DateTime? A = NoticiasService.LeerFecha(antes);
                // When LeerFecha returns null, the plain feed is returned and cantidad and tema
                // are ignored; with a date, all three go to AnterioresAsync.
                NoticiasFeedDTO R = A == null
                    ? await s.FeedAsync(ct)
                    : await s.AnterioresAsync(A.Value, cantidad, tema, ct);
                return Responder(R);
            });

            // GET /noticias/{id}
            G.MapGet("{id}", async
                (string id, [FromServices] INoticiasService s, CancellationToken ct) =>
            {
                NoticiaRespuestaDTO R = await s.NoticiaAsync(id, ct);
                return Responder(R);
            });

            // PUT /noticias/temas
            G.MapPut("temas", async
                ([FromBody] NoticiasTemasRequestDTO request, [FromServices] INoticiasService s, CancellationToken ct) =>
            {
                NoticiasFeedDTO R = await s.GuardarTemasAsync(request.Temas, ct);
                return Responder(R);
            });

            // POST /noticias/{id}/estado
            G.MapPost("{id}/estado", async
                (string id, [FromBody] NoticiaEstadoRequestDTO request, [FromServices] INoticiasService s, CancellationToken ct) =>
            {
                NoticiaRespuestaDTO R = await s.EstadoAsync(id, request, ct);
                return Responder(R);
            });

            // POST /noticias/actualizar
            G.MapPost("actualizar", async
                ([FromServices] INoticiasService s, CancellationToken ct) =>
            {
                NoticiasFeedDTO R = await s.ActualizarAsync(ct);
                return Responder(R);
            });

            // POST /noticias/intereses
            G.MapPost("intereses", async
                ([FromBody] NoticiasInteresesRequestDTO request, [FromServices] INoticiasService s, CancellationToken ct) =>
            {
                NoticiasFeedDTO R = await s.InteresesAsync(request.Texto, ct);
                return Responder(R);
            });
        }

        /// <summary>
        /// A failed result still sends the whole DTO as the 400 body, so the client receives the
        /// same shape either way.
        /// </summary>
        internal static IResult Responder<T>(T r) where T : QuataTia.DTOs.DTOModels.ResponseModelDTO
        {
            if (!r.Success)
                return Results.BadRequest(r);

            return Results.Ok(r);
        }
    }
}
