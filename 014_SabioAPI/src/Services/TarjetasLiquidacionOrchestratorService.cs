/*
 * Serves credit-card coupon settlement requests by taking the caller's company alias from the
 * "Alias" claim, opening a database context for that alias and passing it to the domain settlement
 * service. Every public method starts with GetAlias and returns an empty list or a failed response
 * when the alias is empty, before any database work. Pending-coupon and card queries first call
 * SoloRealesAsync, which opens its own short-lived context, so two contexts are opened one after
 * the other. Delete and modify check a named permission for the alias before creating a context,
 * and each context is disposed in a finally block after the domain call.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Orquestador para el módulo de liquidación de tarjetas de crédito.
/// </summary>
public class TarjetasLiquidacionOrchestratorService : ServiceErrorBase, ITarjetasLiquidacionOrchestratorService
{
    /// <summary>
    /// Creates one context per alias; this class owns every context it creates and disposes it when
    /// the call ends.
    /// </summary>
    private readonly ISabioDbContextFactory _contextFactory;
    private readonly ITarjetasLiquidacionService _service;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _contextAccessor;

    /// <summary>
    /// Permission codes passed to TienePermisoAsync; changing them changes which permission gates
    /// deleting movements and modifying coupons.
    /// </summary>
    private const string PermisoEliminarMovimientoCupon = "ELIMMOVCUP";
    private const string PermisoModificarCupon = "MODICUPON";

    /// <summary>
    /// Constructor basado en interfaces.
    /// </summary>
    public TarjetasLiquidacionOrchestratorService(
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ITarjetasLiquidacionService tarjetasLiquidacionService,
        ISistemaConfigService sistemaConfigService)
    {
        _contextFactory = sabioDbContextFactory;
        _service = tarjetasLiquidacionService;
        _sistemaConfigService = sistemaConfigService;
        _contextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Extrae el alias de los claims del JWT token.
    /// </summary>
    private string GetAlias()
    {
        // The null-conditional chain yields null when there is no current request, user or claim,
        // so the method returns an empty string instead of throwing.
        var claims = _contextAccessor.HttpContext?.User?.Claims;
        var alias = claims?.FirstOrDefault(c => c.Type == "Alias")?.Value;

        return alias ?? string.Empty;
    }

    /// <summary>
    /// Determina si deben considerarse solo las tarjetas reales según el parámetro CONTAPRESU.
    /// </summary>
    private async Task<bool> SoloRealesAsync(string alias)
    {
        // This context is disposed when the method returns, separately from the context the caller
        // opens afterwards.
        using var context = _contextFactory.CreateDbContext(alias);
        var contaPresu = await context.Parametros.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Codigo == "CONTAPRESU");
        // A missing CONTAPRESU row and a false Boole1 both give true (only real cards); only
        // Boole1 = true gives false.
        return !(contaPresu?.Boole1 ?? false);
    }

    /// <summary>
    /// Obtener lista de cupones pendientes de liquidación.
    /// </summary>
    public async Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesPendientesAsync(CuponesLiquidacionFiltrosDTO filtros)
    {
        string alias = GetAlias();
        // An empty alias returns an empty list, which callers cannot tell apart from having no
        // pending coupons.
        if (string.IsNullOrEmpty(alias)) return new List<CuponLiquidacionItemDTO>();

        bool soloReales = await SoloRealesAsync(alias);

        // Created after SoloRealesAsync has released its own context; the finally block still
        // disposes it if the service call throws.
        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ObtenerCuponesPendientesAsync(context, filtros, soloReales);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesLiquidadosAsync(int asiento)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) return new List<CuponLiquidacionItemDTO>();

        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ObtenerCuponesLiquidadosAsync(context, asiento);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<List<MarcaTarjetaItemDTO>> ObtenerMarcasTarjetaAsync()
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) return new List<MarcaTarjetaItemDTO>();

        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ObtenerMarcasTarjetaAsync(context);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<ConsultaTarjetasResponseDTO> ConsultarTarjetasAsync(ConsultaTarjetasFiltrosDTO filtros)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            // Unlike the list methods, a missing alias here comes back as a failed response with a
            // detail message.
            return new ConsultaTarjetasResponseDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }
            };
        }

        bool soloReales = await SoloRealesAsync(alias);

        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ConsultarTarjetasAsync(context, filtros, soloReales);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<List<MovimientoCuponTarjetaDTO>> ObtenerMovimientosCuponAsync(int numint)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) return new List<MovimientoCuponTarjetaDTO>();
        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ObtenerMovimientosCuponAsync(context, numint);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<ResponseModelDTO> EliminarMovimientoCuponAsync(int numint, int asient, short reglon)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new ResponseModelDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }
            };
        }

        // The permission is checked before any context is opened, so a denied request does no
        // database work in this class.
        bool tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoEliminarMovimientoCupon);
        if (!tienePermiso)
        {
            return new ResponseModelDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "No posee permisos para eliminar movimientos de cupón." }
            };
        }

        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            // numint, asient and reglon are passed through unchanged, so any check on them is left
            // to the domain service.
            return await _service.EliminarMovimientoCuponAsync(context, numint, asient, reglon);
        }
        finally
        {
            context?.Dispose();
        }
    }

    public async Task<ResponseModelDTO> ModificarCuponAsync(CuponModificarRequestDTO request)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new ResponseModelDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }
            };
        }

        // Follows the same order as delete: alias first, then the MODICUPON permission, then the
        // context.
        bool tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoModificarCupon);
        if (!tienePermiso)
        {
            return new ResponseModelDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "No posee permisos para modificar cupones." }
            };
        }

        var context = _contextFactory.CreateDbContext(alias);
        try
        {
            return await _service.ModificarCuponAsync(context, request);
        }
        finally
        {
            context?.Dispose();
        }
    }
}
