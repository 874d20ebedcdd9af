/*
 * Builds the option lists and flags for the cash-register (caja) screen of the current company.
 * ObtenerLookupsAsync resolves the company alias and loads the user's supervisor status and
 * permission map. It takes a per-company catalog from the cache, which CargarCatalogoFiltrosAsync
 * fills on a miss, and narrows the cajas in it by CAJA_nnnnn permissions. It then reads open
 * shifts from the database and derives several open-caja lists from that single read. Finally it
 * reads the CONTCAJABI-style and CONTAPRESU parameters to set change-control, transfer and budget
 * flags.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Listas de la forma Caja (catálogo cacheado por empresa), cajas visibles según CAJA_nnnnn,
        /// turnos abiertos y los parámetros CONTCAJABI / CONTAPRESU.
        /// </summary>
        public async Task<CajasLookupsDTO> ObtenerLookupsAsync()
        {
            var response = new CajasLookupsDTO();
            string alias = GetAlias();
            // Without an alias no database context can be chosen, so the method returns an
            // unauthorized error before doing any other work.
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                // The context is tied to this company alias and is disposed when the try block
                // ends.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                bool esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
                Dictionary<string, bool> permisos = await _sistemaConfigService.GetPermisosUsuarioAsync(alias);
                var usuario = GetUsuarioInterno();
                response.UsuarioActual = usuario;
                // The key uses the lowercased alias, so "EMP" and "emp" share one entry. The
                // factory, which uses this request's context, runs only when the entry is missing.
                CajasCatalogoCache catalogo = await _cacheService.GetOrCreateAsync(
                    "cajas_catalogo_" + alias.ToLowerInvariant(), () => CargarCatalogoFiltrosAsync(db), CatalogoCache);

                // Supervisors see every caja. Other users see a caja only if its permission key is
                // true, and a missing key counts as false. For example, caja 12 is checked as
                // "CAJA_00012".
                response.Cajas = catalogo.Cajas.Where(c => esRoot || permisos.GetValueOrDefault($"CAJA_{c.Numero:00000}")).ToList();
                response.Cajeros = catalogo.Cajeros;
                response.Monedas = catalogo.Monedas;
                response.NombreMoneda1 = catalogo.NombreMoneda1;
                response.NombreMoneda2 = catalogo.NombreMoneda2;
                response.FormasPago = catalogo.FormasPago;
                response.Vendedores = catalogo.Vendedores;
                response.Transportes = catalogo.Transportes;
                response.Choferes = catalogo.Choferes;
                response.Vehiculos = catalogo.Vehiculos;

                // An open shift is a Movcajas row with no closing date (Feccie null). All open
                // shifts for every user are read once and reused by the lists below.
                var aperturas = await db.Movcajas.AsNoTracking()
                    .Join(db.Cajas.AsNoTracking(), mc => mc.Nrocaj, c => c.Numero, (mc, c) => new { mc, c })
                    .Where(x => x.mc.Feccie == null)
                    .Select(x => new { x.mc.Nrocaj, x.mc.Nromov, x.mc.Usuari, Nombre = x.c.Nombre ?? string.Empty })
                    .ToListAsync();
                // This keeps the current user's own open shifts without grouping them, so one caja
                // can appear more than once if the user has several open shifts on it.
                response.CajasAbiertasUsuario = aperturas.Where(x => x.Usuari == usuario).OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO { Numero = x.Nrocaj, Nombre = x.Nombre, NromovTurnoAbierto = x.Nromov }).ToList();
                // Una fila por caja: el turno abierto de mayor Nromov.
                var abiertas = aperturas.GroupBy(x => x.Nrocaj).Select(g => g.OrderByDescending(x => x.Nromov).First()).ToList();
                var abiertasSet = abiertas.Select(x => x.Nrocaj).ToHashSet();
                bool puedeOtro = esRoot || permisos.GetValueOrDefault(PermisoAbrirOtro);
                // Users who may open another shift see all their visible cajas. Everyone else
                // loses cajas that already have an open shift by anyone. For example, if caja 3 is
                // open and the user lacks PermisoAbrirOtro and is not root, caja 3 is left out.
                response.CajasParaApertura = response.Cajas.Where(c => puedeOtro || !abiertasSet.Contains((short)c.Numero))
                    .Select(c => new CajasOpcionDTO { Numero = c.Numero, Nombre = c.Nombre }).ToList();
                // Uses the same CAJA_nnnnn check as the visible-cajas list, but applies it to the
                // one-row-per-caja open shifts.
                response.CajasAbiertas = abiertas.Where(x => esRoot || permisos.GetValueOrDefault($"CAJA_{x.Nrocaj:00000}")).OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO { Numero = x.Nrocaj, Nombre = x.Nombre, NromovTurnoAbierto = x.Nromov }).ToList();
                // The transfer list is not permission-filtered, so any open caja can be chosen as
                // a transfer target.
                response.CajasAbiertasTraspaso = abiertas.OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO { Numero = x.Nrocaj, Nombre = x.Nombre, NromovTurnoAbierto = x.Nromov }).ToList();

                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                // When the parameter is absent, the user may choose a destination and the other
                // fields in the block below keep their defaults.
                response.PermiteElegirDestino = true;
                if (parametros.TryGetValue(ParamContCaja, out var paramContCaja))
                {
                    // Change control needs both the enabling flag and a non-blank account in
                    // Memo1.
                    response.ControlCambio = paramContCaja.Boole1 == true && !string.IsNullOrWhiteSpace(paramContCaja.Memo1);
                    // Destination choice is blocked only when Boole1 is true and Boole2 is not.
                    // For example, Boole1 true with Boole2 null gives false.
                    response.PermiteElegirDestino = paramContCaja.Boole1 != true || paramContCaja.Boole2 == true;
                    // The default transfer caja comes from Numer1 only when Boole1 is on. A null
                    // Numer1 or Boole1 off yields 0.
                    response.CajaTraspasoDef = paramContCaja.Boole1 == true ? (short)(paramContCaja.Numer1 ?? 0) : (short)0;
                    response.CuentaCambio = (paramContCaja.Memo1 ?? string.Empty).Trim();
                    // Forced cash counts need Boole1 plus a non-blank Texto1. Texto2 holds the
                    // affected cajas as a trimmed string.
                    response.ArqueoForzadoParametro = paramContCaja.Boole1 == true && !string.IsNullOrWhiteSpace(paramContCaja.Texto1);
                    response.CajasArqueoForzado = (paramContCaja.Texto2 ?? string.Empty).Trim();
                }
                response.ContaPresuParametro = parametros.TryGetValue("CONTAPRESU", out var paramPendientes) && paramPendientes.Boole1 == true;
                // The effective flag needs both the company parameter and the user's own
                // CONTAPRESU permission.
                response.ContaPresu = response.ContaPresuParametro && permisos.GetValueOrDefault("CONTAPRESU");
                return response;
            }
            catch (Exception ex)
            {
                // Any failure after the alias check is logged and returned as a generic error with
                // status 500 instead of being rethrown.
                MyLogger.logger.Error(ex, "CajasService.ObtenerLookupsAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron obtener los datos de cajas.", null, 500);
                return response;
            }
        }

        /// <summary>
        /// Loads the company-wide catalog that is cached under the alias key, so nothing in it
        /// depends on the current user. A failure in the core lists propagates to the caller.
        /// Logistics lists (transports, drivers, vehicles) are loaded inside their own try block.
        /// </summary>
        private async Task<CajasCatalogoCache> CargarCatalogoFiltrosAsync(SabioDbContext.SabioDbContext db)
        {
            CajasCatalogoCache cache = new();

            cache.Cajas = await db.Cajas
                .AsNoTracking()
                .OrderBy(c => c.Nombre)
                .Select(c => new CajasOpcionDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre ?? string.Empty,
                })
                .ToListAsync();

            cache.Cajeros = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Numero > 0)
                .OrderBy(u => u.Nombre)
                .Select(u => new CajasOpcionDTO
                {
                    Numero = u.Numero,
                    Nombre = u.Nombre ?? string.Empty,
                })
                .ToListAsync();

            // Currencies are read once and reused both for the option list and for the two display
            // names.
            var monedas = await db.Monedas
                .AsNoTracking()
                .OrderBy(m => m.Numero)
                .Select(m => new { m.Numero, m.Nombre })
                .ToListAsync();

            cache.Monedas = monedas
                .Select(m => new CajasOpcionDTO { Numero = m.Numero, Nombre = m.Nombre ?? string.Empty })
                .ToList();

            // If no currency is numbered 1 or 2, or its name is null, a fixed label such as
            // "Moneda 1" is used.
            cache.NombreMoneda1 = monedas.FirstOrDefault(m => m.Numero == 1)?.Nombre ?? "Moneda 1";
            cache.NombreMoneda2 = monedas.FirstOrDefault(m => m.Numero == 2)?.Nombre ?? "Moneda 2";

            cache.FormasPago = await db.Forpagos
                .AsNoTracking()
                .OrderBy(f => f.Nombre)
                .Select(f => new CajasOpcionDTO
                {
                    Numero = f.Numero,
                    Nombre = f.Nombre ?? string.Empty,
                })
                .ToListAsync();

            cache.Vendedores = await db.Vendedores
                .AsNoTracking()
                .Where(v => v.Deshab != true)
                .OrderBy(v => v.Nombre)
                .Select(v => new CajasOpcionDTO
                {
                    Numero = v.Numero,
                    Nombre = v.Nombre ?? string.Empty,
                })
                .ToListAsync();

            // A failure here is only logged as a warning. Lists assigned before the failure remain
            // set, and the rest of the catalog is still returned and cached.
            try
            {
                cache.Transportes = await db.Transportes
                    .AsNoTracking()
                    .OrderBy(t => t.Nombre)
                    .Select(t => new CajasFiltroOpcionDTO
                    {
                        Numero = t.Cuenta,
                        Nombre = t.Nombre ?? string.Empty,
                    })
                    .ToListAsync();

                var todosChoferes = await db.Choferes
                    .AsNoTracking()
                    .OrderBy(c => c.Nombre)
                    .Select(c => new { c.Numero, c.Nombre })
                    .ToListAsync();

                var choxtraFilas = await db.Choxtra
                    .AsNoTracking()
                    .Select(x => new { x.Numcho, x.Numtra })
                    .ToListAsync();

                // Maps each driver number to every transport linked to it in Choxtra.
                Dictionary<short, List<int>> transportesPorChofer = choxtraFilas
                    .GroupBy(x => x.Numcho)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Numtra).ToList());

                cache.Choferes = new List<CajasFiltroOpcionDTO>();

                // Each (driver, transport) pair becomes one row so the client can filter by
                // transport. For example, driver 5 linked to transports 10 and 11 yields two rows,
                // while an unlinked driver yields one row with no Transporte.
                foreach (var chofer in todosChoferes)
                {
                    if (!transportesPorChofer.TryGetValue(chofer.Numero, out List<int>? numtras) ||
                        numtras.Count == 0)
                    {
                        cache.Choferes.Add(new CajasFiltroOpcionDTO
                        {
                            Numero = (int)chofer.Numero,
                            Nombre = chofer.Nombre ?? string.Empty,
                        });
                        continue;
                    }

                    foreach (int numtra in numtras)
                    {
                        cache.Choferes.Add(new CajasFiltroOpcionDTO
                        {
                            Numero = (int)chofer.Numero,
                            Nombre = chofer.Nombre ?? string.Empty,
                            Transporte = numtra,
                        });
                    }
                }

                // A vehicle's name is its description, then its plate, then an empty string.
                // Sorting uses the same fallback, so the order matches the shown names.
                var todosVehiculos = await db.Vehiculos
                    .AsNoTracking()
                    .OrderBy(v => v.Descri ?? v.Patcha)
                    .Select(v => new
                    {
                        v.Numero,
                        Nombre = (v.Descri ?? v.Patcha) ?? string.Empty,
                    })
                    .ToListAsync();

                var vehxtraFilas = await db.Vehxtra
                    .AsNoTracking()
                    .Select(x => new { x.Numveh, x.Numtra })
                    .ToListAsync();

                Dictionary<short, List<int>> transportesPorVehiculo = vehxtraFilas
                    .GroupBy(x => x.Numveh)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Numtra).ToList());

                cache.Vehiculos = new List<CajasFiltroOpcionDTO>();

                // Vehicles are flattened the same way as drivers, with one row per linked
                // transport or a single row with no Transporte when there is no link.
                foreach (var vehiculo in todosVehiculos)
                {
                    if (!transportesPorVehiculo.TryGetValue(vehiculo.Numero, out List<int>? numtras) ||
                        numtras.Count == 0)
                    {
                        cache.Vehiculos.Add(new CajasFiltroOpcionDTO
                        {
                            Numero = (int)vehiculo.Numero,
                            Nombre = vehiculo.Nombre,
                        });
                        continue;
                    }

                    foreach (int numtra in numtras)
                    {
                        cache.Vehiculos.Add(new CajasFiltroOpcionDTO
                        {
                            Numero = (int)vehiculo.Numero,
                            Nombre = vehiculo.Nombre,
                            Transporte = numtra,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CajasService.CargarCatalogoFiltrosAsync logística");
            }

            return cache;
        }
    }
}
