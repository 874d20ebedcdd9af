/*
 * Builds the settings for the current-account inquiry form. It resolves the caller's database
 * alias, then reads the ABM lookups, sellers, cost centres, branches, system parameters, the
 * currency name and the localities that have accounts. It merges these into one
 * ConsultaCtaCteConfigDTO. The result is null when there is no alias or when any step throws.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Lookups del formulario de consulta de cuenta corriente (localidades condicionadas a
    /// las que tienen cuentas; parámetros de presupuesto y comprobantes de cobro y pago).
    /// </summary>
    public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
    {
        /// <summary>
        /// A monedaOpcional of zero or less is replaced by currency 2. The opened context is
        /// disposed when the method returns.
        /// </summary>
        public async Task<ConsultaCtaCteConfigDTO?> ObtenerConfigAsync(short monedaOpcional)
        {
            string? alias = GetAlias();
            // Without an alias, no lookup or database work is done.
            if (string.IsNullOrEmpty(alias)) return null;

            try
            {
                // Types, zones, categories, activities and localities come from this shared lookup
                // call. Sellers, cost centres and branches are read below from this alias's own
                // context.
                CuentaABMLookupsDTO lookups = await _cuentasService.ObtenerLookupsABMAsync();

                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                // These three tables are read whole, with no filter, keeping only Numero and
                // Nombre.
                var vendedoresAll = await db.Vendedores.AsNoTracking()
                    .Select(v => new { v.Numero, v.Nombre }).ToListAsync();
                var centrosAll = await db.Centros_Costo.AsNoTracking()
                    .Select(c => new { c.Numero, c.Nombre }).ToListAsync();
                var sucursalesAll = await db.Sucursales.AsNoTracking()
                    .Select(x => new { x.Numero, x.Nombre }).ToListAsync();

                // A key that is absent leaves its variable null. The later uses go through ?. so a
                // missing parameter does not throw.
                Dictionary<string, SabioDbContext.ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                parametros.TryGetValue("CONTAPRESU", out SabioDbContext.ParametrosModel? contaPresu);
                parametros.TryGetValue("COM_COBRO", out SabioDbContext.ParametrosModel? comCobroParam);
                parametros.TryGetValue("COM_PAGO", out SabioDbContext.ParametrosModel? comPagoParam);

                // For example, 0 or -5 becomes 2, and 3 stays 3.
                short moneda = monedaOpcional <= 0 ? (short)2 : monedaOpcional;
                // This is null when no currency has that number. The config then falls back to
                // "Dolares".
                string? nombreMoneda = await db.Monedas.AsNoTracking()
                    .Where(m => m.Numero == moneda).Select(m => m.Nombre).FirstOrDefaultAsync();

                // Localidades: solo las que tienen cuentas corrientes.
                List<int> localidadesConCuentaIds = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Locali != null).Select(c => c.Locali.Value).Distinct().ToListAsync();

                // The set makes the Contains check in the Localidades filter below a hash lookup.
                HashSet<int> localidadesConCuentas = localidadesConCuentaIds.ToHashSet();

                // Tipos ordenados por número, con las selecciones "todos" al final.
                List<MovimientosCtaCteLookupDTO> tiposCtaCte = lookups.Tipos
                    .OrderBy(t => t.Numero)
                    .Select(t => new MovimientosCtaCteLookupDTO { Numero = t.Numero, Nombre = t.Nombre })
                    .ToList();

                // The sentinel numbers -2 and -3 are appended after sorting, so they always come
                // last.
                tiposCtaCte.Add(new MovimientosCtaCteLookupDTO { Numero = -2, Nombre = "* Todos los deudores *" });
                tiposCtaCte.Add(new MovimientosCtaCteLookupDTO { Numero = -3, Nombre = "* Todos los acreedores *" });

                // TiposDeudores keeps the lookup's own order, not the sorted one. Null cost-centre
                // and branch names become "". A currency name that is present is trimmed.
                ConsultaCtaCteConfigDTO config = new()
                {
                    TiposCuenta = tiposCtaCte,
                    TiposDeudores = lookups.Tipos.Where(t => t.EsDeudor).Select(t => t.Numero).ToList(),
                    Zonas = Lookup(lookups.Zonas.Select(z => (z.Numero, z.Nombre))),
                    Vendedores = Lookup(vendedoresAll.Select(v => ((int)v.Numero, v.Nombre))),
                    Categorias = Lookup(lookups.Categorias.Select(c => (c.Numero, c.Nombre))),
                    Actividades = Lookup(lookups.Actividades.Select(a => (a.Numero, a.Nombre))),
                    Localidades = Lookup(lookups.Localidades.Where(l => localidadesConCuentas.Contains(l.Numero))
                        .Select(l => (l.Numero, l.Nombre))),
                    CentrosCosto = Lookup(centrosAll.Select(c => ((int)c.Numero, c.Nombre ?? ""))),
                    Sucursales = Lookup(sucursalesAll.Select(x => ((int)x.Numero, x.Nombre ?? ""))),
                    NombreMonedaOpcional = string.IsNullOrWhiteSpace(nombreMoneda) ? "Dolares" : nombreMoneda.Trim()
                };

                // Presupuestado + sucursal del usuario.
                config.ContaPresu = contaPresu?.Boole1 == true
                    && await _sistemaConfigService.TienePermisoAsync(alias, "CONTAPRESU");

                // ContaPresu, set just above, needs both the Boole1 flag and the permission.
                // Because of &&, the permission query runs only when the flag is true.
                config.PuedeCambiarSucursal = await _sistemaConfigService.TienePermisoAsync(alias, "CAMBIASUCU");
                // This runs on the same context before it is disposed.
                config.SucursalUsuario = await SucursalDelUsuarioAsync(db);

                // Texto1 feeds the R field and Texto2 the P field. For example, " rc " becomes
                // "RC", and a missing parameter gives "".
                config.ComCobroR = (comCobroParam?.Texto1 ?? "").Trim().ToUpperInvariant();
                config.ComCobroP = (comCobroParam?.Texto2 ?? "").Trim().ToUpperInvariant();
                config.ComPagoR = (comPagoParam?.Texto1 ?? "").Trim().ToUpperInvariant();
                config.ComPagoP = (comPagoParam?.Texto2 ?? "").Trim().ToUpperInvariant();

                return config;
            }
            catch (Exception ex)
            {
                // The error is logged, and the method returns null, the same as when there is no
                // alias.
                MyLogger.logger.Error(ex, "ConsultaCtaCteService.ObtenerConfigAsync");
                return null;
            }
        }
    }
}
