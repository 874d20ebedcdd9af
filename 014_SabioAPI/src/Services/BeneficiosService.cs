/*
 * Reads and writes per-account benefit values keyed either by brand (Marca) or by category
 * (Rubro), in a database chosen per request. Each public method first reads the current user's
 * "Alias" claim through TryGetAlias. It then opens a new context from the factory for that alias,
 * runs one query or one save, and disposes the context. The only state shared between calls is the
 * two injected dependencies. Callers never see an exception: a missing alias or any error is
 * logged and becomes an empty list or false.
 */
using System.Collections.Generic;
using System;
using Microsoft.EntityFrameworkCore;
using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Claims;


namespace SabioAPI.Services
{
    public class BeneficiosService : IBeneficiosService
    {
        /// <summary>
        /// Used only to reach the user of the request being served; it is read again on every call,
        /// not cached.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Builds a separate context per alias, so every operation runs against the database that
        /// alias maps to.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public BeneficiosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        // Extrae el alias del JWT una sola vez por método público.
        private string TryGetAlias()
        {
            HttpContext httpContext = _contextAccessor.HttpContext;
            // Outside a request there is no HttpContext, and the method returns null; callers
            // treat that the same as a missing claim.
            if (httpContext == null)
            {
                return null;
            }

            ClaimsPrincipal actualUser = httpContext.User;
            if (actualUser == null)
            {
                return null;
            }

            // Only the first claim whose type is exactly "Alias" counts. Its value is lowercased
            // with the invariant culture, so "Demo" and "DEMO" open the same context. An empty
            // value comes back as "", which callers reject through IsNullOrEmpty just like null.
            Claim aliasClaim = actualUser.Claims.FirstOrDefault(c => c.Type == "Alias");
            return aliasClaim?.Value?.ToLowerInvariant();
        }

        public async Task<List<BeneficioXMarcaModel>> ObtenerBeneficiosXMarcaAsync(int cuenta)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("ObtenerBeneficiosXMarcaAsync: no se pudo obtener el alias del JWT.");
                    return new List<BeneficioXMarcaModel>();
                }

                // The context is disposed when the using block ends, so the query has to be
                // materialized with ToListAsync inside it.
                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Both joins are inner joins. A benefit row survives only if its brand exists
                    // in Marca and its account exists in Cuentas. The second join returns b
                    // unchanged, so it only filters. Rows with a null Benefi fail the < 100 test
                    // and are dropped. Example for account 5 with rows (marca 3, 10), (marca 7,
                    // 100) and (marca 9 missing from Marca): only marca 3 is returned. A Numero
                    // repeated in Marca would repeat the row.
                    var beneficios = await db.Beneficio_X_Marca
                        .Where(x => x.Cuenta == cuenta && x.Benefi < 100)
                        .Join(
                            db.Marca,
                            bm => bm.Marca,
                            m => m.Numero,
                            (bm, m) => new BeneficioXMarcaModel
                            {
                                MARCA = bm.Marca,
                                NOMMAR = m.Nombre,
                                CUENTA = bm.Cuenta,
                                BENEFI = bm.Benefi ?? 0
                            }
                        )
                        .Join(
                            db.Cuentas,
                            b => b.CUENTA,
                            c => c.Numint,
                            (b, c) => b
                        )
                        .OrderBy(x => x.MARCA)
                        .ToListAsync();

                    return beneficios;
                }
            }
            catch (Exception ex)
            {
                // An empty list looks the same whether there was no data or an error, so the log
                // is the only trace of a failure.
                MyLogger.logger.Error(ex, "Error al obtener beneficios por marca y cuenta");
                return new List<BeneficioXMarcaModel>();
            }
        }

        public async Task<bool> AgregarBeneficioXMarcaAsync(BeneficioXMarcaModel beneficio)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("AgregarBeneficioXMarcaAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Maps the API model onto the entity field by field. The new row is tracked as
                    // Added and is written only by SaveChangesAsync.
                    var nuevo = new SabioDbContext.Beneficio_X_MarcaModel
                    {
                        Marca = beneficio.MARCA,
                        Cuenta = beneficio.CUENTA,
                        Benefi = beneficio.BENEFI
                    };

                    db.Beneficio_X_Marca.Add(nuevo);
                    // SaveChangesAsync returns the number of rows written, so a single insert
                    // gives 1 and true. A database error on insert throws, and the catch turns it
                    // into false.
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al agregar beneficio por marca");
                return false;
            }
        }

        public async Task<bool> ModificarBeneficioXMarcaAsync(BeneficioXMarcaModel beneficio)
        {
            try
            {
                // This check runs before the alias is read, so a negative value is rejected
                // without opening a context.
                if (beneficio.BENEFI < 0)
                {
                    MyLogger.logger.Error("El valor de BENEFI debe ser igual o mayor a 0.");
                    return false;
                }

                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("ModificarBeneficioXMarcaAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // The entity comes back tracked, so assigning Benefi below is enough for
                    // SaveChangesAsync to issue an update. If several rows share the same brand
                    // and account, only the first one is changed.
                    SabioDbContext.Beneficio_X_MarcaModel registro = await db.Beneficio_X_Marca
                        .FirstOrDefaultAsync(x => x.Marca == beneficio.MARCA && x.Cuenta == beneficio.CUENTA);

                    // A missing row returns false, the same value as a failure, so callers cannot
                    // tell the two cases apart.
                    if (registro == null)
                        return false;

                    registro.Benefi = beneficio.BENEFI;
                    // Change tracking compares the new value with the one loaded. Writing the
                    // value already stored marks nothing as modified, so SaveChangesAsync returns
                    // 0 and the method reports false even though the row exists.
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar beneficio por marca");
                return false;
            }
        }

        public async Task<bool> EliminarBeneficioXMarcaAsync(int idMarca, int cuenta)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("EliminarBeneficioXMarcaAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    SabioDbContext.Beneficio_X_MarcaModel registro = await db.Beneficio_X_Marca
                        .FirstOrDefaultAsync(x => x.Marca == idMarca && x.Cuenta == cuenta);

                    if (registro == null)
                        return false;

                    // Remove only marks the entity as Deleted. The DELETE is sent by
                    // SaveChangesAsync, and true means one row was removed.
                    db.Beneficio_X_Marca.Remove(registro);
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar beneficio por marca");
                return false;
            }
        }

        public async Task<List<BeneficioXRubroModel>> ObtenerBeneficiosXRubroAsync(int cuenta)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("ObtenerBeneficiosXRubroAsync: no se pudo obtener el alias del JWT.");
                    return new List<BeneficioXRubroModel>();
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Same shape as the brand query, with Rubros_Art in place of Marca. Only
                    // benefits below 100 whose category and account both exist are returned,
                    // ordered by RUBRO.
                    var beneficios = await db.Beneficio_X_Rubro
                        .Where(x => x.Cuenta == cuenta && x.Benefi < 100)
                        .Join(
                            db.Rubros_Art,
                            bm => bm.Rubro,
                            m => m.Numero,
                            (bm, m) => new BeneficioXRubroModel
                            {
                                RUBRO = bm.Rubro,
                                NOMRUBRO = m.Nombre,
                                CUENTA = bm.Cuenta,
                                BENEFI = bm.Benefi ?? 0
                            }
                        )
                        .Join(
                            db.Cuentas,
                            b => b.CUENTA,
                            c => c.Numint,
                            (b, c) => b
                        )
                        .OrderBy(x => x.RUBRO)
                        .ToListAsync();

                    return beneficios;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener beneficios por rubro y cuenta");
                return new List<BeneficioXRubroModel>();
            }
        }

        /// <summary>
        /// The arguments come in account-then-category order, the reverse of
        /// EliminarBeneficioXMarcaAsync, so positional calls must follow it.
        /// </summary>
        public async Task<bool> EliminarBeneficioXRubroAsync(int cuenta, int idRubro)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("EliminarBeneficioXRubroAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // idRubro is cast to short without an overflow check. A value outside the
                    // short range wraps around, for example 70000 becomes 4464, and is then
                    // compared with that number.
                    SabioDbContext.Beneficio_X_RubroModel registro = await db.Beneficio_X_Rubro
                        .FirstOrDefaultAsync(x => x.Rubro == (short)idRubro && x.Cuenta == cuenta);

                    if (registro == null)
                        return false;

                    db.Beneficio_X_Rubro.Remove(registro);
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar beneficio por rubro");
                return false;
            }
        }

        public async Task<bool> AgregarBeneficioXRubroAsync(BeneficioXRubroModel beneficio)
        {
            try
            {
                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("AgregarBeneficioXRubroAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // The entity is built field by field from the request model. Unlike
                    // ModificarBeneficioXRubroAsync, BENEFI is stored without a sign check.
                    var nuevo = new SabioDbContext.Beneficio_X_RubroModel
                    {
                        Rubro = beneficio.RUBRO,
                        Cuenta = beneficio.CUENTA,
                        Benefi = beneficio.BENEFI
                    };

                    db.Beneficio_X_Rubro.Add(nuevo);
                    // Returns true when the insert wrote at least one row. Any database error is
                    // caught below and reported as false.
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al agregar beneficio por rubro");
                return false;
            }
        }

        public async Task<bool> ModificarBeneficioXRubroAsync(BeneficioXRubroModel beneficio)
        {
            try
            {
                // A negative value is rejected before the alias or the database is touched. Zero
                // is accepted.
                if (beneficio.BENEFI < 0)
                {
                    MyLogger.logger.Error("El valor de BENEFI debe ser igual o mayor a 0.");
                    return false;
                }

                string alias = TryGetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("ModificarBeneficioXRubroAsync: no se pudo obtener el alias del JWT.");
                    return false;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // The first tracked row matching both category and account is loaded. With no
                    // match the method returns false without saving.
                    SabioDbContext.Beneficio_X_RubroModel registro = await db.Beneficio_X_Rubro
                        .FirstOrDefaultAsync(x => x.Rubro == beneficio.RUBRO && x.Cuenta == beneficio.CUENTA);

                    if (registro == null)
                        return false;

                    registro.Benefi = beneficio.BENEFI;
                    // Writing the value already stored changes nothing, so 0 rows are saved and
                    // the result is false.
                    int rows = await db.SaveChangesAsync();
                    return rows > 0;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace, and callers only receive false.
                MyLogger.logger.Error(ex, "Error al modificar beneficio por rubro");
                return false;
            }
        }
    }
}
