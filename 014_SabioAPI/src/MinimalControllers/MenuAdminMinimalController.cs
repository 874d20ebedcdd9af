/*
 * Exposes the admin endpoints for the front-end menu under the menuadmin route. Each handler
 * resolves a service per request and forwards the call: IMenuAdminService reads the tree and
 * manages accesses, and ICasosUsoAdminService edits use cases and branches. Write operations
 * return a ConfiguracionOpResultDTO, which Resultado turns into an HTTP status. The two read
 * operations return a tuple instead, and each maps its own failure status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Administracion del menu del front: el arbol de casos de uso y los accesos
    /// (que grupo o usuario ve cada codigo).
    /// Leer el arbol pide ABMUSECAS o ABMARBOL; cambiar accesos pide ABMSEGURI.
    /// <para>
    /// endpoints: menuadmin/casos CRUD de casos, menuadmin/ramas CRUD de ramas,
    /// menuadmin/ramas/{codigo}/oculta-en-web ocultar la rama y sus subramas en el
    /// menu web, menuadmin/accesos consultar, otorgar o quitar codigos a grupos o usuarios
    /// </para>
    /// </summary>
    public static class MenuAdminMinimalController
    {
        public static void Map(WebApplication app)
        {
            // Every endpoint is registered on g, so each one inherits the menuadmin prefix, the
            // RequireInterno policy and the tag. The permission codes named in the descriptions
            // are checked by the services, not here.
            var g = app.MapGroup("menuadmin").RequireAuthorization("RequireInterno").WithTags("Menú - Casos de uso y árbol");

            g.MapGet("", async ([FromServices] IMenuAdminService svc, CancellationToken ct) =>
            {
                // A null datos means the service refused the read. That is reported as 403 with
                // its error text, rather than the 400 that the other failures use.
                var (datos, error) = await svc.ObtenerAsync(ct);
                return datos != null
                    ? Results.Ok(datos)
                    : Results.Json(new { error }, statusCode: StatusCodes.Status403Forbidden);
            })
                .WithName("MenuAdmin_Obtener")
                .WithDescription("Ramas, casos de uso y operaciones habilitadas. Pide ABMUSECAS o ABMARBOL.");

            g.MapPost("casos", async ([FromBody] CasoUsoDTO dto, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                var r = await svc.CrearAsync(dto, ct);
                // Success or failure comes only from r.Success, through Resultado.
                return Resultado(r);
            }).WithName("MenuAdmin_CrearCaso");

            g.MapPut("casos/{codigo}", async (string codigo, [FromBody] CasoUsoCambioDTO dto, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                // The route value overwrites any Codigo sent in the body, so the URL always
                // decides which use case is modified.
                dto.Codigo = codigo;
                var r = await svc.ModificarAsync(dto, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_ModificarCaso");

            g.MapDelete("casos/{codigo}", async (string codigo, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                var r = await svc.EliminarAsync(codigo, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_EliminarCaso");

            g.MapPost("ramas", async ([FromBody] RamaMenuDTO dto, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                var r = await svc.CrearRamaAsync(dto, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_CrearRama");

            g.MapPut("ramas/{codigo}", async (string codigo, [FromBody] RamaMenuCambioDTO dto, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                // As with use cases, the route code wins over the body, so a body cannot redirect
                // the change to another branch.
                dto.Codigo = codigo;
                var r = await svc.ModificarRamaAsync(dto, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_ModificarRama");

            g.MapDelete("ramas/{codigo}", async (string codigo, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                var r = await svc.EliminarRamaAsync(codigo, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_EliminarRama");

            g.MapPut("ramas/{codigo}/oculta-en-web", async (string codigo, [FromBody] OcultarRamaEnWebDTO dto, [FromServices] ICasosUsoAdminService svc, CancellationToken ct) =>
            {
                // Only Ocultar is read from the body. The branch comes from the route, and the
                // service applies the flag to its sub-branches as well.
                var r = await svc.OcultarRamaEnWebAsync(codigo, dto.Ocultar, ct);
                return Resultado(r);
            }).WithName("MenuAdmin_OcultarRamaEnWeb")
                .WithDescription("Marca o desmarca OCULTA-EN-WEB en los ítems de la rama y sus subramas. Pide MODIUSECAS.");

            g.MapGet("accesos", async ([FromQuery] string codigos, [FromServices] IMenuAdminService svc, CancellationToken ct) =>
            {
                // Splitting trims entries and drops empty ones, so "A, B,,C " becomes
                // ["A","B","C"]. An empty string becomes an empty array, which is still passed to
                // the service.
                string[] codigosArr = (codigos ?? string.Empty)
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                (CasoUsoAccesosDTO? d, string error) = await svc.ObtenerAccesosAsync(codigosArr, ct);
                // Unlike the tree read above, a null result here is treated as a bad request, 400,
                // carrying the service's error.
                return d != null
                    ? Results.Ok(d)
                    : Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);
            })
                .WithName("MenuAdmin_Accesos")
                .WithDescription("Grupos y usuarios con cada código (CSV en ?codigos=). Pide ABMSEGURI.");

            g.MapPut("accesos", async ([FromBody] CambiarAccesoDTO dto, [FromServices] IMenuAdminService svc, CancellationToken ct) =>
            {
                var r = await svc.CambiarAccesoAsync(dto, ct);
                return Resultado(r);
            })
                .WithName("MenuAdmin_CambiarAcceso")
                .WithDescription("Otorga o quita un código a un grupo o usuario. Pide ABMSEGURI.");
        }

        private static IResult Resultado(ConfiguracionOpResultDTO r)
        {
            // Both outcomes return the whole DTO as the body, so on failure the client still
            // receives its details with a 400.
            return r.Success ? Results.Ok(r) : Results.BadRequest(r);
        }
    }
}
