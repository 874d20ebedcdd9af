/*
 * Static minimal-API handlers turn CRM service results into HTTP responses for commercial states,
 * UseCase fields, hub companies, equipment, geo data and branches. Each handler receives its
 * service by injection, calls it, and maps a bool, null, empty list or error DTO onto Ok,
 * NotFound, BadRequest or Unauthorized. Most wrap the call in try/catch and send the exception
 * message back in a 400. The two UseCase handlers share the PermisoModiUseCase code and run in a
 * fixed order: validate the code, resolve the caller alias, check permission, update, then
 * invalidate the node cache.
 */
using SabioAPI.Extensions;
using SabioAPI.Services.WhatsApp;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using SabioAPI.Services; // v3 ETAPA 7.3c — ISistemaConfigService
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Microsoft.AspNetCore.Mvc; // v3 ETAPA 7.3c — [FromBody]
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Primitives;

namespace SabioAPI.MinimalControllers.CRM
{
    public partial class CRMMinimalController
    {
        // ETAPA 7.3 v3 — Code prefijado para los eventos de modificación de UseCase.
        // El código de permiso se deriva en ObjAbmPermisos a partir del grupo "MODI" y el objeto "ABMUSECAS".
        private static readonly string PermisoModiUseCase = SabioAPI.Services.ObjAbmPermisos.DerivarCodigo("MODI", "ABMUSECAS");

        #region Estados Comerciales

        /// <summary>
        /// Returns every commercial state as JSON. An empty result is still a 200 with an empty
        /// array, unlike the branch lookup further down, which answers 404 when empty.
        /// </summary>
        private static async Task<IResult> ObtenerEstadosComerciales(ICRMEstadosComercialesService service)
        {
            try
            {
                List<Crm_Estados_ComercialesModel> estados = await service.ObtenerTodosAsync();
                if (estados.Count == 0) return Results.Ok(new List<object>());
                return Results.Ok(estados);
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al obtener estados comerciales: " + ex.Message);
            }
        }

        /// <summary>
        /// A null result from the service is the only not-found signal here, and it becomes a 404
        /// that echoes the requested id.
        /// </summary>
        private static async Task<IResult> ObtenerEstadoComercialPorId(int id, ICRMEstadosComercialesService service)
        {
            try
            {
                Crm_Estados_ComercialesModel estado = await service.ObtenerPorIdAsync(id);
                if (estado == null) return Results.NotFound($"No se encontró el estado comercial con ID: {id}");
                return Results.Ok(estado);
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al obtener estado comercial: " + ex.Message);
            }
        }

        /// <summary>
        /// A false return from CrearAsync means the service declined the insert. It is reported as
        /// 400, not 404, because nothing was being looked up.
        /// </summary>
        private static async Task<IResult> CrearEstadoComercial([FromBody] CrearEstadoComercialRequestDTO dto, ICRMEstadosComercialesService service)
        {
            try
            {
                bool creado = await service.CrearAsync(dto);
                if (!creado) return Results.BadRequest("No se pudo crear el estado comercial");
                return Results.Ok(new { success = true, message = "Estado comercial creado exitosamente" });
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al crear estado comercial: " + ex.Message);
            }
        }

        /// <summary>
        /// The id appears both in the route and in dto.Numero. They must agree before anything is
        /// written; for example, route 5 with Numero 7 is rejected with 400 and the service is
        /// never called.
        /// </summary>
        private static async Task<IResult> ModificarEstadoComercial(int id, [FromBody] ModificarEstadoComercialRequestDTO dto, ICRMEstadosComercialesService service)
        {
            try
            {
                if (id != dto.Numero)
                    return Results.BadRequest("El ID de la ruta no coincide con el ID del estado comercial");

                // The service identifies the row by dto.Numero, so a false result is treated as a
                // missing row and answered with 404.
                bool modificado = await service.ModificarAsync(dto);
                if (!modificado) return Results.NotFound($"No se encontró el estado comercial con ID: {id}");
                return Results.Ok(new { success = true, message = "Estado comercial modificado exitosamente" });
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al modificar estado comercial: " + ex.Message);
            }
        }

        /// <summary>
        /// Delete maps a false result to 404. A referenced row surfaces as an
        /// InvalidOperationException.
        /// </summary>
        private static async Task<IResult> EliminarEstadoComercial(int id, ICRMEstadosComercialesService service)
        {
            try
            {
                bool eliminado = await service.EliminarAsync(id);
                if (!eliminado) return Results.NotFound($"No se encontró el estado comercial con ID: {id}");
                return Results.Ok(new { success = true, message = "Estado comercial eliminado exitosamente" });
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("El registro se encuentra en uso"))
            {
                return Results.BadRequest("El registro se encuentra en uso");
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al eliminar estado comercial: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates only the "parame" column of the UseCase row whose key is dto.Codigo, through the
        /// generic object service.
        /// </summary>
        private static async Task<IResult> ModificarUsecaseParame(
            [FromBody] ModificarUsecaseParameRequestDTO dto,
            IOBJGenericService service,
            ISistemaConfigService sistemaConfigService,
            IHttpContextAccessor httpContextAccessor)
        {
            try
            {
                // The code is validated before the token is read, so a blank code yields 400 even
                // for an unauthenticated caller.
                if (string.IsNullOrWhiteSpace(dto.Codigo))
                    return Results.BadRequest(new { success = false, message = "El código del UseCase es requerido" });

                string alias = AliasDelToken(httpContextAccessor);
                // A request without a resolvable alias gets 401 before any permission lookup or
                // write.
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // The permission check has to precede the update; a caller without the
                // MODI/ABMUSECAS permission never reaches UpdateAsync.
                if (!await sistemaConfigService.TienePermisoAsync(alias, PermisoModiUseCase))
                    return SinPermiso(PermisoModiUseCase, "modificar casos de uso");

                // The dictionary key names the single column to change. dto.Parame is stored as
                // given, null included.
                var campos = new Dictionary<string, object> { { "parame", dto.Parame } };
                bool actualizado = await service.UpdateAsync("UsecaseModel", dto.Codigo, campos);
                if (actualizado)
                {
                    // The node cache for this alias is invalidated only after a successful write,
                    // so cached nodes reflect the new parameter. A failed update leaves the cache
                    // untouched.
                    await sistemaConfigService.InvalidateNodosCacheAsync(alias);
                    return Results.Ok(new { success = true, message = "Campo PARAME actualizado exitosamente" });
                }
                return Results.NotFound(new { success = false, message = "No se encontró el UseCase con código: " + dto.Codigo });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { success = false, message = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(new { success = false, message = ex.Message });
            }
            catch (Exception ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: 500, title: "Error al actualizar campo PARAME del UseCase");
            }
        }

        /// <summary>
        /// Mirrors ModificarUsecaseParame step for step, but writes the "config" column from
        /// dto.Config and uses its own messages.
        /// </summary>
        private static async Task<IResult> ModificarUsecaseConfig(
            [FromBody] ModificarUsecaseConfigRequestDTO dto,
            IOBJGenericService service,
            ISistemaConfigService sistemaConfigService,
            IHttpContextAccessor httpContextAccessor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dto.Codigo))
                    return Results.BadRequest(new { success = false, message = "El código del UseCase es requerido" });

                string alias = AliasDelToken(httpContextAccessor);
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (!await sistemaConfigService.TienePermisoAsync(alias, PermisoModiUseCase))
                    return SinPermiso(PermisoModiUseCase, "modificar casos de uso");

                var campos = new Dictionary<string, object> { { "config", dto.Config } };
                bool actualizado = await service.UpdateAsync("UsecaseModel", dto.Codigo, campos);
                if (actualizado)
                {
                    await sistemaConfigService.InvalidateNodosCacheAsync(alias);
                    return Results.Ok(new { success = true, message = "Campo CONFIG actualizado exitosamente" });
                }
                return Results.NotFound(new { success = false, message = "No se encontró el UseCase con código: " + dto.Codigo });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { success = false, message = ex.Message });
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(new { success = false, message = ex.Message });
            }
            catch (Exception ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: 500, title: "Error al actualizar campo CONFIG del UseCase");
            }
        }

        #endregion

        #region Empresas Hub (PHP integration)

        /// <summary>
        /// No try/catch here. The hub service reports failure through Success and Error in its
        /// response DTO, and pagina and registros default to 1 and 50.
        /// </summary>
        private static async Task<IResult> ListarEmpresasHub(
            ICRMEmpresasHubService service,
            [FromQuery] string? nombre,
            [FromQuery] string? cuit,
            [FromQuery] int? numint,
            [FromQuery] int? estado,
            [FromQuery] bool? test,
            [FromQuery] bool? inactivos,
            [FromQuery] int pagina = 1,
            [FromQuery] int registros = 50)
        {
            EmpresasHubResponseDTO respuesta = await service.ListarAsync(nombre, cuit, numint, estado, test, inactivos, pagina, registros);
            if (!respuesta.Success)
            {
                // The null-conditional lets a failed response without an Error object skip the 401
                // branch and return 400 with a null body.
                if (respuesta.Error?.StatusCode == 401) return Results.Unauthorized();
                return Results.BadRequest<ErrorModelDTO>(respuesta.Error);
            }
            return Results.Ok(respuesta);
        }

        /// <summary>
        /// Lists equipment with the same filters and paging defaults as the hub list. The total
        /// company count goes in a header, not the body.
        /// </summary>
        private static async Task<IResult> ObtenerEquipos(
            ICRMVEquiposService service,
            HttpContext context,
            [FromQuery] string? nombre,
            [FromQuery] string? cuit,
            [FromQuery] int? nrosuc,
            [FromQuery] int? estado,
            [FromQuery] bool? test,
            [FromQuery] bool? interno,
            [FromQuery] bool? inactivos,
            [FromQuery] int pagina = 1,
            [FromQuery] int registros = 50)
        {
            try
            {
                // ObtenerAsync returns one page plus the overall company total. ConEscritorioAsync
                // then builds the final view list from that page.
                var (equipos, totalEmpresas) = await service.ObtenerAsync(nombre, cuit, nrosuc, estado, test, interno, inactivos, pagina, registros);
                List<VCrmEquipoViewDTO> resultado = await service.ConEscritorioAsync(equipos);

                // Append adds to any existing header value rather than replacing it.
                context.Response.Headers.Append("X-Total-Empresas", totalEmpresas.ToString());
                // Browsers hide non-standard headers from cross-origin scripts unless they are
                // listed in Access-Control-Expose-Headers, so the client could not read the total
                // without this line.
                context.Response.Headers.Append("Access-Control-Expose-Headers", "X-Total-Empresas");
                return Results.Ok(resultado);
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the whole dto.Equipos batch in one service call. A false result means the batch
        /// was not applied and is reported as 400.
        /// </summary>
        private static async Task<IResult> ModificarEquipos([FromBody] ModificarEquiposRequestDTO dto, ICRMVEquiposService service)
        {
            try
            {
                bool modificados = await service.ModificarAsync(dto.Equipos);
                if (!modificados) return Results.BadRequest("No se pudieron modificar los equipos");
                return Results.Ok(new { success = true, message = "Equipos modificados exitosamente" });
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al modificar equipos: " + ex.Message);
            }
        }

        /// <summary>
        /// Geo listing caps results at tope, 800 unless the query supplies another value, and
        /// follows the same Success/Error mapping as the hub list.
        /// </summary>
        private static async Task<IResult> ListarGeo(ICRMGeoService service, [FromQuery] int? cuenta, [FromQuery] int tope = 800)
        {
            CrmGeoResponseDTO respuesta = await service.ListarAsync(cuenta, tope);
            if (!respuesta.Success)
            {
                if (respuesta.Error?.StatusCode == 401) return Results.Unauthorized();
                return Results.BadRequest<ErrorModelDTO>(respuesta.Error);
            }
            return Results.Ok(respuesta);
        }

        private static async Task<IResult> ObtenerSucursalesPorCuenta(int cuenta, ICRMSucursalesService service)
        {
            try
            {
                List<SucursalDTO> sucursales = await service.ObtenerPorCuentaAsync(cuenta);
                // An empty branch list counts as not found. For example, cuenta 42 with no
                // branches returns 404 naming that account.
                if (sucursales.Count == 0) return Results.NotFound($"No se encontraron sucursales para cuenta: {cuenta}");
                return Results.Ok(sucursales);
            }
            catch (Exception ex)
            {
                return Results.BadRequest("Error al obtener sucursales: " + ex.Message);
            }
        }

        #endregion

        #region Tickets CRM

        #endregion

        /// <summary>
        /// Classifies a content type by its prefix, case-sensitively and in this order. Null or
        /// empty gives "texto", "image/png" gives "imagen", "application/pdf" falls through to
        /// "documento", and "Image/png" also gives "documento" because the capital letter does not
        /// match.
        /// </summary>
        private static string ResolverTipomediaPorMimeType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType)) return "texto";
            if (contentType.StartsWith("image/")) return "imagen";
            if (contentType.StartsWith("video/")) return "video";
            if (contentType.StartsWith("audio/")) return "audio";
            return "documento";
        }
    }
}
