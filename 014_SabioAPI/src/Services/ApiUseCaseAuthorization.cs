/*
 * Gates endpoints by use-case codes enabled per company. The company is the lowercased Alias
 * claim, and the code comes either from the X-Sabio-UseCase-Context header or is fixed by the
 * endpoint. ISistemaConfigService.TienePermisoAsync makes the decision. Each Require method
 * returns null to let the request continue, or a JSON result with a message: 401 when there is no
 * alias, 400 when the header is missing, and 403 when the code is not granted.
 * RequireFaenasGrabarAsync chains the header check with the fixed FAEADMWR code.
 */
namespace SabioAPI.Services
{
    /// <summary>
    /// Permisos por caso de uso para el proyecto SabioAPI: el código lo envía el front en la
    /// cabecera <c>X-Sabio-UseCase-Context</c>.
    /// </summary>
    public static class ApiUseCaseAuthorization
    {
        public static string? GetAliasFromClaims(HttpContext? httpContext)
        {
            if (httpContext?.User is null)
            {
                return null;
            }

            // Returns null when there is no user or no Alias claim. Lowercasing gives one form of
            // the alias whatever casing the claim has.
            return httpContext.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        }

        /// <summary>
        /// Normaliza al tamaño de columna <c>USECASE</c> (hasta 10).
        /// </summary>
        public static string NormalizeCodigoUseCase10(string? codigo)
        {
            // Null, empty or blank input gives an empty string. Otherwise the value is trimmed and
            // cut to its first 10 characters, so " ABCDEFGHIJKL " becomes "ABCDEFGHIJ".
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return string.Empty;
            }

            var t = codigo.Trim();
            if (t.Length > 10)
            {
                return t.Substring(0, 10);
            }

            return t;
        }

        /// <summary>
        /// Obtiene la cabecera y comprueba que el código esté habilitado para la empresa.
        /// </summary>
        public static async Task<IResult?> RequireUseCaseContextPermissionAsync(HttpContext httpContext, ISistemaConfigService sistemaConfig)
        {
            var alias = GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Json(new { message = "No se identificó la empresa del usuario." }, statusCode: 401);
            }

            // The header is read only after the alias is known, so a request without a company
            // gets 401 even when the header is also missing.
            var raw = UseCaseHeaderReader.GetUseCaseContextCode(httpContext);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Results.Json(new
                {
                    message = "Falta la cabecera HTTP X-Sabio-UseCase-Context con el código de caso de uso del menú (máx. 10 caracteres)."
                }, statusCode: 400);
            }

            var cod = NormalizeCodigoUseCase10(raw);
            if (string.IsNullOrEmpty(cod))
            {
                return Results.Json(new { message = "El valor de X-Sabio-UseCase-Context no es válido." }, statusCode: 400);
            }

            var tiene = await sistemaConfig.TienePermisoAsync(alias, cod);
            if (!tiene)
            {
                return Results.Json(new
                {
                    message = "No tiene permiso para el caso de uso " + cod + "."
                }, statusCode: 403);
            }

            return null;
        }

        /// <summary>
        /// Tras <see cref="RequireUseCaseContextPermissionAsync"/>, exige además el caso de uso declarado en la ruta.
        /// </summary>
        public static async Task<IResult?> RequireDeclaredUsecasePermissionAsync(
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            string codigoUsecaseDeclarado,
            string descripcionParaAltaEnUseCase)
        {
            var alias = GetAliasFromClaims(httpContext);
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Json(new { message = "No se identificó la empresa del usuario." }, statusCode: 401);
            }

            // Called before the lookup with the declared code as given and its description. The
            // lookup itself uses the trimmed, 10-character form of the same code.
            await sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, codigoUsecaseDeclarado, descripcionParaAltaEnUseCase);

            var cod = NormalizeCodigoUseCase10(codigoUsecaseDeclarado);
            var tiene = await sistemaConfig.TienePermisoAsync(alias, cod);
            if (!tiene)
            {
                return Results.Json(new
                {
                    message = "No tiene permiso para el caso de uso " + cod + "."
                }, statusCode: 403);
            }

            return null;
        }

        /// <summary>
        /// Exige el caso de uso del menú y además el caso de uso <c>FAEADMWR</c>.
        /// </summary>
        public static async Task<IResult?> RequireFaenasGrabarAsync(HttpContext httpContext, ISistemaConfigService sistemaConfig)
        {
            // The menu check runs first and any error result it gives is returned as-is, so
            // FAEADMWR is looked up only once the header code is granted.
            var menu = await RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (menu is not null)
            {
                return menu;
            }

            return await RequireDeclaredUsecasePermissionAsync(
                httpContext,
                sistemaConfig,
                "FAEADMWR",
                "Faenas: agregar y modificar");
        }
    }
}
