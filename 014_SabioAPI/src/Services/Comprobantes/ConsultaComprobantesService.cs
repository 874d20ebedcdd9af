using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Implementación de <see cref="IConsultaComprobantesService"/> contra la base
/// de cada empresa. Lee las tablas <c>MOVCONTABLES</c> y <c>MOVNOCONTABLES</c>.
/// </summary>
public partial class ConsultaComprobantesService : IConsultaComprobantesService
{
    /// <summary>
    /// Tope de filas devueltas por página.
    /// </summary>
    private const int PageSizeMax = 1000;

    /// <summary>
    /// Tabla de movimientos contables en la base de la empresa.
    /// </summary>
    private const string TablaContables = "MOVCONTABLES";

    /// <summary>
    /// Tabla de movimientos no contables.
    /// </summary>
    private const string TablaNoContables = "MOVNOCONTABLES";

    /// <summary>
    /// Tabla de movimientos de stock (<c>MOV_ARTICULOS</c>).
    /// </summary>
    private const string TablaStock = "MOV_ARTICULOS";

    // Dependencias inyectadas por DI.
    private readonly ISabioDbContextFactory _sabioDbContextFactory; // resolución del DbContext por alias
    private readonly IHttpContextAccessor _contextAccessor;         // fallback al Claim "Alias" del token
    private readonly ISistemaConfigService _sistemaConfigService;   // parámetros globales y permisos
    private readonly IPkSequenceService _pkSequenceService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;
    private readonly ICacheService _cacheService;

    /// <summary>
    /// Tipo de imagen asociado a un comprobante.
    /// </summary>
    private const short TipoImagenComprobante = 3;

    /// <summary>
    /// Constructor con DI.
    /// </summary>
    public ConsultaComprobantesService(
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor,
        ISistemaConfigService sistemaConfigService,
        IPkSequenceService pkSequenceService,
        IUseCaseEventLogService useCaseEventLogService,
        ICacheService cacheService)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _contextAccessor = httpContextAccessor;
        _sistemaConfigService = sistemaConfigService;
        _pkSequenceService = pkSequenceService;
        _useCaseEventLogService = useCaseEventLogService;
        _cacheService = cacheService;
    }

    /// <summary>
    /// Resuelve el alias: si viene vacío lo saca del claim
    /// <c>Alias</c> del token, y siempre lo devuelve en minúsculas.
    /// </summary>
    private string? ResolverAlias(string? aliasEmpresa)
    {
        // Whitespace-only input counts as empty, so the token claim is used instead of a blank
        // alias.
        if (string.IsNullOrWhiteSpace(aliasEmpresa))
        {
            var user = _contextAccessor.HttpContext?.User;
            if (user is null) return null;
            // With no HttpContext, no user, or no "Alias" claim, this yields null, and callers
            // must handle a null alias.
            return user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        }
        // Lowercasing keeps the alias case-insensitive, so "ACME" and "acme" resolve the same way.
        return aliasEmpresa.ToLower();
    }

    /// <summary>
    /// Ajusta el filtro de registración según el check <c>CONTAPRESU</c>.
    /// </summary>
    private async Task ResolverRegistracionAsync(string alias, ConsultaComprobantesFiltrosDTO filtros)
    {
        // Los valores 0 y 1 se respetan tal como vienen.
        if (filtros.Registracion is 0 or 1) return;

        // Reached only for values other than 0 and 1; a value above 2 passes through unchanged.
        var mostrarPresupuesto = await ContaPresuEfectivoAsync(alias);
        // Registracion is 0 or 1 here only when the caller set it; a negative value means "not
        // chosen" and becomes 0 when budget entries may be shown, else 1. Example: -1 with the
        // check on gives 0.
        if (filtros.Registracion < 0)
            filtros.Registracion = (short)(mostrarPresupuesto ? 0 : 1);
        else if (filtros.Registracion == 2 && !mostrarPresupuesto)
            filtros.Registracion = 1;
    }

    /// <summary>
    /// El check <c>CONTAPRESU</c> es efectivo si el parámetro <c>CONTAPRESU</c>
    /// está activo y además se tiene el permiso <c>CONTAPRESU</c>.
    /// </summary>
    private async Task<bool> ContaPresuEfectivoAsync(string alias)
    {
        var sistemaConfig = await _sistemaConfigService.GetParametrosAsync(alias);
        // A missing CONTAPRESU parameter counts as off. Boole1 must be exactly true, so null
        // behaves like false and the permission is never queried.
        if (!sistemaConfig.TryGetValue("CONTAPRESU", out var parametro) || parametro.Boole1 != true)
            return false;
        // The parameter alone is not enough: the user must also hold the CONTAPRESU permission,
        // checked against the same company alias.
        return await _sistemaConfigService.TienePermisoAsync(alias, "CONTAPRESU");
    }
}
