/*
 * Returns the CAE certificate metadata for the caller's company: the JWT alias picks the tenant
 * database, a supervisor check gates access, and the matching parameter row is mapped with the
 * company's Cuit.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioDbContext;
using RalbeTia.Sdk;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    public async Task<CaeCertMetaDTO> ObtenerCaeCertAsync(CancellationToken cancellationToken = default)
    {
        var alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
            return new CaeCertMetaDTO { Success = false, Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.") };
        // A non-supervisor alias gets a 403 error result rather than an exception.
        if (!await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
            return new CaeCertMetaDTO { Success = false, Error = ServiceErrorBase.CreateGenericError("Solo un administrador puede realizar esta acción.", code: 403) };

        await using var ctx = _sabioDbContextFactory.CreateDbContext(alias);
        // If the tenant holds several companies, the one with the lowest Numero is used.
        var emp = await ctx.Empresas.AsNoTracking().OrderBy(e => e.Numero).Select(e => new { e.Numero, e.Cuit }).FirstOrDefaultAsync(cancellationToken);
        if (emp is null)
            return new CaeCertMetaDTO { Success = false, Error = ServiceErrorBase.CreateNotFoundError("No se encontró la empresa del alias.") };

        var fila = await ctx.Parametros.AsNoTracking()
            .FirstOrDefaultAsync(p => (int)p.Empres == (int)emp.Numero && p.Codigo == CaeCertCodigo, cancellationToken);
        // The row is null when no such parameter exists and is still passed to the mapper.
        return MapCaeCertMeta(fila, emp.Cuit);
    }
}
