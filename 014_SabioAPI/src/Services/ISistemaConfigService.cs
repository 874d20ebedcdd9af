/*
 * Declares the per-company configuration contract, keyed by alias: permission checks for the
 * session user or for a given user, lookups of parameters, comprobantes, auxiliary tables and the
 * menu tree, and invalidation calls for the cached groups.
 */
using Comunes.Models.Menu;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.SistemaConfig;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Configuración del sistema por empresa (parámetros, comprobantes, tablas auxiliares, árbol de
    /// menú) y permisos del usuario de la sesión, con su caché y su invalidación.
    /// </summary>
    public interface ISistemaConfigService
    {
        Task<bool> TienePermisoAsync(string alias, string codigoCasoUso);
        /// <summary>
        /// This overload checks a permission made of a generic code plus a comprobante code, rather
        /// than a single use-case code.
        /// </summary>
        Task<bool> TienePermisoAsync(string alias, string codigoGenerico, string codigoComprobante);
        Task<bool> TienePermisoCajaAsync(string alias, short numeroCaja);
        Task<bool> TienePermisoDeUsuarioAsync(string alias, short numeroUsuario, string codigoCasoUso);
        Task<bool> EsUsuarioSupervisorAsync(string alias);
        /// <summary>
        /// params IEnumerable&lt;string&gt; lets callers pass codes inline or as any sequence; the
        /// result is a map from string to a permission flag.
        /// </summary>
        Task<Dictionary<string, bool>> CheckPermisosAsync(string alias, params IEnumerable<string> codigos);
        Task<Dictionary<string, bool>> GetPermisosUsuarioAsync(string alias);
        Task<Dictionary<string, bool>> GetPermisosDeUsuarioAsync(string alias, short numeroUsuario);
        /// <summary>
        /// The outer map is keyed by user number, and each entry holds a map over the requested
        /// codes.
        /// </summary>
        Task<Dictionary<short, Dictionary<string, bool>>> GetPermisosDeUsuariosAsync(string alias, IReadOnlyCollection<string> codigos);
        /// <summary>
        /// Takes the code and description of a use case that the API must have registered.
        /// </summary>
        Task EnsureApiPermisoUsecaseExistsAsync(string alias, string codigo, string descripcion);
        Task AsegurarPantallasDeLaApiAsync(string alias);

        Task<Dictionary<string, ParametrosModel>> GetParametrosAsync(string alias);
        /// <summary>
        /// Unlike the other lookups, this one accepts a null alias.
        /// </summary>
        Task<Dictionary<string, ComprobantesModel>> GetComprobantesAsync(string? alias);
        Task<ComprobanteConfigDTO> GetConfigComprobanteContableAsync(string alias, string codigoComprobante);
        Task<ComprobanteNoContableConfigDTO> GetConfigComprobanteNoContableAsync(string alias, string codigoComprobante);
        Task<ComprobanteStockConfigDTO> GetConfigComprobanteStockAsync(string alias, string codigoComprobante);
        Task<List<ComprobanteAspectoDTO>> GetComprobantesAspectoAsync(string alias);
        Task<List<VendedoresModel>> GetVendedoresAsync(string alias);
        Task<List<MonedasModel>> GetMonedasAsync(string alias);
        Task<List<ListapreciosModel>> GetListasPreciosAsync(string alias);
        Task<List<DepositosModel>> GetDepositosAsync(string alias);
        /// <summary>
        /// LoadNodosAsync and GetArbolAsync take no alias, unlike the rest of the contract.
        /// </summary>
        Task<List<Nodo>> LoadNodosAsync(bool paraEscritorio = false);
        Task<List<Rama>> GetArbolAsync();

        /// <summary>
        /// Código de sistema (kodigo) de la empresa; null cuando no hay ninguno guardado.
        /// </summary>
        Task<string?> GetSistemaKodigoAsync(string? alias, CancellationToken ct = default);
        /// <summary>
        /// Each Invalidate call takes the alias whose cached group it drops.
        /// </summary>
        Task InvalidatePermisosCacheAsync(string alias);
        Task InvalidateNodosCacheAsync(string alias);
        Task InvalidateParametrosCacheAsync(string alias);
        Task InvalidateArbolCacheAsync(string alias);
        Task InvalidateComprobantesCacheAsync(string alias);
        Task InvalidarConfiguracionAsync(string alias);
        Task InvalidarTablasAuxiliaresAsync(string alias);
        /// <summary>
        /// AvisarInvalidacion is synchronous and takes domain names as params, with no alias.
        /// </summary>
        void AvisarInvalidacion(params string[] dominios);
    }
}
