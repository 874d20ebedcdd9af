/*
 * Lists CRM branch locations as map points from the database of the authenticated user. The alias
 * taken from the current HTTP user picks the database context through the factory. Branches are
 * joined to their accounts and can be narrowed to one account. The rows are then loaded, filtered
 * in memory to usable coordinates, and capped. Errors come back inside the response with Success
 * false and are not thrown.
 */
namespace SabioAPI.Services.CRM;

using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

public class CRMGeoService : ServiceErrorBase, ICRMGeoService
{
    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CRMGeoService(
        ISabioDbContextFactory dbContextFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _dbContextFactory = dbContextFactory;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<CrmGeoResponseDTO> ListarAsync(int? cuenta = null, int tope = 800)
    {
        // The alias is null when there is no HttpContext, which leads to the unauthorized
        // response.
        string alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
            return new CrmGeoResponseDTO { Success = false, Error = CreateUnauthorizedError() };
        }

        // A tope below 1 falls back to 200, not to 1, and a tope above 2000 is clamped. For
        // example, 0 gives 200 and 5000 gives 2000.
        if (tope < 1)
        {
            tope = 200;
        }

        if (tope > 2000)
        {
            tope = 2000;
        }

        try
        {
            using global::SabioDbContext.SabioDbContext dbContext = _dbContextFactory.CreateDbContext(alias);

            var query = dbContext.Crm_Sucursales
                .AsNoTracking()
                .Join(
                    dbContext.Cuentas.AsNoTracking(),
                    s => s.Cuenta,
                    c => c.Numint,
                    (s, c) => new
                    {
                        Cuenta = s.Cuenta,
                        Empresa = c.Nombre,
                        Cuit = c.Cuit,
                        Numero = s.Numero,
                        NombreSucursal = s.Nombre,
                        s.Latitud,
                        s.Longitud,
                        s.Lastip,
                        s.Test
                    });

            // A null, zero or negative cuenta means no account filter, so branches of every
            // account are returned.
            if (cuenta.HasValue && cuenta.Value > 0)
            {
                query = query.Where(x => x.Cuenta == cuenta.Value);
            }

            // The coordinate check and the cap run after this point in memory, so every joined row
            // is loaded first.
            var filas = await query.ToListAsync();

            // Take runs after the coordinate filter, so the cap counts only usable points. Test is
            // true only when the stored value is 1, and null counts as false.
            List<CrmGeoPuntoDTO> puntos = filas
                .Where(x => CrmGeoBounds.EsPuntoUtil(x.Latitud, x.Longitud))
                .Take(tope)
                .Select(x => new CrmGeoPuntoDTO
                {
                    Cuenta = x.Cuenta,
                    Empresa = x.Empresa,
                    Cuit = x.Cuit,
                    Sucursal = x.Numero,
                    NombreSucursal = x.NombreSucursal,
                    Latitud = x.Latitud!.Value,
                    Longitud = x.Longitud!.Value,
                    Lastip = x.Lastip,
                    Test = x.Test.GetValueOrDefault() == 1
                })
                .ToList();

            // SinGeo is all loaded rows minus the returned points. For example, 1000 rows with 900
            // usable and tope 800 give Total 800 and SinGeo 200, and that 200 includes 100 usable
            // points left out by the cap.
            return new CrmGeoResponseDTO
            {
                Success = true,
                Puntos = puntos,
                Total = puntos.Count,
                SinGeo = filas.Count - puntos.Count
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al listar puntos geo CRM");
            return new CrmGeoResponseDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudieron listar las ubicaciones del CRM", ex)
            };
        }
    }
}
