/*
 * Builds the customer-account list for a combo box, scoped by the caller's claims: user types 0
 * and 3 get every account whose account type has Esdeud set, type 1 only the account whose Numint
 * equals its UserId, and type 2 the accounts whose Vended equals its UserId. Company parameters,
 * loaded once, decide whether disabled accounts are included and which blocked-order flags are
 * applied. Results are cached under a key built from company, scope, visibility and block type. On
 * a cache miss the list is queried through a per-company context, then mapped, name-completed and
 * flagged.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia;
using QuataTia.DTOs.Cuentas;
using SabioDbContext;
using System.Security.Claims;
using System.Threading.Channels;
using System.Threading.RateLimiting;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        #region Clientes Combox
        public async Task<List<CuentaClienteDTO>> ObtenerClientesAsync()
        {
            try
            {
                var empresaId = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var smalldbTipoUsuario = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userId = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "UserId")?.Value;

                // Missing company or user-type claims return an empty list before any cache or
                // database access.
                if (string.IsNullOrEmpty(empresaId) || string.IsNullOrEmpty(smalldbTipoUsuario))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa o tipo de usuario en ObtenerClientesAsync");
                    return new List<CuentaClienteDTO>();
                }

                // A non-numeric TipoUsuario throws here and ends up in the catch, which also
                // returns an empty list.
                var tipoUsuario = int.Parse(smalldbTipoUsuario);

                // ✅ OPTIMIZACIÓN: Un solo GetParametrosAsync, compartido con el caching de las reglas de pedidos bloqueados.
                var parametros = await _sistemaConfigService.GetParametrosAsync(empresaId);

                // If MUE-INHABI is absent or its Boole1 is null, disabled accounts are shown.
                var mostrarInhabili = parametros.TryGetValue("MUE-INHABI", out var mueInhabili) ? mueInhabili.Boole1 ?? true : true;

                var tipoBloqueado = CuentasPedidosBloqueoHelper.ObtenerTipoBloqueado(parametros);
                // The block type is part of the cache key, so lists flagged under different rules
                // never share an entry; for example, 2 gives "tb2", and 0 or a negative value
                // gives "tb0".
                var claveParametrosPedidosBloqueados = tipoBloqueado > 0 ? $"tb{tipoBloqueado}" : "tb0";

                // Types 0 and 3 get the same result regardless of user, so they share one key per
                // company. For company "emp1" with disabled accounts hidden and block type 2, the
                // key is the prefix followed by "emp1:deudores:hab:tb2".
                var cacheKey = (tipoUsuario == 0 || tipoUsuario == 3)
                    ? $"{CACHE_PREFIX_CLIENTES}{empresaId}:deudores:{(mostrarInhabili ? "all" : "hab")}:{claveParametrosPedidosBloqueados}"
                    : $"{CACHE_PREFIX_CLIENTES}{empresaId}:{smalldbTipoUsuario}:{userId ?? "all"}:{(mostrarInhabili ? "all" : "hab")}:{claveParametrosPedidosBloqueados}";

                var cachedClientes = await _cacheService.GetAsync<List<CuentaClienteDTO>>(cacheKey);
                if (cachedClientes != null) return cachedClientes;

                using var smalldb = _sabioDbContextFactory.CreateDbContext(empresaId);
                List<CuentasModel> cuentas = new List<CuentasModel>();

                // Any other user type, or a UserId that fails to parse, skips every query and
                // yields an empty list.
                if (tipoUsuario == 0 || tipoUsuario == 3)
                {

                    cuentas = await smalldb.Cuentas
        .Join(
            smalldb.Tipocuenta,
            c => c.Tipo,
            tc => tc.Numero,
            (c, tc) => new { cuenta = c, tipocuenta = tc }
        )
        .Where(x => x.tipocuenta.Esdeud == true && (mostrarInhabili || x.cuenta.Habili != false))
        .Select(x => x.cuenta)
        .AsNoTracking()
        .OrderBy(x => x.Nombre)
        .ToListAsync();
                }
                else if (tipoUsuario == 1 && !string.IsNullOrEmpty(userId) && int.TryParse(userId, out int userIdInt))
                {
                    // At most one account is taken, since a client user sees only its own.
                    var clienteCuenta = await smalldb.Cuentas
        .Join(
            smalldb.Tipocuenta,
            c => c.Tipo,
            tc => tc.Numero,
            (c, tc) => new { cuenta = c, tipocuenta = tc }
        )
        .Where(x => x.cuenta.Numint == userIdInt
                 && x.tipocuenta.Esdeud == true
                 && (mostrarInhabili || x.cuenta.Habili != false))
        .Select(x => x.cuenta)
        .AsNoTracking()
        .FirstOrDefaultAsync();


                    if (clienteCuenta != null)
                    {
                        cuentas.Add(clienteCuenta);
                    }
                }
                else if (tipoUsuario == 2 && !string.IsNullOrEmpty(userId) && short.TryParse(userId, out short vendedorId))
                {
                    // The seller id must fit in a short; a larger UserId fails TryParse and gives
                    // an empty result.
                    cuentas = await smalldb.Cuentas
        .Join(
            smalldb.Tipocuenta,
            c => c.Tipo,
            tc => tc.Numero,
            (c, tc) => new { cuenta = c, tipocuenta = tc }
        )
        .Where(x => x.cuenta.Vended == vendedorId
                 && x.tipocuenta.Esdeud == true
                 && (mostrarInhabili || x.cuenta.Habili != false))
        .Select(x => x.cuenta)
        .AsNoTracking()
        .OrderBy(x => x.Nombre)
        .ToListAsync();
                }
                var clientes = cuentas.Select(MapCuentasModelToCuentaClienteDTO).ToList();
                // Names are completed while the context is still open. Flags are applied
                // afterwards so that they end up in the cached copy.
                await CompletarNombresAsync(smalldb, clientes);
                AplicarFlagsPedidosBloqueados(clientes, tipoBloqueado, CuentasPedidosBloqueoHelper.ObtenerMensajeBloqueo(parametros));

                // Empty results are not cached, so they are queried again on every call.
                if (clientes.Count > 0)
                {
                    await _cacheService.SetAsync(cacheKey, clientes, CACHE_EXPIRATION_CLIENTES);
                }

                return clientes;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; callers cannot tell a failure apart from
                // having no customers.
                MyLogger.logger.Error("Error al obtener los clientes: " + ex.Message);
                return new List<CuentaClienteDTO>();
            }
        }
        #endregion
    }
}
