/*
 * Resolves the cube context for each request. It reads the company alias from the session claims
 * and the use-case code from a header, then opens that company's database. It checks that the use
 * case is set up with the cube form, and it loads the saved design XML when the parameters name
 * one. Every path returns exactly one of a Contexto or an error DTO, never both.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using System.Data;

namespace SabioAPI.Services.Cubos
{
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        // Contexto del Caso de Uso 10, resuelto por request desde el JWT y los headers.
        private async Task<(Contexto? Contexto, ErrorModelDTO? Error)> ResolverContextoAsync()
        {
            HttpContext http = httpContextAccessor.HttpContext;
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            if (string.IsNullOrEmpty(alias))
            {
                return (null, CreateUnauthorizedError(
                    "No se pudo identificar la empresa de tu sesión. Volvé a iniciar sesión."));
            }
            string? codigo = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(
                UseCaseHeaderReader.GetUseCaseContextCode(http));

            using SabioDbContext.SabioDbContext ctx = contextFactory.CreateDbContext(alias);
            // Only the three columns used below are projected. Nothing is changed, so the query
            // runs without tracking.
            var usecase = await ctx.Usecase.AsNoTracking()
                .Where(u => u.Codigo == codigo)
                .Select(u => new { u.Formul, u.Parame, u.Rama })
                .FirstOrDefaultAsync();
            // The form name is trimmed and compared without regard to case. Padding or a different
            // letter case in the stored value still matches.
            if (usecase is null || !string.Equals(usecase.Formul?.Trim(), FormularioCubos,
                StringComparison.OrdinalIgnoreCase))
            {
                return (null, CreateUnauthorizedError(
                    "Esta opción del menú no está configurada como Cubos OLAP. Avisale al administrador del sistema."));
            }
            int? vista = LeerNroVista(usecase.Parame);
            // A missing, zero or negative view number is not an error. The context comes back with
            // no design number and no XML.
            if (vista is null or <= 0)
            {
                return (new Contexto(alias, null, null, codigo, usecase.Rama), null);
            }
            string? xml = await ctx.Detcubos.AsNoTracking()
                .Where(d => d.Numero == vista)
                .Select(d => d.Cubo)
                .FirstOrDefaultAsync();
            // The use case names a design number, but no Detcubos row has that number.
            if (xml is null)
            {
                return (null, CreateNotFoundError(
                    $"Este acceso directo apunta al diseño N° {vista}, que ya fue eliminado. Pedile al administrador que lo quite del menú o que lo vuelva a generar."));
            }
            return (new Contexto(alias, vista, xml.Trim(), codigo, usecase.Rama), null);
        }
    }
}
