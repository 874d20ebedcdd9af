/*
 * Keeps a per-tenant map from file names to account numbers as rows in Parametros, and starts the
 * sales import on demand. Each public method gets the tenant alias from the JWT "Alias" claim and
 * opens a context for that alias. Failures come back as DTO errors, not exceptions. Saving
 * replaces every prefixed row, then CargarPantallaAsync reloads accounts and maps, so the response
 * shows what was stored. The import reads the scheduled job configuration, and the caller's alias
 * fills in when none is configured.
 */
using Comunes.Models;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.VentasFenvilin;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace SabioAPI.Services.VentasFenvilin;

public class VentasFenvilinConfigService : ServiceErrorBase, IVentasFenvilinConfigService
{
    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IVentasFenvilinImportService _importService;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Rows count as map entries when their Codigo starts with this value. Saving deletes all such
    /// rows and loading reads all of them.
    /// </summary>
    private const string Prefijo = "VTADINO";


    public VentasFenvilinConfigService(
        IHttpContextAccessor http,
        ISabioDbContextFactory dbFactory,
        IVentasFenvilinImportService importService,
        IConfiguration configuration)
    {
        _http = http;
        _dbFactory = dbFactory;
        _importService = importService;
        _configuration = configuration;
    }

    public async Task<VentasFenvilinConfigResponseDTO> ObtenerAsync()
    {
        var response = new VentasFenvilinConfigResponseDTO();
        var alias = AliasJwt();
        // A missing claim, or one with no HttpContext, is reported as unauthorized before any
        // database work is done.
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = ServiceErrorBase.CreateUnauthorizedError();
            return response;
        }

        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            await CargarPantallaAsync(db, response);
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "VentasFenvilin: no se pudo leer la configuración");
            response.Success = false;
            response.Error = ServiceErrorBase.CreateGenericError(
                "No se pudo leer la configuración de ventas.", ex);
            return response;
        }
    }

    public async Task<VentasFenvilinConfigResponseDTO> GuardarAsync(VentasFenvilinConfigGuardarRequestDTO request)
    {
        var response = new VentasFenvilinConfigResponseDTO();
        var alias = AliasJwt();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = ServiceErrorBase.CreateUnauthorizedError();
            return response;
        }

        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            // Empres is copied from the first Parametros row, and defaults to 1 when the table is
            // empty.
            var empres = await db.Parametros.AsNoTracking().Select(p => (short?)p.Empres).FirstOrDefaultAsync() ?? (short)1;

            var anteriores = await db.Parametros
                .Where(p => p.Codigo.StartsWith(Prefijo))
                .ToListAsync();
            // The removals and the additions below are written by the single SaveChangesAsync
            // call, and entries are renumbered from 1 on every save.
            db.Parametros.RemoveRange(anteriores);

            // A null list clears every mapping. Entries with a blank file name or an account of
            // zero or less are dropped without an error.
            var mapas = (request.Mapas ?? new List<VentasFenvilinSucursalMapaDTO>())
                .Where(m => !string.IsNullOrWhiteSpace(m.NombreArchivo) && m.Cuenta > 0)
                .ToList();
            var indice = 1;
            foreach (var mapa in mapas)
            {
                // Codigo is the prefix plus a two-digit index, so the first kept entry gets
                // Prefijo + "01" and the third gets Prefijo + "03".
                db.Parametros.Add(new ParametrosModel
                {
                    Empres = empres,
                    Codigo = $"{Prefijo}{indice:00}",
                    Descri = "Mapa ventas Fenvilin",
                    Texto1 = mapa.NombreArchivo.Trim(),
                    Numer1 = mapa.Cuenta
                });
                indice++;
            }

            await db.SaveChangesAsync();
            // The reads use AsNoTracking, so the response reflects the rows just saved.
            await CargarPantallaAsync(db, response);
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "VentasFenvilin: no se pudo guardar el mapa");
            response.Success = false;
            response.Error = ServiceErrorBase.CreateGenericError(
                "No se pudo guardar el mapa de sucursales.", ex);
            return response;
        }
    }

    public async Task<VentasFenvilinImportResultDTO> ImportarAhoraAsync(CancellationToken cancellationToken)
    {
        var cfg = _configuration.GetSection("Settings:ScheduledJobs:Jobs:VentasFenvilin")
            .Get<ScheduledJobItemConfig>();
        // Get returns null when the section is absent from configuration.
        if (cfg is null)
        {
            return new VentasFenvilinImportResultDTO
            {
                Success = false,
                Error = CreateParameterError(
                    "No hay Settings:ScheduledJobs:Jobs:VentasFenvilin en appsettings.")
            };
        }

        if (string.IsNullOrWhiteSpace(cfg.Alias))
        {
            // With no alias configured and no claim, an empty alias is passed on to the import
            // service.
            cfg.Alias = AliasJwt() ?? "";
        }

        var resultado = await _importService.ImportarAsync(cfg, cancellationToken);
        return resultado;
    }

    private static async Task CargarPantallaAsync(SabioDbContext.SabioDbContext db, VentasFenvilinConfigResponseDTO r)
    {
        // Only accounts with Tipo 1 are offered, ordered by name. An account without a name shows
        // its number as text.
        var cuentas = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 1)
            .OrderBy(c => c.Nombre)
            .Select(c => new { c.Numint, c.Nombre })
            .ToListAsync();

        r.Cuentas = cuentas
            .Select(c => new VentasFenvilinLookupDTO
            {
                Numero = c.Numint,
                Nombre = c.Nombre ?? c.Numint.ToString()
            }).ToList();

        var parametros = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo.StartsWith(Prefijo))
            .OrderBy(p => p.Codigo)
            .ToListAsync();

        r.Mapas = parametros.Select(p =>
        {
            // A missing Numer1 becomes account 0. CuentaNombre stays null when the account is not
            // among the Tipo 1 accounts loaded above.
            var cta = (int)(p.Numer1 ?? 0);
            return new VentasFenvilinSucursalMapaDTO
            {
                Codigo = p.Codigo,
                NombreArchivo = (p.Texto1 ?? "").Trim(),
                Cuenta = cta,
                CuentaNombre = r.Cuentas.FirstOrDefault(c => c.Numero == cta)?.Nombre
            };
        }).ToList();
    }

    private string? AliasJwt()
    {
        var user = _http.HttpContext?.User;
        // The alias is lowercased, and null is returned when there is no HttpContext or no "Alias"
        // claim.
        return user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
    }
}
