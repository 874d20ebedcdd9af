using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers.CRM
{
    public partial class CRMMinimalController
    {
        /// <summary>
        /// Use-case code passed as the first argument to SinPermiso, so the 403 message names the
        /// use case whose check failed; the value must match the code the permission check looks
        /// up.
        /// </summary>
        private const string UseCaseAbmUseCase = "ABMUSECAS";

        /// <summary>
        /// Alias (username) del JWT en minúsculas.
        /// </summary>
        private static string AliasDelToken(IHttpContextAccessor httpContextAccessor) =>
            httpContextAccessor.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        /// <summary>403 estándar cuando el caso de uso no autoriza la acción.</summary>
        private static IResult SinPermiso(string codigo, string accion) =>
            Results.Json(new RespuestaAbm<bool, string>(false, $"Su usuario no tiene permiso para {accion} (caso de uso {codigo})."),
                statusCode: 403);
    }
}
