using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SabioAPI.Filters
{
    /// <summary>
    /// Authorization filter que valida que el usuario tenga uno de los roles especificados
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false)]
    public class RequireRolesAttribute : Attribute, IAuthorizationRequirement
    {
        /// <summary>
        /// Roles permitidos para acceder al endpoint
        /// </summary>
        public TipoUsuario[] AllowedRoles { get; }

        /// <summary>
        /// Constructor que acepta multiples roles permitidos
        /// </summary>
        /// <param name="roles">Roles que pueden acceder al endpoint</param>
        public RequireRolesAttribute(params TipoUsuario[] roles)
        {
            AllowedRoles = roles;
        }
    }

    /// <summary>
    /// Handler para evaluar el RequireRolesAttribute
    /// </summary>
    public class RequireRolesAuthorizationHandler : AuthorizationHandler<RequireRolesAttribute>
    {
        /// <summary>
        /// Evalua si el usuario cumple con los roles requeridos
        /// </summary>
        /// <param name="context">Contexto de autorizacion</param>
        /// <param name="requirement">Requisito de roles</param>
        /// <returns>Task completado</returns>
        protected override Task HandleRequirementAsync(
            AuthorizationHandlerContext context,
            RequireRolesAttribute requirement)
        {
            // Unauthenticated users fail outright before any claim is read.
            if (context.User?.Identity?.IsAuthenticated != true)
            {
                context.Fail();
                return Task.CompletedTask;
            }

            // The role must come from a "TipoUsuario" claim holding the numeric enum value;
            // missing or non-numeric claims fail.
            var tipoUsuarioClaim = context.User.FindFirst("TipoUsuario");

            if (tipoUsuarioClaim == null)
            {
                context.Fail();
                return Task.CompletedTask;
            }

            if (!int.TryParse(tipoUsuarioClaim.Value, out int tipoUsuarioValue))
            {
                context.Fail();
                return Task.CompletedTask;
            }

            // The cast accepts any integer, even one with no named TipoUsuario member; such a
            // value only passes if it is listed in AllowedRoles.
            TipoUsuario userRole = (TipoUsuario)tipoUsuarioValue;

            // Verificar si el rol del usuario esta en la lista de roles permitidos
            if (requirement.AllowedRoles.Contains(userRole))
            {
                // An empty AllowedRoles array never matches, so the attribute with no roles always
                // fails.
                context.Succeed(requirement);
            }
            else
            {
                context.Fail();
            }

            return Task.CompletedTask;
        }
    }

}
