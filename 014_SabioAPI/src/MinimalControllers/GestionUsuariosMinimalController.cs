/*
 * Registers the HTTP endpoints that manage internal users, groups, permission matrices and audit
 * logs, and forwards each request to IGestionUsuariosService. Every handler runs the same steps in
 * the same order. First it checks the use-case context permission. Only when that check passes
 * does it check the handler's own declared use-case code. It then requires the caller's alias from
 * the token claims and narrows any numeric route id to a short through TryShort. Finally it calls
 * the service with the alias as the first argument. Responses from user create, copy, modify,
 * delete and failed MFA resets go through ResultadoUsuario, which turns the service's operation
 * result into a status code and a JSON body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.GestionUsuarios;
using System.Linq;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Endpoints de Gestión de Usuarios para el sistema interno.
/// </summary>
public static class GestionUsuariosMinimalController
{
    /// <summary>
    /// Must be called once on the built WebApplication during startup. Every route is attached
    /// directly to the app. Each route is guarded by the Bearer scheme and the "Interno" role
    /// through its Authorize attribute, so the framework rejects callers without that role before
    /// the lambda runs. The per-handler use-case checks below are applied in addition to that role
    /// check, not instead of it.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // ========== USUARIOS ==========
        app.MapGet("gestionusuarios/usuarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc) =>
        {
            // A null result means the check passed. A non-null IResult is the ready-made denial
            // response. The ??= on the next statement makes the declared-use-case check run only
            // when this context check returned null, so the first denial wins and is returned
            // unchanged.
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMUSUARIO", "Mantenimiento de Usuarios (ABM)");
            // Any denial is returned before the alias is read or the service is touched. Moving
            // the service call above this line would let unpermitted callers reach the data.
            if (auth != null) return auth;
            // A caller can pass Bearer authentication and both permission checks and still carry
            // no alias claim. A null or empty alias ends in 401 rather than a call to the service,
            // because every service method takes the alias as its first argument.
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var list = await svc.ListarUsuariosAsync(usuario);
            return Results.Ok(list);
        });

        // Uses the same ABMUSUARIO use case as the user list. A caller who can list users can also
        // load the catalogs used to edit them.
        app.MapGet("gestionusuarios/catalogos-usuario", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMUSUARIO", "Mantenimiento de Usuarios (ABM)");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var catalogos = await svc.ObtenerCatalogosUsuarioAsync(usuario);
            return Results.Ok(catalogos);
        });

        // The {numero:int} constraint stops routing from matching non-integer segments, so those
        // never reach this handler. Integers outside the short range do match, and TryShort then
        // turns them into 400.
        app.MapGet("gestionusuarios/usuarios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numero) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMUSUARIO", "Mantenimiento de Usuarios (ABM)");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            // An id of 40000 exceeds 32767, so TryShort fails and the response is 400 without a
            // service call. An id of -3 is in range and is passed through as -3.
            if (!TryShort(numero, out var n)) return Results.BadRequest();
            var detalle = await svc.ObtenerUsuarioAsync(usuario, n);
            // The service signals an unknown user number by returning null, which this line maps
            // to 404.
            return detalle is null ? Results.NotFound() : Results.Ok(detalle);
        });

        // Creation is gated by ALTAUSUARI instead of ABMUSUARIO. On success ResultadoUsuario keeps
        // its default incluirNumero, so the body carries the number the service reports for the
        // created user.
        app.MapPost("gestionusuarios/usuarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, [FromBody] UsuarioGuardarDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ALTAUSUARI", "Agregar Usuarios");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var result = await svc.CrearUsuarioAsync(usuario, body);
            return ResultadoUsuario(result);
        });

        // Shares the ALTAUSUARI use case with plain creation. The route number identifies the user
        // to copy from, and the body carries the data for the copy. A success returns the number
        // reported by the service.
        app.MapPost("gestionusuarios/usuarios/{numero:int}/copiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numero, [FromBody] UsuarioCopiarDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ALTAUSUARI", "Agregar Usuarios");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numero, out var n)) return Results.BadRequest();
            var result = await svc.CopiarUsuarioAsync(usuario, n, body);
            return ResultadoUsuario(result);
        });

        // Modification is gated by MODIUSUARI and uses the same body type as creation. Here the
        // user number comes from the route, not from the service result.
        app.MapPut("gestionusuarios/usuarios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numero, [FromBody] UsuarioGuardarDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "MODIUSUARI", "Modificar Usuarios");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numero, out var n)) return Results.BadRequest();
            var result = await svc.ModificarUsuarioAsync(usuario, n, body);
            // Passing incluirNumero false makes a successful update answer with an empty 200. The
            // caller already knows the number it sent.
            return ResultadoUsuario(result, incluirNumero: false);
        });

        // The MFA reset shares the MODIUSUARI use case with user modification, so any caller
        // allowed to edit users can reset their MFA.
        app.MapPost("gestionusuarios/usuarios/{numero:int}/reiniciar-mfa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numero) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "MODIUSUARI", "Modificar Usuarios");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numero, out var n)) return Results.BadRequest();
            var result = await svc.ReiniciarMfaAsync(usuario, n);
            // A successful reset answers with both numero and mensaje straight from the result, a
            // body that ResultadoUsuario never builds. Only failures are routed through
            // ResultadoUsuario, which keeps the same error status mapping as the other user
            // operations.
            if (result.Success)
                return Results.Ok(new { numero = result.Numero, mensaje = result.Mensaje });
            return ResultadoUsuario(result, incluirNumero: false);
        });

        // Deletion needs its own ELIMUSUARI use case. A caller who can create or modify users is
        // still denied here unless that use case is granted.
        app.MapDelete("gestionusuarios/usuarios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numero) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ELIMUSUARI", "Eliminar Usuarios");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numero, out var n)) return Results.BadRequest();
            var result = await svc.EliminarUsuarioAsync(usuario, n);
            return ResultadoUsuario(result, incluirNumero: false);
        });

        // ========== GRUPOS ==========
        app.MapGet("gestionusuarios/grupos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMGRUPOS", "Mantenimiento de Grupos (ABM)");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var grupos = await svc.ListarGruposAsync(usuario);
            return Results.Ok(grupos);
        });

        // conTodos is bound from the query string and defaults to true when the parameter is
        // absent, so the service receives true unless the caller sends conTodos=false.
        app.MapGet("gestionusuarios/grupos/{numGrupo:int}/usuarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numGrupo, bool conTodos = true) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMGRUPOS", "Mantenimiento de Grupos (ABM)");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numGrupo, out var g)) return Results.BadRequest();
            var res = await svc.ConsultarUsuariosGrupoAsync(usuario, g, conTodos);
            return Results.Ok(res);
        });

        // Changing group membership needs MODIGRUPOS, while reading membership needs only
        // ABMGRUPOS.
        app.MapPut("gestionusuarios/grupos/{numGrupo:int}/usuarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numGrupo, [FromBody] ModificarUsuariosGrupoDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "MODIGRUPOS", "Modificar Grupos");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numGrupo, out var g)) return Results.BadRequest();
            // Only the Usuarios member of the body reaches the service. The endpoint answers with
            // an empty 200 once the awaited call completes, and no result value is inspected.
            await svc.ModificarUsuariosGrupoAsync(usuario, g, body.Usuarios);
            return Results.Ok();
        });

        // Although the path sits under usuarios, this lookup is gated by the group use case
        // ABMGRUPOS, not the user use case ABMUSUARIO.
        app.MapGet("gestionusuarios/usuarios/{numUsu:int}/grupos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numUsu) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMGRUPOS", "Mantenimiento de Grupos (ABM)");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numUsu, out var u)) return Results.BadRequest();
            var grupos = await svc.ConsultarGruposUsuarioAsync(usuario, u);
            return Results.Ok(grupos);
        });

        // ========== PERMISOS ==========
        app.MapGet("gestionusuarios/matriz-grupo/{numGrupo:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numGrupo) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numGrupo, out var g)) return Results.BadRequest();
            var matriz = await svc.ObtenerMatrizGrupoAsync(usuario, g);
            return Results.Ok(matriz);
        });

        app.MapGet("gestionusuarios/matriz-usuario/{numUsu:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numUsu) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numUsu, out var u)) return Results.BadRequest();
            var matriz = await svc.ObtenerMatrizUsuarioAsync(usuario, u);
            return Results.Ok(matriz);
        });

        // This search is mapped as POST and takes its query in a JSON body, although it only reads
        // data.
        app.MapPost("gestionusuarios/buscar-permisos-matriz", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, [FromBody] BuscarPermisosMatrizRequestDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            // TopK is replaced by 200 when it falls outside 1 to 500, rather than being clamped to
            // the nearest limit. TopK 500 stays 500, while TopK 0, a negative value or 501 all
            // become 200.
            var top = body.TopK is > 0 and <= 500 ? body.TopK : 200;
            // A null Query is sent to the service as an empty string, so the search method never
            // receives null text.
            var codigos = await svc.BuscarTextoMatrizSeguridadAsync(
                usuario,
                body.Query ?? "",
                top);
            // The returned sequence is copied into a list for the response DTO's Codigos property.
            return Results.Ok(new BuscarPermisosMatrizResponseDTO { Codigos = codigos.ToList() });
        });

        // Neither permission-saving endpoint has a route id. The target group or user must be
        // identified inside the GrabarPermisosMatrizDTO body, and both endpoints share that body
        // type.
        app.MapPost("gestionusuarios/permisos-grupo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, [FromBody] GrabarPermisosMatrizDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            // Answers with an empty 200 after the awaited service call. A failure inside the
            // service propagates as an exception instead of being mapped to a status code here.
            await svc.GrabarPermisosGrupoAsync(usuario, body);
            return Results.Ok();
        });

        app.MapPost("gestionusuarios/permisos-usuario", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, [FromBody] GrabarPermisosMatrizDTO body) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            await svc.GrabarPermisosUsuarioAsync(usuario, body);
            return Results.Ok();
        });

        // Removes a user's permissions by the route number. Out-of-range numbers get 400 before
        // the service is called, as in the user endpoints.
        app.MapDelete("gestionusuarios/permisos-usuario/{numUsu:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, int numUsu) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!TryShort(numUsu, out var u)) return Results.BadRequest();
            await svc.QuitarPermisosUsuarioAsync(usuario, u);
            return Results.Ok();
        });

        // ========== LOGS ==========
        app.MapGet("gestionusuarios/logs", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc, [AsParameters] LogFiltroDTO filtros) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var logs = await svc.ConsultarLogsPaginadoAsync(usuario, filtros);
            return Results.Ok(logs);
        });

        // Shares the ABMSEGURI use case with the log query, so anyone who can read the logs can
        // also load the filter catalogs.
        app.MapGet("gestionusuarios/catalogos-logs", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IGestionUsuariosService svc) =>
        {
            var auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            auth ??= await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ABMSEGURI", "Administrar Seguridad");
            if (auth != null) return auth;
            var usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            var catalogos = await svc.ObtenerCatalogosLogsAsync(usuario);
            return Results.Ok(catalogos);
        });
    }

    /// <summary>
    /// Turns a user operation result into an HTTP response. On success it answers 200, either empty
    /// or with a body holding only the number when incluirNumero is true. On failure it answers
    /// with a JSON body holding the message and a status code taken from the result.
    /// </summary>
    private static IResult ResultadoUsuario(UsuarioOperacionResultDTO r, bool incluirNumero = true)
    {
        if (r.Success)
        {
            if (!incluirNumero)
                return Results.Ok();
            return Results.Ok(new { numero = r.Numero });
        }

        // Only the statuses 400, 403, 404 and 409 are passed through. Every other value, including
        // 0 and 500, becomes 400. For example, a StatusCode of 409 yields 409, while 500 yields
        // 400.
        var status = r.StatusCode is 400 or 403 or 404 or 409 ? r.StatusCode : 400;
        // When the result carries no message, a fixed Spanish fallback text is sent, so failure
        // bodies always include a mensaje field.
        return Results.Json(new { mensaje = r.Mensaje ?? "No se pudo completar la operación." }, statusCode: status);
    }

    /// <summary>
    /// Narrows a route integer to short without overflow. Values from -32768 to 32767 succeed and
    /// are cast unchanged. Anything outside that range returns false and sets the out value to 0,
    /// which callers ignore because they answer 400 first.
    /// </summary>
    private static bool TryShort(int n, out short value)
    {
        if (n < short.MinValue || n > short.MaxValue) { value = 0; return false; }
        value = (short)n;
        return true;
    }
}
