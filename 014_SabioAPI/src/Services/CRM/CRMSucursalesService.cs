/*
 * Reads and updates CRM branch rows in a per-user database that is chosen by an alias read from
 * the current HTTP user. Without an alias, the read methods return an empty list and the update
 * returns false. Read methods map rows through ADto and then call CompletarEstadisticasAsync,
 * which fills equipment statistics into those same DTO objects. ObtenerDelPlanEnOtrasCuentasAsync
 * matches branch names from an account's active plan lines against branches of other accounts that
 * have no active plan lines. Each public method logs and rethrows any exception.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.Tools;
using System.Linq.Expressions;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public class CRMSucursalesService : ICRMSucursalesService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMSucursalesService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task<List<SucursalDTO>> ObtenerPorCuentaAsync(int cuenta)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<SucursalDTO>();
                }

                // A new context is created for each call and disposed when the method returns, so
                // no tracked state survives between calls.
                using var context = _dbContextFactory.CreateDbContext(alias);

                // Las consultaas sólo leen
                var lista = await context.Crm_Sucursales.AsNoTracking()
                    .Where(s => s.Cuenta == cuenta)
                    .OrderBy(s => s.Numero)
                    .ToListAsync();

                var sucursales = lista.Select(ADto).ToList();

                // Statistics are written into the DTOs in the list, so the same list is returned
                // with those fields filled where equipment rows exist.
                await CompletarEstadisticasAsync(context, sucursales);

                return sucursales;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener sucursales por cuenta: {Cuenta}", cuenta);
                throw;
            }
        }

        public async Task<List<SucursalDTO>> ObtenerDelPlanEnOtrasCuentasAsync(int cuenta)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<SucursalDTO>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);

                // ---- 1. Conceptos vigentes del plan de la cuenta ------
                var planes = await context.Detplanesfac.AsNoTracking()
                    .Where(d => d.Ctacte == cuenta
                             && (d.Parado == null || d.Parado == 0))
                    .Select(d => new { d.Codart, d.Concep })
                    .ToListAsync();

                // ---- 2. Sucursales propias de la cuenta ---------------
                var propias = await context.Crm_Sucursales.AsNoTracking()
                    .Where(s => s.Cuenta == cuenta)
                    .Select(s => new { s.Cuenta, s.Numero, s.Nombre })
                    .ToListAsync();

                // Own names are normalized the same way as the plan names, so the substring test
                // below compares like with like; for example, if own names normalize to "centro
                // norte", the sought name "norte" is dropped.
                var nombresPropios = propias
                    .Select(s => PlanSucursal.Normalizar(s.Nombre))
                    .ToList();

                // Los nombres contenidos en el de alguna sucursal propia
                // se omiten
                var buscados = planes
                    .Where(l => PlanSucursal.EsSucursal(l.Codart))
                    .Select(l => PlanSucursal.Normalizar(
                        PlanSucursal.NombreDe(l.Concep, l.Codart)))
                    .Where(n => n.Length > 0
                             && !nombresPropios.Any(p => p.Contains(n)))
                    .ToHashSet();

                // Returning here skips the join over every other account when no plan name is left
                // to look for.
                if (buscados.Count == 0)
                {
                    return new List<SucursalDTO>();
                }

                // ---- 3. Sucursales de otras cuentas sin plan vigente --
                var nombresPorCuenta = await context.Crm_Sucursales.AsNoTracking()
                    .Join(context.Cuentas.AsNoTracking(),
                        s => s.Cuenta, c => c.Numint,
                        (s, c) => new { s, c })
                    .Where(x => x.s.Cuenta != cuenta
                             && !context.Detplanesfac.Any(d =>
                                d.Ctacte == x.s.Cuenta
                                && (d.Parado == null || d.Parado == 0)))
                    .Select(x => new { Sucursal = x.s, x.c.Nombre, x.c.Cuit })
                    .ToListAsync();

                // Only branches that belong to other accounts are added here; each one also gets
                // its company name and tax number from the joined account row.
                var resultado = new List<SucursalDTO>();

                // Se toman las sucursales cuyo nombre coincide con un único
                // concepto buscado y que no figuran ya en la respuesta
                var encolados = propias.Select(s => (s.Cuenta, s.Numero)).ToHashSet();
                // Grouping by normalized name spans all other accounts at once. A name carried by
                // two or more branches is dropped entirely, so two branches named "sur" in
                // different accounts give no result, because the owner would be ambiguous.
                foreach (var grupo in nombresPorCuenta
                    .GroupBy(x => PlanSucursal.Normalizar(x.Sucursal.Nombre))
                    .Where(g => buscados.Contains(g.Key)
                             && g.Count() == 1))
                {
                    // The Count() == 1 filter leaves exactly one element in the group.
                    var e = grupo.Single();
                    // Add returns false for an account and number pair already taken, so a branch
                    // that is one of the account's own branches, or one already added, is skipped.
                    if (encolados.Add((e.Sucursal.Cuenta, e.Sucursal.Numero)))
                    {
                        var encontrado = ADto(e.Sucursal);
                        // RazonSocial and Cuit are filled only for these results;
                        // ObtenerPorCuentaAsync leaves them unset.
                        encontrado.RazonSocial = e.Nombre;
                        encontrado.Cuit = e.Cuit;
                        resultado.Add(encontrado);
                    }
                }

                await CompletarEstadisticasAsync(context, resultado);

                // Sorting is by branch number alone, so branches with the same number from
                // different accounts keep the order in which they were added.
                return resultado.OrderBy(s => s.Numero).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener las sucursales del plan en otras cuentas: {Cuenta}", cuenta);
                throw;
            }
        }

        /// <summary>
        /// Estado is inverted: a stored 1 gives false, and any other value, 0 included, gives true.
        /// Test is true only for a stored 1. Null coordinates become 0, and UltFec is always left
        /// null.
        /// </summary>
        private static SucursalDTO ADto(Crm_SucursalesModel s) => new SucursalDTO
        {
            Numero = s.Numero,
            Cuenta = s.Cuenta,
            Nombre = s.Nombre,
            Estado = s.Estado != 1,
            Test = s.Test == 1,
            Base = s.Base,
            Lastip = s.Lastip,
            Latitud = s.Latitud ?? 0,
            Longitud = s.Longitud ?? 0,
            UltFec = null
        };

        /// <summary>
        /// Runs one grouped query for every account in the list, counting only equipment with
        /// Interno == 0, and keyed by account and branch number.
        /// </summary>
        private static async Task CompletarEstadisticasAsync(SabioDbContext.SabioDbContext context, List<SucursalDTO> sucursales)
        {
            // An empty list returns before any query, so an empty Contains filter is never sent to
            // the database.
            if (sucursales.Count == 0) return;

            var cuentas = sucursales
                .Select(s => s.Cuenta)
                .Distinct()
                .ToList();

            // The filter is by account only, so groups for branches of those accounts that are not
            // in the list are fetched too; they simply find no match below.
            var estadisticas = await context.V_Crm_Equipos.AsNoTracking()
                .Where(e => cuentas.Contains(e.Numint) && e.Interno == 0)
                .GroupBy(e => new { e.Numint, e.Nrosuc })
                .Select(g => new
                {
                    Cuenta = g.Key.Numint,
                    Sucursal = g.Key.Nrosuc,
                    MinVer = g.Min(e => e.Ultver),
                    MaxVer = g.Max(e => e.Ultver),
                    AccSem = g.Sum(e => (int?)e.Cant7) ?? 0,
                    AccMes = g.Sum(e => (int?)e.Cant30) ?? 0,
                    CantEquip = g.Select(e => e.Id_Equipo).Distinct().Count()
                })
                .ToListAsync();

            foreach (var sucursal in sucursales)
            {
                // Each branch is a linear search over the grouped results. A branch with no
                // equipment rows keeps the DTO defaults for these fields.
                var match = estadisticas
                    .FirstOrDefault(e =>
                        e.Cuenta == sucursal.Cuenta &&
                        e.Sucursal == sucursal.Numero);

                if (match != null)
                {
                    // When the minimum or maximum version is null, the string stays null instead
                    // of becoming empty.
                    sucursal.MinVer = match.MinVer?.ToString();
                    sucursal.MaxVer = match.MaxVer?.ToString();
                    sucursal.AccSem = match.AccSem;
                    sucursal.AccMes = match.AccMes;
                    sucursal.CantEquip = match.CantEquip;
                }
            }
        }

        /// <summary>
        /// Returns false when there is no alias, when the branch is not found, or when saving
        /// writes no rows; database errors are logged and rethrown.
        /// </summary>
        public async Task<bool> ModificarAsync(ModificarSucursalRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();

                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);

                // The query is tracked (no AsNoTracking), so the flag changes below are picked up
                // by SaveChangesAsync.
                var sucursal = await context.Crm_Sucursales
                    .FirstOrDefaultAsync(s => s.Numero == dto.Numero && s.Cuenta == dto.Cuenta);

                if (sucursal == null)
                {
                    MyLogger.logger.Warning("Sucursal no encontrada: Numero={Numero}, Cuenta={Cuenta}", dto.Numero, dto.Cuenta);
                    return false;
                }

                if (dto.Test.HasValue)
                {
                    // A null Test leaves the stored value unchanged; otherwise true is stored as 1
                    // and false as 0.
                    sucursal.Test = (short)(dto.Test.Value ? 1 : 0);
                }

                if (dto.Estado.HasValue)
                {
                    // Estado is stored inverted, to mirror ADto: true (active) is stored as 0 and
                    // false as 1.
                    sucursal.Estado = (short)(!dto.Estado.Value ? 1 : 0);
                }

                // If neither flag is sent, or both already hold the sent values, no property is
                // marked as changed, 0 rows are written, and the method returns false even though
                // the branch exists.
                var rowsAffected = await context.SaveChangesAsync();
                if (rowsAffected > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar sucursal: Numero={Numero}, Cuenta={Cuenta}", dto.Numero, dto.Cuenta);
                throw;
            }
        }
    }
}
