#region Usings Directive

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Permissions;
using System.Text.Json;

#endregion

namespace SabioAPI.RalbeTia
{
    public static partial class RalbeTiaMinimalController
    {
        // ------------------------------------------------------------
        // Tope de caracteres de la bitácora que entra al historial armado.
        // ------------------------------------------------------------
        private const int MaxBitacoraEnHistorial = 8000;

        /// <summary>
        /// Decide si el usuario puede consultar a Selrovik sobre OTRO REPO (alias_contexto).
        /// La verdad y su razón viven en <see cref="EmpresasConsultaCruzada"/>;
        /// esta es solo la costura al request.
        /// </summary>
        private static bool PuedeConsultarOtraEmpresa(HttpContext context, string aliasSesion)
        {
            // Configuration is read on every call. This method adds no rule of its own.
            return EmpresasConsultaCruzada.Permite(context.RequestServices
                .GetRequiredService<IConfiguration>(), aliasSesion);
        }

        public static async ValueTask<object> SoloConPermisoDeSelrovikAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            // Si el pedido trae el pase de la central, se valida PRIMERO,
            // antes de mirar permisos.
            if (PaseDeLaCentral.TraePase(context.HttpContext))
            {
                // This validation is awaited before the permission lookup. Whatever it changes on
                // the request is therefore in place when the policy resolves grants. When no pass
                // is present, validation is skipped entirely.
                await context.HttpContext.RequestServices
                    .GetRequiredService<PaseDeLaCentral>()
                    .ValidarDelPedidoAsync(context.HttpContext);
            }

            // Chequea que el usuario tenga permiso de "agent.usar"
            string[] vs1 = new string[1]
            {
                "agent.usar"
            };
            // Only "agent.usar" is asked for, so the returned set holds at most that one
            // permission. The request's abort token is passed along, so a dropped client cancels
            // the lookup.
            IReadOnlySet<string> readOnlySet = await context.HttpContext.RequestServices.GetRequiredService<IAgentCapabilityPolicy>().ResolveGrantedAsync((IReadOnlyCollection<string>)vs1, context.HttpContext.RequestAborted);
            IReadOnlySet<string> permisosDeUsuario = readOnlySet;
            // Anything but an explicit grant of "agent.usar" in the resolved set ends in a 403
            // JSON body, and next() never runs. The endpoint only executes when the policy returns
            // that permission.
            return !permisosDeUsuario.Contains("agent.usar") ? Results.Json((object)new
            {
                message = "No tenés permiso para usar a Selrovik."
            }, (JsonSerializerOptions)null, (string)null, new int?(403)) : await next(context);
        }
    }
}
