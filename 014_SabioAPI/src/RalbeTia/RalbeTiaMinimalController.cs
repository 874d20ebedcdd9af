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

        /// <summary>
        /// La identidad del turno, del token: empresa, usuario, tipo y alcance. Otra empresa a consultar
        /// sólo la pide quien puede consultar otras y tiene que estar configurada; si no, o si el token no
        /// trae empresa o usuario, null.
        /// </summary>
        private static AgentPrincipal? ResolverPrincipal(HttpContext context, string? aliasConsulta, SabioAPI.Services.IConfiguracionEmpresasService empresas)
        {
            var alias = SabioAPI.Extensions.ClaimsPrincipalExtensions.GetAlias(context.User);
            var usuario = context.User.FindFirst("User")?.Value;
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario)) return null;
            var consulta = string.IsNullOrWhiteSpace(aliasConsulta) ? null : aliasConsulta.Trim();
            if (consulta != null && !string.Equals(consulta, alias, StringComparison.OrdinalIgnoreCase)
                && (!PuedeConsultarOtraEmpresa(context, alias) || !empresas.ListarAliases().Contains(consulta, StringComparer.OrdinalIgnoreCase)))
                return null;
            return new AgentPrincipal(alias, usuario, context.User.FindFirst("TipoUsuario")?.Value ?? "", consulta)
            {
                Alcance = ResolverAlcance(context),
                EsRoot = context.User.IsInRole("InternoRoot"),
                EsEmpresaEquipo = PuedeConsultarOtraEmpresa(context, alias),
            };
        }

        /// <summary>
        /// Qué datos ve el usuario del token: el interno, toda la empresa; el cliente, su cuenta; el
        /// vendedor, su cartera (el número es su UserId). Sin tipo o sin número, nada.
        /// </summary>
        private static AgentDataScope ResolverAlcance(HttpContext context)
        {
            if (!int.TryParse(context.User.FindFirst("TipoUsuario")?.Value, out var tipo)) return AgentDataScope.Indeterminado;
            int.TryParse(context.User.FindFirst("UserId")?.Value, out var numero);
            return (SabioAPI.Services.TipoUsuario)tipo switch
            {
                SabioAPI.Services.TipoUsuario.Interno => AgentDataScope.Empresa,
                SabioAPI.Services.TipoUsuario.Cliente when numero > 0 => AgentDataScope.DeCuenta(numero),
                SabioAPI.Services.TipoUsuario.Vendedor when numero > 0 => AgentDataScope.DeVendedor(numero),
                _ => AgentDataScope.Indeterminado,
            };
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
