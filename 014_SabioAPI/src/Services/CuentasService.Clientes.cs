/*
 * Creates, updates, deletes and reads accounts and ledger movements for the company named by the
 * caller's "Alias" claim, opening a fresh per-company database context for each call. The three
 * writes look the account up by Numint, save, then clear that company's client cache, so later
 * reads query again. Reads first try the cache and then narrow rows by the caller's user type:
 * types 0 and Tecnico see everything, Cliente only its own Numint, Vendedor only accounts whose
 * Vended equals its id. Failures are logged and returned as error responses, empty lists or null
 * rather than thrown, and list results get their descriptive names filled in afterwards.
 */
using Comunes.Interfaces;
using Comunes.Models.Cuentas;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase, ICuentasService
    {
        /// <summary>
        /// Adds an account numbered max+1 within its type and max+1 overall, all under the company
        /// lock. On success the response comes back with nothing set on it. On failure it carries
        /// an unauthorized or 500 error, and nothing is thrown to the caller.
        /// </summary>
        public async Task<ResponseModelDTO> RegistrarCuentaAsync(CuentaDTO cuenta)
        {
            var response = new ResponseModelDTO();
            // Null when there is no HttpContext, no user or no "Alias" claim. The value is
            // lowercased, so it is the same form of the company name used for the lock and the
            // context.
            var alias = TryGetAliasFromJwt();

            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("RegistrarCuentaAsync: no se pudo obtener el alias del JWT.");
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa (claim Alias).");
                return response;
            }

            // Same per-company lock as the other account creations: the max+1 numbers below and
            // the insert run inside it, so two registrations never take the same Numint/Numero.
            var semaforo = AltasPorEmpresa.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
            // The wait sits before the try, so the finally block only ever releases a lock this
            // call actually took.
            await semaforo.WaitAsync();
            try
            {
                // The context is disposed when the try block ends. Each call therefore works on
                // its own connection to the alias's database.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // 1) Próximo Numero por Tipo
                short tipo = (short)(cuenta.TIPO ?? 1);
                // Casting to int? makes MaxAsync return null on an empty set instead of throwing.
                // The ?? 0 then makes the first account of a type number 1; with type 1 already
                // holding numbers up to 41, the new one gets 42. A TIPO of null has already been
                // turned into type 1.
                int maxNumero = await db.Cuentas
                    .Where(c => c.Tipo == tipo)
                    .MaxAsync(c => (int?)c.Numero) ?? 0;
                int nuevoNumero = maxNumero + 1;

                // 2) Próximo Numint global
                int maxNumint = await db.Cuentas.MaxAsync(c => (int?)c.Numint) ?? 0;
                // Numint runs across all types, unlike Numero. If the highest Numint in the table
                // is 500, the new row gets 501 whatever its type.
                int nuevoNumint = maxNumint + 1;

                // 3) Locali: parse de la descripción que llegó desde Razorcuentas
                int localiId = int.TryParse(cuenta.LOCALI, out var li) ? li : 0;

                // 4) Mapear a EF (replicando tus defaults de SQL)
                var model = new CuentasModel
                {
                    Numint = nuevoNumint,                       // identity en tu SQL
                    Tipo = tipo,
                    Numero = nuevoNumero,
                    Nombre = cuenta.NOMBRE ?? string.Empty,

                    // Dropdowns
                    Zona = Comunes.FuncionesComunes.NNInt16(cuenta.ZONA!),
                    Locali = localiId,
                    Activi = Comunes.FuncionesComunes.NNInt16(cuenta.ACTIVI!),
                    Regiva = Comunes.FuncionesComunes.NNInt16(cuenta.REGIVA!),

                    // Defaults como en el INSERT desde SQL
                    Identi = 1,
                    Regibr = 1,
                    Reggan = 1,
                    Catego = 1,
                    Congan = 1,
                    Vended = 1,
                    Cuenta = "100000000000",
                    Aliibr = 1,
                    Permiso = 29,
                    Moneda = 1,

                    // Fecha de alta = HOY (UTC date) con tiempo 00:00:00
                    Fecalt = DateTime.UtcNow.Date
                };

                // LOCALI arrives as text and was parsed above, so a non-numeric value is stored as
                // locality 0. The fixed values on the model match the ones ModificarCuentaAsync
                // writes again on every update.
                db.Cuentas.Add(model);
                // If the save throws, the catch returns a 500 error, the cache is not cleared and
                // the finally still releases the lock.
                await db.SaveChangesAsync();

                // Invalidar cache de clientes porque agregaron uno
                await InvalidarCacheCuentasAsync(alias);

                // The cache was cleared after the save, so the next ObtenerCuentasPorTipoAsync
                // call for this company rebuilds its lists.
                return response;
            }
            catch (Exception ex)
            {
                // An exception from the cache clearing also lands here, after the row is already
                // saved. In that case the caller gets an error even though the account exists.
                Comunes.MyLogger.logger.Error(ex, "No se pudo agregar la cuenta (EF).");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo agregar la cuenta.", ex, 500);
                return response;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try, so the company's
                // semaphore is never left held.
                semaforo.Release();
            }
        }


        /// <summary>
        /// Updates the account found by NUMINT. Only Nombre comes from the DTO, and only when it is
        /// not null; the fixed fields are written back to their set values on every call. No lock
        /// is taken here, because no numbers are handed out.
        /// </summary>
        public async Task<ResponseModelDTO> ModificarCuentaAsync(CuentaDTO cuenta)
        {
            var response = new ResponseModelDTO();
            var alias = TryGetAliasFromJwt();

            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("ModificarCuentaAsync: no se pudo obtener el alias del JWT.");
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa (claim Alias).");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // The entity is loaded with tracking, so setting its properties is enough for
                // SaveChangesAsync to write them.
                var entity = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == cuenta.NUMINT);
                // A missing account comes back as a 404 response, not an exception, and the cache
                // is left as it is.
                if (entity is null)
                {
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "No se pudo validar la cuenta.",
                        StatusCode = 404,
                        Detail = "No se pudo validar la cuenta."
                    };
                    Comunes.MyLogger.logger.Error("No se pudo validar la cuenta en ModificarCuentaAsync.");
                    return response;
                }

                // Campos editables
                entity.Nombre = cuenta.NOMBRE ?? entity.Nombre;

                // Defaults fijos (replica SQL)
                entity.Identi = 1;
                entity.Regibr = 1;
                entity.Reggan = 1;
                entity.Catego = 1;
                entity.Congan = 1;
                entity.Vended = 1;
                entity.Cuenta = "100000000000";
                entity.Aliibr = 1;
                entity.Permiso = 29;

                // EF writes only the properties whose values actually changed. If every value was
                // already equal, no UPDATE is issued, but the cache is still cleared below.
                await db.SaveChangesAsync();

                // Invalidar cache de clientes porque modificaron uno
                await InvalidarCacheCuentasAsync(alias);

                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "No se pudo modificar la cuenta (EF).");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo modificar la cuenta.", ex, 500);
                return response;
            }
        }


        /// <summary>
        /// Removes the account row whose Numint equals id. A missing row gives a 404 response; any
        /// failure while saving gives a 500 response.
        /// </summary>
        public async Task<ResponseModelDTO> BorrarCuentaAsync(int id)
        {
            var response = new ResponseModelDTO();
            var alias = TryGetAliasFromJwt();

            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("BorrarCuentaAsync: no se pudo obtener el alias del JWT.");
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa (claim Alias).");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var entity = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == id);
                if (entity is null)
                {
                    response.Success = false;
                    response.Error = new ErrorModelDTO
                    {
                        ErrorTitle = "No se pudo validar la cuenta.",
                        StatusCode = 404,
                        Detail = "No se pudo validar la cuenta."
                    };
                    Comunes.MyLogger.logger.Error("No se pudo validar la cuenta en BorrarCuentaAsync.");
                    return response;
                }

                // Remove plus SaveChangesAsync issues a DELETE. If the database rejects it, the
                // catch below turns that into the generic error.
                db.Cuentas.Remove(entity);
                await db.SaveChangesAsync();

                // Invalidar cache de clientes porque eliminaron uno
                await InvalidarCacheCuentasAsync(alias);

                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "No se pudo borrar la cuenta (EF).");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo borrar la cuenta.", ex, 500);
                return response;
            }
        }

        /// <summary>
        /// Each null-conditional step makes a missing context, user or claim yield null instead of
        /// throwing. The writes treat null or empty as unauthorized.
        /// </summary>
        private string? TryGetAliasFromJwt()
        {
            var http = _contextAccessor.HttpContext;
            var user = http?.User;
            return user?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        }

        /// <summary>
        /// Obtiene los movimientos de cuenta corriente.
        /// Si se especifica numCta, filtra solo movimientos de esa cuenta.
        /// Si no se especifica numCta, trae todos los movimientos.
        /// </summary>
        /// <param name="filtros">Filtros de búsqueda</param>
        /// <param name="numCta">Número de cuenta opcional</param>
        /// <returns>Lista de movimientos de cuenta corriente</returns>
        public async Task<List<MovimientoCtaCte>> ObtenerMovCtasAsync(FiltroCtaCtesModel filtros, int numCta)
        {
            // Anything thrown inside, including from the access checks, ends as an empty list.
            // Callers cannot tell a failure from an account with no movements.
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ObtenerMovCtasAsync");
                    return new List<MovimientoCtaCte>();
                }


                // When the logged-in user has an account of its own, that number replaces numCta.
                // Whatever account the request asked for is ignored.
                int? idCliente = _alcanceCuentaService.CuentaPropia();
                if (idCliente != null) {
                    numCta = (int)idCliente;

                }
                // Zero or a negative numCta means "all movements"; only a positive one triggers
                // the per-account access check.
                bool fueFiltrado = numCta > 0;

                // Si tiene numCta lo filtro, si no, dejo todos
                if (fueFiltrado && !await _alcanceCuentaService.PuedeVerCuentaAsync(numCta))
                {
                    // Being denied returns the same empty list as an account without movements.
                    return new List<MovimientoCtaCte>();
                }


                using var db = _sabioDbContextFactory.CreateDbContext(alias);


                // Filtering by the date range, type and flags in filtros is done by the ledger
                // service, using this call's context.
                var movimientos = await _cuentasCorrientesService.ObtenerMovimientosAsync(db, filtros, numCta);

                short? vendido = _alcanceCuentaService.VendedorLogueado();

                // Only for unfiltered requests made by a seller: movements are cut down to those
                // of accounts assigned to that seller. For example, seller 7 with clients 10 and
                // 12 keeps only movements whose Cuenta is 10 or 12. A filtered request already
                // passed the access check, so it is not narrowed again.
                if (numCta <= 0 && vendido != null) {
                    
                // Reads only the Numint of the seller's accounts, without tracking, to build the
                // allowed set.
                List<int> cuentaIdsClientesPropios = await db.Cuentas
                    .AsNoTracking()
                    .Where(c => c.Vended == vendido)
                    .Select(c => c.Numint)
                    .ToListAsync();

                // The set makes each membership check constant-time while the whole movement list
                // is filtered.
                var set = cuentaIdsClientesPropios.ToHashSet();
                movimientos = movimientos.Where(m => set.Contains(m.Cuenta)).ToList();
                }

                return movimientos;

            }
            catch (Exception ex)
            {
                // Logs and hides the exception; the caller always gets a list, never an error.
                Comunes.MyLogger.logger.Error("Error al obtener movimientos de cuenta corriente: " + ex.Message, ex);
                return new List<MovimientoCtaCte>();
            }
        }

        /// <summary>
        /// Obtiene todas las cuentas de un tipo específico.
        /// USA CACHE para optimizar performance.
        /// Dinámico basado en el tipo de usuario del token JWT.
        /// </summary>
        /// <param name="tipcue">Tipo de cuenta: 1=Cliente, 2=Proveedor, 3=Banco, 4=Tarjeta, 5=Cheque, 6=Caja</param>
        /// <returns>Lista de cuentas del tipo especificado con su información completa</returns>
        public async Task<List<CuentaClienteDTO>> ObtenerCuentasPorTipoAsync(short tipcue)
        {
            try
            {
                // Extraer alias, IdTipoUsuario e IdPersona del JWT
                var alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                // The type and id claims are read raw. How they are compared depends on the user
                // type, further below.
                var tipoUsuarioClaim = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;

                // Without a company or user type there is nothing to scope by, so an empty list is
                // returned and nothing is cached.
                if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(tipoUsuarioClaim))
                {
                    Comunes.MyLogger.logger.Error("No se pudo identificar la empresa o tipo de usuario en ObtenerCuentasPorTipoAsync");
                    return new List<CuentaClienteDTO>();
                }

                // A non-numeric type claim throws here and ends in the catch as an empty list.
                int tipoUsuario = int.Parse(tipoUsuarioClaim);
                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);

                // Disabled accounts are shown unless the "MUE-INHABI" parameter exists and its
                // Boole1 is false. A missing parameter or a null Boole1 both mean "show".
                bool mostrarInhabili = !parametros.TryGetValue("MUE-INHABI", out var inhabiliParam)
                    || (inhabiliParam.Boole1 ?? true);

                // Generar cache key dinámica basada en alias, tipcue, tipoUsuario y userId
                string filtroHabilitado = mostrarInhabili ? "all" : "hab";
                // The blocked type goes into the cache key through tagBloqueo. A change to that
                // parameter therefore reads a different entry instead of reusing lists flagged
                // under the old setting.
                short tipoBloqueadoPedidos = CuentasPedidosBloqueoHelper.ObtenerTipoBloqueado(parametros);
                string tagBloqueo = tipoBloqueadoPedidos > 0
                    ? $"tb{tipoBloqueadoPedidos}"
                    : "tb0";

                // Admin and Tecnico users of one company share a single entry per type, filter and
                // tag. Every other user gets an entry of their own, holding the user type and id.
                // For a seller with id 7 asking for type 1 with disabled accounts hidden and no
                // blocked type, the key ends in "acme:tipcue:1:2:7:hab:tb0", where "acme" stands
                // for the lowercased alias.
                string cacheKey = (tipoUsuario == (int)EnumAppConstants.TipoUsuarios.Admin
                    || tipoUsuario == (int)EnumAppConstants.TipoUsuarios.Tecnico)
                    ? $"{CACHE_PREFIX_CLIENTES}{alias}:tipcue:{tipcue}:{filtroHabilitado}:{tagBloqueo}"
                    : $"{CACHE_PREFIX_CLIENTES}{alias}:tipcue:{tipcue}:{tipoUsuarioClaim}:{userIdClaim ?? "all"}:{filtroHabilitado}:{tagBloqueo}";

                // Intentar obtener de cache
                var resultadoEnCache = await _cacheService.GetAsync<List<CuentaClienteDTO>>(cacheKey);
                // A cached list is returned as stored, with the names and blocked-order flags it
                // had when it was saved.
                if (resultadoEnCache != null)
                {
                    return resultadoEnCache;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // A delegate, so each branch starts from a fresh query. Rows with any Fecbaj are
                // excluded. When disabled accounts are hidden, only Habili false is dropped; a
                // null Habili is kept.
                Func<IQueryable<CuentasModel>> buildQuery = () => db.Cuentas
                    .AsNoTracking()
                    .Where(c => c.Tipo == tipcue
                        && c.Fecbaj == null
                        && (mostrarInhabili || c.Habili != false));

                // Filtrado dinámico según tipo de usuario
                List<CuentasModel> cuentasModel;

                // Tipo 0 = Admin/ADMV, Tipo 3 = Técnico: Si es admin o técnico, ver todos los clientes sin filtro
                if (tipoUsuario == 0 || tipoUsuario == (int)EnumAppConstants.TipoUsuarios.Tecnico)
                {
                    // No scoping, only ordered by name. Note that the check here uses the literal
                    // 0, while the cache key above uses the Admin enum value.
                    cuentasModel = await buildQuery()
                        .OrderBy(c => c.Nombre)
                        .ToListAsync();
                }
                // Tipo 1 = Cliente: Ver solo su propia cuenta
                else if (tipoUsuario == (int)EnumAppConstants.TipoUsuarios.Cliente)
                {
                    // A client sees at most one row, its own Numint. A missing or non-numeric id
                    // gives an empty list.
                    if (!string.IsNullOrEmpty(userIdClaim) && int.TryParse(userIdClaim, out int userId))
                    {
                        var clienteActual = await buildQuery()
                            .Where(c => c.Numint == userId)
                            .FirstOrDefaultAsync();

                        // The single row is wrapped in a list so every branch feeds the same
                        // mapping step.
                        cuentasModel = clienteActual != null
                            ? new List<CuentasModel> { clienteActual }
                            : new List<CuentasModel>();
                    }
                    else
                    {
                        cuentasModel = new List<CuentasModel>();
                    }
                }
                // Tipo 2 = VD (Vendedor): Ver solo sus clientes asignados
                // Si no tiene clientes asignados, retorna lista vacía
                else if (tipoUsuario == (int)EnumAppConstants.TipoUsuarios.Vendedor)
                {
                    // The seller id is parsed as short to compare with Vended. An id above 32767
                    // fails the parse and yields an empty list.
                    if (!string.IsNullOrEmpty(userIdClaim) && short.TryParse(userIdClaim, out short vendedorId))
                    {
                        // Ordered by name like the admin branch, so cached lists keep the same
                        // order.
                        cuentasModel = await buildQuery()
                            .Where(c => c.Vended == vendedorId)
                            .OrderBy(c => c.Nombre)
                            .ToListAsync();
                    }
                    else
                    {
                        // Sin userId válido, retorna lista vacía (seguridad)
                        cuentasModel = new List<CuentasModel>();
                    }
                }
                // Tipo no reconocido: Retorna lista vacía por seguridad
                else
                {
                    // Any other user type gets nothing, and since the list is empty it is not
                    // cached either.
                    cuentasModel = new List<CuentasModel>();
                }

                // Mapear a DTOs dinámicamente
                var result = cuentasModel
                    .Select(MapCuentasModelToCuentaClienteDTO)
                    .ToList();

                // Completar nombres de Zona, Activi, Locali, Vended, Bonifi
                await CompletarNombresAsync(db, result);
                // Runs after the names are filled. It only touches accounts whose TIPO equals the
                // configured blocked type, and changes the DTOs in place before caching.
                AplicarFlagsPedidosBloqueados(result, tipoBloqueadoPedidos, CuentasPedidosBloqueoHelper.ObtenerMensajeBloqueo(parametros));

                // Guardar en cache (solo si hay datos)
                if (result.Count > 0)
                {
                    // Empty results are never cached, so a user with no accounts queries the
                    // database on every call.
                    await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_CLIENTES);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the caller gets an empty
                // list.
                Comunes.MyLogger.logger.Error($"Error al obtener cuentas por tipo: {ex.Message}");
                return new List<CuentaClienteDTO>();
            }
        }

        /// <summary>
        /// Obtiene un cliente específico por su ID (Numint).
        /// Dinámico basado en el tipo de usuario del token JWT.
        /// </summary>
        /// <param name="id">ID del cliente (Numint)</param>
        /// <returns>Cliente encontrado o null si no existe</returns>
        public async Task<CuentaClienteDTO?> ObtenerClienteByIdAsync(int id)
        {
            // Any exception, including a non-numeric type claim inside TienePermisoSobreCliente,
            // ends as null. That is the same result as "not found" or "not allowed".
            try
            {
                // Extraer alias, IdTipoUsuario e IdPersona del JWT
                var alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var tipoUsuarioClaim = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;

                if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(tipoUsuarioClaim))
                {
                    Comunes.MyLogger.logger.Error("No se pudo identificar la empresa o tipo de usuario en ObtenerClienteByIdAsync");
                    return null;
                }

                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                short tipoBloqueadoPedidos = CuentasPedidosBloqueoHelper.ObtenerTipoBloqueado(parametros);
                string tagBloqueo = tipoBloqueadoPedidos > 0
                    ? $"tb{tipoBloqueadoPedidos}"
                    : "tb0";

                // This key holds neither the user type nor the user id. One cached client is
                // shared by every user of the company, which is why permission is checked again on
                // each hit.
                string cacheKey = $"{CACHE_PREFIX_CLIENTES}byid:{alias}:{id}:{tagBloqueo}";
                var cliente = await _cacheService.GetAsync<CuentaClienteDTO>(cacheKey);
                if (cliente != null)
                {
                    // A cache hit still has to pass the caller's own permission check before it is
                    // returned.
                    if (!TienePermisoSobreCliente(cliente, tipoUsuarioClaim!, userIdClaim))
                    {
                        return null;
                    }

                    return cliente;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Buscar el cliente raíz
                var cuentaRaiz = await db.Cuentas
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Numint == id);

                // A missing account returns null without caching anything.
                if (cuentaRaiz == null)
                    return null;

                // Unlike the list path, no descriptive names are filled in here, so the
                // description fields stay as the mapping left them.
                cliente = MapCuentasModelToCuentaClienteDTO(cuentaRaiz);
                // The flag is applied through a one-item array because
                // AplicarFlagsPedidosBloqueados changes the DTOs it is given in place.
                AplicarFlagsPedidosBloqueados(
                    new[] { cliente },
                    tipoBloqueadoPedidos,
                    CuentasPedidosBloqueoHelper.ObtenerMensajeBloqueo(parametros));

                // The check comes before caching, so a denied lookup stores nothing. The next
                // permitted caller reads from the database and caches the client.
                if (!TienePermisoSobreCliente(cliente, tipoUsuarioClaim, userIdClaim))
                {
                    return null;
                }

                // Caches the permission-neutral DTO for five minutes under the shared per-id key.
                await _cacheService.SetAsync(cacheKey, cliente, CACHE_EXPIRATION_CLIENTES);
                return cliente;
            }
            catch (Exception ex)
            {
                // Logs only the message and returns null, as for a missing account.
                Comunes.MyLogger.logger.Error($"Error al obtener el cliente {id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Texto de la bonificación que se muestra en la cuenta: su descripción sin espacios de más.
        /// </summary>
        private static string ExtractBonificacionDescrip(string? descrip) => (descrip ?? string.Empty).Trim();

        /// <summary>
        /// Completa los nombres de Zona, Actividad, Localidad, Vendedor y Bonificación en las cuentas
        /// </summary>
        private static async Task CompletarNombresAsync(SabioDbContext.SabioDbContext db, List<CuentaClienteDTO> cuentas)
        {
            // An empty list returns before any reference query is run.
            if (cuentas.Count == 0)
                return;

            // Obtener IDs únicos
            var zonaIds = cuentas.Where(c => c.ZONA.HasValue).Select(c => c.ZONA.Value).Distinct().ToList();
            // Distinct ids let each reference table be read in one IN query. Vended and Bonifi are
            // cast to int so they match the int dictionary keys used below.
            var activiIds = cuentas.Where(c => c.ACTIVI.HasValue).Select(c => c.ACTIVI.Value).Distinct().ToList();
            var locaIds = cuentas.Where(c => c.LOCALI.HasValue).Select(c => c.LOCALI.Value).Distinct().ToList();
            var vendedorIds = cuentas.Where(c => c.VENDED.HasValue).Select(c => (int)c.VENDED.Value).Distinct().ToList();
            var bonificaIds = cuentas.Where(c => c.BONIFI.HasValue).Select(c => (int)c.BONIFI.Value).Distinct().ToList();

            // Consultar nombres desde tablas de referencia
            var zonas = zonaIds.Any()
                ? await db.Zonas.Where(z => zonaIds.Contains(z.Numero))
                    .Select(z => new { z.Numero, Descrip = z.Nombre ?? string.Empty })
                    .ToDictionaryAsync(z => (int)z.Numero, x => x.Descrip)
                : new Dictionary<int, string>();

            // Keyed by the activity number cast to int, so it can be looked up with the account's
            // ACTIVI value.
            var actividades = activiIds.Any()
                ? await db.Actividades.Where(a => activiIds.Contains(a.Numero))
                    .Select(a => new { a.Numero, Descrip = a.Nombre ?? string.Empty })
                    .ToDictionaryAsync(a => (int)a.Numero, x => x.Descrip)
                : new Dictionary<int, string>();

            // Only localities used by the accounts are loaded here, for LOCALIDESCRIP.
            var localidades = locaIds.Any()
                ? await db.Localidades.Where(l => locaIds.Contains(l.Numero))
                    .Select(l => new { l.Numero, Descrip = l.Nombre ?? string.Empty })
                    .ToDictionaryAsync(l => l.Numero, x => x.Descrip)
                : new Dictionary<int, string>();

            // Obtener nombres de Vendedores
            var vendedores = vendedorIds.Any()
                ? await db.Cuentas.Where(c => vendedorIds.Contains(c.Numint))
                    .Select(c => new { c.Numint, Nombre = c.Nombre ?? string.Empty })
                    .ToDictionaryAsync(c => c.Numint, x => x.Nombre)
                : new Dictionary<int, string>();

            // Obtener nombres de Bonificaciones
            var bonificaciones = bonificaIds.Any()
                ? await db.BonifiDescu.Where(c => bonificaIds.Contains(c.NUMINT))
                    .Select(c => new { c.NUMINT, c.DESCRIP })
                    .ToDictionaryAsync(c => c.NUMINT, x => x.DESCRIP)
                : new Dictionary<int, string>();

            // Completar las propiedades en las cuentas
            foreach (var cuenta in cuentas)
            {
                // An id with no matching row leaves the description as the mapping left it.
                if (cuenta.ZONA.HasValue && zonas.TryGetValue(cuenta.ZONA.Value, out var zonaNombre))
                    cuenta.ZONADESCRIP = zonaNombre;

                if (cuenta.ACTIVI.HasValue && actividades.TryGetValue(cuenta.ACTIVI.Value, out var activiNombre))
                    cuenta.ACTIVIDESCRIP = activiNombre;

                // Sets the locality name from the batch loaded above.
                if (cuenta.LOCALI is int locaId && 
                    localidades.TryGetValue(locaId, out var locaNombre))
                    cuenta.LOCALIDESCRIP = locaNombre;

                // Then the account's locality is read again to take the zone name from the
                // locality's own Zona. That replaces the name taken from the account's ZONA, but
                // only when that zone is among those loaded from the accounts. For example, an
                // account with ZONA 3 and a locality in zone 5 shows zone 5's name if some account
                // has ZONA 5, and otherwise keeps zone 3's name.
                if (cuenta.LOCALI is int locaId2)
                {
                    // One query per account that has a locality, inside the loop, separate from
                    // the batch lookup above.
                    var localidad = await db.Localidades.FirstOrDefaultAsync(l => l.Numero == locaId2);
                    if (localidad?.Zona != null && zonas.TryGetValue(localidad.Zona.Value, out var zonaDescrip))
                        cuenta.ZONADESCRIP = zonaDescrip;
                }

                // Seller names come from the Cuentas table, found by matching Vended against
                // Numint.
                if (cuenta.VENDED.HasValue && vendedores.TryGetValue((int)cuenta.VENDED.Value, out var vendedorNombre))
                    cuenta.VENDEDESCRIP = vendedorNombre;

                // The bonus text is trimmed before it is stored, and an id without a row leaves
                // BONIFIDESCRIP unset.
                if (cuenta.BONIFI.HasValue && bonificaciones.TryGetValue((int)cuenta.BONIFI.Value, out var bonificaNombre))
                    cuenta.BONIFIDESCRIP = ExtractBonificacionDescrip(bonificaNombre);
            }
        }
    }
}
