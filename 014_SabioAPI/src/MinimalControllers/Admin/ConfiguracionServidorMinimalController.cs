using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Configuration;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using System.Net;
using SabioAPI.Extensions;

namespace SabioAPI.MinimalControllers.Admin
{
    /// <summary>
    /// La configuración del servidor, a la mano de los supervisores: ver qué hay (secretos tapados), grabarlo
    /// —con historial— y deshacer.
    /// </summary>
    public static class ConfiguracionServidorMinimalController
    {
        // =====================================================================
        // Construye las rutas de configuración de servidor.
        // =====================================================================
        public static void Map(WebApplication app)
        {
            // Every route in this group passes both the "RequireInterno" policy and the
            // SoloQuienPuede filter; the channel and identity routes are mapped on app instead, so
            // neither check applies to them.
            RouteGroupBuilder grp = app.MapGroup("configuracion-servidor")
                .RequireAuthorization("RequireInterno")
                .AddEndpointFilter(SoloQuienPuede)
                .WithTags("Configuración del servidor");

            // ---- GETs ----

            // Resumen de secciones con cantidad de datos.
            _ = grp.MapGet("", ([FromServices] ConfiguracionServidorService svc)
                => Resultado(svc.Resumen()))
                .WithName("ConfiguracionServidor_Resumen")
                .WithDescription("Las secciones de la configuración con cuántos datos tiene cada una, la versión vigente y si hay llave maestra.");

            // Detalle de una sección con los secretos tapados.
            _ = grp.MapGet("seccion", ([FromQuery] string clave, [FromServices] ConfiguracionServidorService svc)
                => Resultado(svc.Detalle(clave)))
                .WithName("ConfiguracionServidor_Seccion")
                .WithDescription("Los datos de una sección (Settings:Agenda, @empresa:fresh…), con los secretos tapados.");

            // Los servidores de clientes anunciados a la central; vacío si esta no es la central.
            _ = grp.MapGet("remotos", ([FromServices] ConfiguracionRemotaCentral central)
                => Results.Ok(central.Listado()))
                .WithName("ConfiguracionServidor_Remotos")
                .WithDescription("Los servidores de clientes que se anunciaron a esta central (vacío si no es la central).");

            // Conecta un servidor anunciado: le da la dirección por donde se lo llama.
            _ = grp.MapPost("remotos/{id}/conectar",
                async (string id, [FromBody] ConectarServidorRemotoDTO pedido, HttpContext http,
                    [FromServices] ConfiguracionRemotaCentral central, CancellationToken ct)
                    => Resultado(await central.ConectarAsync(id, pedido.Url, Usuario(http), ct)))
                .WithName("ConfiguracionServidor_ConectarRemoto")
                .WithDescription("Conecta un servidor anunciado, o le cambia la dirección, si la dirección de su API llega a él: desde ahí se puede ver y cambiar su configuración.");

            // Olvida un servidor anunciado: si vuelve a anunciarse, aparece sin aprobar.
            _ = grp.MapDelete("remotos/{id}",
                (string id, [FromServices] ConfiguracionRemotaCentral central)
                    => central.Olvidar(id)
                        ? Results.Ok(new ResponseModelDTO { Success = true })
                        : NoEsta())
                .WithName("ConfiguracionServidor_OlvidarRemoto")
                .WithDescription("Olvida un servidor anunciado (si se vuelve a anunciar, aparece sin aprobar).");

            // Hace una operación de esta pantalla en un servidor anunciado, por su canal con esta central.
            _ = grp.MapPost("remotos/{id}",
                async (string id, [FromBody] PedidoRemotoDTO pedido, HttpContext http,
                    [FromServices] ConfiguracionRemotaCentral central, CancellationToken ct)
                    =>
                {
                    // The acting user is overwritten before forwarding, so whatever the body
                    // brought is ignored and the remote history records who asked, marked as
                    // coming through the central.
                    pedido.Usuario = Usuario(http) + " desde la central";

                    (RespuestaRemotaDTO? respuesta, string detalle, int codigo) = await central.PedirAsync(id, pedido, ct);

                    // A null respuesta means the request never got a reply from the remote server,
                    // so the error body is built here from the detail and code that PedirAsync
                    // returned.
                    return respuesta == null
                        ? Results.Json(new ResponseModelDTO { Success = false,
                            Error = new ErrorModelDTO { Detail = detalle, StatusCode = codigo }}, statusCode: codigo)
                        : Results.Content(respuesta.Cuerpo, "application/json", statusCode: respuesta.Estado);
                })
                .WithName("ConfiguracionServidor_PedidoRemoto")
                .WithDescription("Hace una operación de esta pantalla en un servidor anunciado y aprobado, por su canal con la central.");

            // ---- Lo que el otro servidor llama: aquí van los de afuera. ----
            // Fuera del grupo y sin autenticación.

            // El anuncio de un servidor de cliente y sus respuestas; devuelve los pedidos nuevos.
            _ = app.MapPost("configuracion-remota/canal",
                async ([FromBody] AnuncioRemotoDTO anuncio, HttpContext http, IConfiguration configuracion,
                    [FromServices] ConfiguracionRemotaCentral central, CancellationToken ct)
                    =>
                    {
                        // Answering 404 on a server that is not the central makes the anonymous
                        // channel look absent, rather than announcing that the route exists but is
                        // switched off.
                        if (!ConfiguracionRemotaCentral.EsCentral(configuracion))
                            return Results.NotFound();

                        (CanalRemotoDTO? canal, int codigo) =
                            await central.CanalAsync(anuncio, http.Connection.RemoteIpAddress?.ToString(), ct);

                        // CanalAsync signals rejection with a null canal and its own status code;
                        // that code is passed through bare, with no ResponseModelDTO body, so the
                        // announcing server only sees the status.
                        return canal == null ? Results.StatusCode(codigo) : Results.Ok(canal);
                    })
                .WithTags("Configuración del servidor")
                .AllowAnonymous()
                .WithName("ConfiguracionRemota_Canal")
                .WithDescription("Anuncio de un servidor de cliente a la central, con las respuestas a sus pedidos; devuelve los pedidos nuevos.");

            // Firma el reto con la identidad de este servidor: la prueba de quién está detrás de la dirección.
            _ = app.MapGet("configuracion-remota/identidad",
                ([FromQuery] string reto)
                    =>
                    {
                        // A null proof means this server has no identity to sign with; the central
                        // then gets 404 and cannot confirm that the address reaches this server.
                        string? respuesta = ConfiguracionRemotaCanal.PruebaDeIdentidad(reto);

                        return respuesta == null
                            ? Results.NotFound()
                            : Results.Ok(new IdentidadRemotaDTO { Prueba = respuesta });
                    })
                .WithTags("Configuración del servidor")
                .AllowAnonymous()
                .WithName("ConfiguracionRemota_Identidad")
                .WithDescription("Firma el reto de la central con la identidad de este servidor: la prueba de que esta dirección llega a él.");

            // Busca un texto en toda la configuración.
            _ = grp.MapGet("buscar", ([FromQuery] string? texto, [FromServices] ConfiguracionServidorService svc)
                => Resultado(svc.Buscar(texto)))
                .WithName("ConfiguracionServidor_Buscar")
                .WithDescription("Busca en toda la configuración por etiqueta, descripción, ruta, sección, empresa o valor (los secretos, por su valor no).");

            // ---- POST/PUT/DELETE ----

            // Prueba cambios sin grabarlos.
            _ = grp.MapPost("probar",
                async ([FromBody] ConfiguracionGrabarDTO pedido, HttpContext http, [FromServices] ConfiguracionServidorService svc, CancellationToken ct)
                    => Resultado(await svc.GrabarAsync(pedido, false, Usuario(http), ct, probarClaves: true)))
                .WithName("ConfiguracionServidor_Probar")
                .WithDescription("Prueba cambios sin grabarlos: el tipo de cada dato y las claves de Anthropic contra Anthropic.");

            // Prueba y graba los cambios en una versión nueva.
            _ = grp.MapPut("",
                async ([FromBody] ConfiguracionGrabarDTO pedido, HttpContext http, [FromServices] ConfiguracionServidorService svc, CancellationToken ct)
                    => Resultado(await svc.GrabarAsync(pedido, true, Usuario(http), ct, probarClaves: true)))
                .WithName("ConfiguracionServidor_Grabar")
                .WithDescription("Prueba y graba cambios en una versión (409 si otro grabó en el medio). Se aplican sin reiniciar.");

            // Da de alta una empresa con los valores de fábrica.
            _ = grp.MapPost("empresas/{alias}",
                (string alias, [FromQuery] long? version, HttpContext http, [FromServices] ConfiguracionServidorService svc)
                    => Resultado(svc.AltaEmpresa(alias, version, Usuario(http))))
                .WithName("ConfiguracionServidor_AltaEmpresa")
                .WithDescription("Da de alta una empresa en el servidor con los valores de fábrica.");

            // Saca una empresa: se puede deshacer desde el historial.
            _ = grp.MapDelete("empresas/{alias}",
                (string alias, [FromQuery] long? version, HttpContext http, [FromServices] ConfiguracionServidorService svc)
                    => Resultado(svc.BajaEmpresa(alias, version, Usuario(http))))
                .WithName("ConfiguracionServidor_BajaEmpresa")
                .WithDescription("Saca una empresa del servidor (se puede deshacer desde el historial).");

            // Los últimos cambios, con quién, cuándo y de dónde.
            _ = grp.MapGet("historial", ([FromQuery] string? prefijo, [FromServices] ConfiguracionServidorService svc)
                => Resultado(svc.Historial(prefijo)))
                .WithName("ConfiguracionServidor_Historial")
                .WithDescription("Los últimos cambios de la configuración, con quién, cuándo y de dónde; los secretos tapados.");

            // Vuelve los datos de una versión a como estaban antes de ella, en una versión nueva.
            _ = grp.MapPost("deshacer/{version:long}",
                (long version, HttpContext http, [FromServices] ConfiguracionServidorService svc)
                    => Resultado(svc.Deshacer(version, Usuario(http))))
                .WithName("ConfiguracionServidor_Deshacer")
                .WithDescription("Vuelve los datos de una versión a como estaban antes de ella, en una versión nueva.");
        }

        /// <summary>Deja pasar sólo a quien puede ver la configuración del servidor.</summary>
        private static async ValueTask<object?> SoloQuienPuede(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
        {
            // This runs after authorization, so it only narrows access further: an authenticated
            // user who fails Puede gets a 403 with a readable message instead of reaching the
            // handler.
            if (ConfiguracionServidorService.Puede(ctx.HttpContext.User))
                return await next(ctx);

            // The 403 goes in the same ResponseModelDTO shape the endpoints use, so the screen
            // reads refusals and failures the same way.
            return Results.Json(new ResponseModelDTO
            {
                Success = false,
                Error = new ErrorModelDTO
                {
                    Detail = "La configuración del servidor la ven sólo los supervisores de Sabio.",
                    StatusCode = (int)HttpStatusCode.Forbidden
                }
            }, statusCode: (int)HttpStatusCode.Forbidden);
        }

        /// <summary>El servidor que se pidió no está anunciado a esta central.</summary>
        private static IResult NoEsta()
            => Results.Json(new ResponseModelDTO
            {
                Success = false,
                Error = new ErrorModelDTO { Detail = "Ese servidor no se anunció a esta central.", StatusCode = (int)HttpStatusCode.NotFound }
            }, statusCode: (int)HttpStatusCode.NotFound);

        /// <summary>Usuario y empresa de quien hizo el pedido, para el historial.</summary>
        private static string Usuario(HttpContext http)
            => http.User.GetUser() + "@" + http.User.GetAlias();

        /// <summary>
        /// Respuesta por código: si falla, con el código de <see cref="ErrorModelDTO.StatusCode"/>
        /// (400 si no trae uno).
        /// </summary>
        private static IResult Resultado<T>(T respuesta) where T : ResponseModelDTO
        {
            // Failures keep their body, so the client still gets Success = false and the error
            // detail, with only the HTTP status taken from the error.
            if (!respuesta.Success)
            {
                // A missing, zero or negative StatusCode becomes 400; for example, an error with
                // StatusCode 0 or no Error at all answers 400, while one with 409 answers 409.
                int codigo = respuesta.Error?.StatusCode is int c and > 0 ? c : 400;
                return Results.Json(respuesta, statusCode: codigo);
            }

            // A successful response is always 200, even when it creates a version or an empresa.
            return Results.Ok(respuesta);
        }
    }
}
