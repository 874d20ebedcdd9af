/*
 * Builds the lookup lists and flags for a cash-box screen, scoped to the company alias of the
 * current request. It opens a context for that alias and reads the user's supervisor flag and
 * permission map. It then takes the per-alias catalog from the cache service and filters it by box
 * permissions. Open shifts come from one query; the open lists shown to the user and the set of
 * boxes free for opening are derived from it. Cash-box parameters then set the transfer,
 * change-control and forced-count flags. Any exception is logged and returned as a generic 500
 * error instead of being thrown.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        public async Task<CajasLookupsDTO> ObtenerLookupsAsync()
        {
            var response = new CajasLookupsDTO();
            string Alias = GetAlias();

            // Without an alias no context can be opened, so the method returns an unauthorized
            // error before it touches the database.
            if (string.IsNullOrEmpty(Alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                // The cache factory below queries through this same context, so it must run before
                // `db` is disposed when the try block ends.
                using var db = _sabioDbContextFactory.CreateDbContext(Alias);
                bool esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(Alias);
                Dictionary<string, bool> permisos = await _sistemaConfigService.GetPermisosUsuarioAsync(Alias);
                // Open shifts are later matched to the current user by comparing `Usuari` with
                // this value.
                var usuario = GetUsuarioInterno();
                response.UsuarioActual = usuario;

                // The key is lowercased, so aliases that differ only in case share one catalog
                // entry.
                CajasCatalogoCache catalogo = await _cacheService.GetOrCreateAsync(
                    "cajas_catalogo_" + Alias.ToLowerInvariant(),
                    async () =>
                    {
                        // Every box is listed here, ordered by number; permission filtering
                        // happens after the catalog is read.
                        var cajasCatalogo = await db.Cajas
                            .AsNoTracking()
                            .OrderBy(c => c.Numero)
                            .Select(c => new CajasOpcionDTO
                            {
                                Numero = c.Numero,
                                Nombre = c.Nombre
                            })
                            .ToListAsync();

                        // The cashier list is also read from `Cajas`, but only enabled rows
                        // (`Habilitado == 1`), ordered by `Orden1` instead of number.
                        var cajerosCatalogo = await db.Cajas
                            .AsNoTracking()
                            .Where(c => c.Habilitado == 1)
                            .OrderBy(c => c.Orden1)
                            .Select(c => new CajasOpcionDTO
                            {
                                Numero = c.Numero,
                                Nombre = c.Nombre
                            })
                            .ToListAsync();

                        var monedasCatalogo = await db.Param2ajustes
                            .AsNoTracking()
                            .OrderBy(p => p.Numero)
                            .Select(p => new CajasOpcionDTO { Numero = p.Numero, Nombre = p.Denominacion ?? "" })
                            .ToListAsync();

                        var formasPagoCatalogo = await db.Paramajustes
                            .AsNoTracking()
                            .OrderBy(p => p.Numero)
                            .Select(p => new CajasOpcionDTO { Numero = p.Numero, Nombre = p.Denominacion ?? "" })
                            .ToListAsync();

                        var vendedoresCatalogo = await db.Vendedores
                            .AsNoTracking()
                            .OrderBy(v => v.Nombre)
                            .Select(v => new CajasOpcionDTO { Numero = v.Codigo, Nombre = v.Nombre ?? "" })
                            .ToListAsync();

                        // The TRANSCOND rows are split by `Clave2`: 0 gives carriers, 1 drivers, 3
                        // vehicles and 9 carrier-to-box links. Only enabled rows (`Hab == 1`) are
                        // kept.
                        var transportesCatalogo = await db.ParamGenericoLista
                            .AsNoTracking()
                            .Where(p => p.Clave1 == "TRANSCOND" && p.Clave2 == 0 && p.Hab == 1)
                            .OrderBy(p => p.Orden)
                            .Select(p => new CajasFiltroOpcionDTO { Codigo = p.Clave3, Nombre = p.Detalle ?? "" })
                            .ToListAsync();

                        var choferesCatalogo = await db.ParamGenericoLista
                            .AsNoTracking()
                            .Where(p => p.Clave1 == "TRANSCOND" && p.Clave2 == 1 && p.Hab == 1)
                            .OrderBy(p => p.Orden)
                            .Select(p => new CajasFiltroOpcionDTO { Codigo = p.Clave3, Nombre = p.Detalle ?? "" })
                            .ToListAsync();

                        var vehiculosCatalogo = await db.ParamGenericoLista
                            .AsNoTracking()
                            .Where(p => p.Clave1 == "TRANSCOND" && p.Clave2 == 3 && p.Hab == 1)
                            .OrderBy(p => p.Orden)
                            .Select(p => new CajasFiltroOpcionDTO { Codigo = p.Clave3, Nombre = p.Detalle ?? "" })
                            .ToListAsync();

                        // `NroCaj` truncates `Numerico` to a short and becomes 0 when `Numerico`
                        // is null.
                        var transportesCajasCatalogo = await db.ParamGenericoLista
                            .AsNoTracking()
                            .Where(p => p.Clave1 == "TRANSCOND" && p.Clave2 == 9 && p.Hab == 1)
                            .OrderBy(p => p.Orden)
                            .Select(p => new CajasTransporteDTO
                            {
                                Codigo = p.Clave3,
                                Nombre = p.Detalle ?? "",
                                NroCaj = p.Numerico != null ? (short)p.Numerico.Value : (short)0
                            })
                            .ToListAsync();

                        return new CajasCatalogoCache
                        {
                            Cajas = cajasCatalogo,
                            Cajeros = cajerosCatalogo,
                            Monedas = monedasCatalogo,
                            FormasPago = formasPagoCatalogo,
                            Vendedores = vendedoresCatalogo,
                            Transportes = transportesCatalogo,
                            Choferes = choferesCatalogo,
                            Vehiculos = vehiculosCatalogo,
                            TransportesCajas = transportesCajasCatalogo
                        };
                    },
                    CatalogoCache);

                // Permission keys pad the box number to five digits, so box 7 is checked as
                // "CAJA_00007". Supervisors see every box.
                response.Cajas = (catalogo.Cajas ?? new List<CajasOpcionDTO>())
                    .Where(c => esRoot || _sistemaConfigService.TienePermiso(permisos, $"CAJA_{c.Numero:00000}"))
                    .ToList();

                // Permissions are fetched for all catalog boxes, not just enabled ones, and the
                // result is looked up by box number.
                var permisosCajeros = await _sistemaConfigService.GetPermisosDeUsuariosAsync(
                    Alias,
                    (catalogo.Cajas ?? new List<CajasOpcionDTO>())
                        .Select(c => $"CAJA_{c.Numero:00000}")
                        .ToList());
                // A cashier row is kept only when that lookup has an entry for its number. Even
                // supervisors need the entry; non-supervisors also need the entry to grant the
                // matching CAJA key.
                response.Cajeros = (catalogo.Cajeros ?? new List<CajasOpcionDTO>())
                    .Where(c => permisosCajeros.TryGetValue(c.Numero, out var p) && (esRoot || _sistemaConfigService.TienePermiso(p, $"CAJA_{c.Numero:00000}")))
                    .ToList();

                response.Monedas = catalogo.Monedas ?? new List<CajasOpcionDTO>();

                // A blank or missing currency name falls back to the fixed labels "Moneda 1" and
                // "Moneda 2".
                response.NombreMoneda1 = string.IsNullOrWhiteSpace(catalogo.NombreMoneda1) ? "Moneda 1" : catalogo.NombreMoneda1;
                response.NombreMoneda2 = string.IsNullOrWhiteSpace(catalogo.NombreMoneda2) ? "Moneda 2" : catalogo.NombreMoneda2;

                response.FormasPago = catalogo.FormasPago ?? new List<CajasOpcionDTO>();
                response.Vendedores = catalogo.Vendedores ?? new List<CajasOpcionDTO>();
                response.Transportes = catalogo.Transportes ?? new List<CajasFiltroOpcionDTO>();
                response.Choferes = catalogo.Choferes ?? new List<CajasFiltroOpcionDTO>();
                response.Vehiculos = catalogo.Vehiculos ?? new List<CajasFiltroOpcionDTO>();

                // A shift counts as open while `Feccie` is null. The inner join drops movements
                // whose box is missing from `Cajas`. The results are loaded into memory, so the
                // grouping below runs in memory.
                var aperturas = await db.Movcajas
                    .AsNoTracking()
                    .Join(
                        db.Cajas.AsNoTracking(),
                        mc => mc.Nrocaj,
                        c => c.Numero,
                        (mc, c) => new { mc, c })
                    .Where(x => x.mc.Feccie == null)
                    .Select(x => new
                    {
                        Nrocaj = x.mc.Nrocaj,
                        Nromov = x.mc.Nromov,
                        Usuari = x.mc.Usuari,
                        Nombre = x.c.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                // This list is not reduced to one row per box, so one box can appear once for each
                // open shift the user holds on it.
                response.CajasAbiertasUsuario = aperturas
                    .Where(x => x.Usuari == usuario)
                    .OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO
                    {
                        Numero = x.Nrocaj,
                        Nombre = x.Nombre,
                        NromovTurnoAbierto = x.Nromov
                    })
                    .ToList();

                // Only the highest `Nromov` is kept for each box. If box 3 has open shifts 10 and
                // 12, only 12 remains.
                var abiertasMasRecientes = aperturas
                    .GroupBy(x => x.Nrocaj)
                    .Select(g => g.OrderByDescending(x => x.Nromov).First())
                    .ToList();

                var abiertasSet = abiertasMasRecientes.Select(x => x.Nrocaj).ToHashSet();
                // If the `PermisoAbrirOtro` key is absent from the map, this is false for
                // non-supervisors.
                bool puedeOtro = esRoot || permisos.GetValueOrDefault(PermisoAbrirOtro, false);

                // Without that permission, boxes that already have an open shift are removed. With
                // it, every permitted box can be opened again.
                response.CajasParaApertura = response.Cajas
                    .Where(c => puedeOtro || !abiertasSet.Contains(c.Numero))
                    .Select(c => new CajasOpcionDTO
                    {
                        Numero = c.Numero,
                        Nombre = c.Nombre
                    })
                    .ToList();

                // Cada caja en movimiento (Feccie == null) con el Nromov del turno abierto y nombre de la caja.
                response.CajasAbiertas = abiertasMasRecientes
                    .Where(x => esRoot || _sistemaConfigService.TienePermiso(permisos, $"CAJA_{x.Nrocaj:00000}"))
                    .OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO
                    {
                        Numero = x.Nrocaj,
                        Nombre = x.Nombre,
                        NromovTurnoAbierto = x.Nromov
                    })
                    .ToList();

                // Unlike `CajasAbiertas`, the transfer list skips the permission filter and shows
                // every box with an open shift.
                response.CajasAbiertasTraspaso = abiertasMasRecientes
                    .OrderBy(x => x.Nombre)
                    .Select(x => new CajasOpcionDTO
                    {
                        Numero = x.Nrocaj,
                        Nombre = x.Nombre,
                        NromovTurnoAbierto = x.Nromov
                    })
                    .ToList();

                var parametros = await _sistemaConfigService.GetParametrosAsync(Alias);
                // This defaults to true and stays true when the cash-box parameter is missing.
                response.PermiteElegirDestino = true;
                if (parametros.TryGetValue(ParamContCaja, out var paramContCaja))
                {
                    // Change control requires `Boole1` to be true and `Memo1` to be non-blank.
                    // `Memo1` also becomes the trimmed change account below.
                    response.ControlCambio = paramContCaja.Boole1 == true && !string.IsNullOrWhiteSpace(paramContCaja.Memo1);
                    // With `Boole1` off, the user may pick a destination. With `Boole1` on, they
                    // may pick one only if `Boole2` is also true.
                    response.PermiteElegirDestino = paramContCaja.Boole1 != true || paramContCaja.Boole2 == true;
                    // The default transfer box is `Numer1` truncated to a short only when `Boole1`
                    // is true. Otherwise, or when `Numer1` is null, it is 0.
                    response.CajaTraspasoDef = paramContCaja.Boole1 == true ? (short)(paramContCaja.Numer1 ?? 0) : (short)0;
                    response.CuentaCambio = (paramContCaja.Memo1 ?? string.Empty).Trim();
                    // A forced count needs `Boole1` and a non-blank `Texto1`. `Texto2` carries the
                    // box list as trimmed text.
                    response.ArqueoForzadoParametro = paramContCaja.Boole1 == true && !string.IsNullOrWhiteSpace(paramContCaja.Texto1);
                    response.CajasArqueoForzado = (paramContCaja.Texto2 ?? string.Empty).Trim();
                }

                // The CONTAPRESU parameter counts only when it exists and its `Boole1` is true.
                response.ContaPresuParametro = parametros.TryGetValue("CONTAPRESU", out var paramPendientes) && paramPendientes.Boole1 == true;
                // This flag also needs the user's own CONTAPRESU permission. The supervisor flag
                // is not consulted here.
                response.ContaPresu = response.ContaPresuParametro && permisos.GetValueOrDefault("CONTAPRESU", false);

                return response;
            }
            catch (Exception ex)
            {
                // The exception goes only to the log. The caller gets a fixed message with status
                // 500.
                MyLogger.logger.Error(ex, "CajasService.ObtenerLookupsAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron obtener los datos de cajas.", null, 500);
                return response;
            }
        }
    }
}
