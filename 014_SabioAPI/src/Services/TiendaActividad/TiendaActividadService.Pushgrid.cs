/*
 * Builds two pushgrid payloads for the store activity view. CarritosImportesPushgridAsync loads
 * cart rows for a few requested accounts, groups them per account and prices each group with
 * ValorizarAsync against one comprobante. ClientesPushgridAsync filters app-3 login sessions by
 * date, address and reseller rules, then combines per-account session sums with account contact
 * data, seller names, order totals, first and last visit, previous-window orders and cart line
 * counts. Finally it tags each account with a segment.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

using System.Data.Common;
using System.Linq.Expressions;

using static Comunes.BaseDb.BaseDbUtils;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        public async Task<TiendaCarritosImportesDTO> CarritosImportesPushgridAsync(
            string? alias, IReadOnlyList<int> cuentas, CancellationToken ct)
        {
            // Non-positive ids are dropped, duplicates removed and at most six kept in input
            // order; for example [5, 0, 5, 7] becomes [5, 7].
            var ids = cuentas.Where(c => c > 0).Distinct().Take(6).ToList();
            var res = new TiendaCarritosImportesDTO();
            // With no usable ids the empty DTO is returned before any database query runs.
            if (ids.Count == 0) return res;

            var filas = await db.Carrito
                .AsNoTracking()
                .Where(c => ids.Contains(c.Cliente))
                .Select(c => new { c.Cliente, c.Codart, c.Cantid, c.Fecha, c.Hora })
                .ToListAsync(ct);

            // Codart is trimmed and a null quantity counts as 0. The timestamp adds the time to
            // the date part, with a missing time treated as midnight. A null Fecha leaves the
            // timestamp null through the lifted operator.
            var porCuenta = filas
                .Select(c => new FilaCarrito(c.Cliente, c.Codart.Trim(), c.Cantid ?? 0,
                    c.Fecha?.Date + (c.Hora ?? TimeSpan.Zero)))
                .GroupBy(f => f.Cliente)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Fetched once before the loop so every account is priced against the same
            // comprobante.
            var comprobante = await ComprobanteDeLaTiendaAsync(db, ct);
            foreach (var cuenta in ids)
            {
                ct.ThrowIfCancellationRequested();
                // An account with no cart rows gets a null Importe rather than zero; accounts are
                // priced one after another.
                var valorizado = porCuenta.TryGetValue(cuenta, out var lineas)
                    ? await ValorizarAsync(alias, comprobante, cuenta, lineas)
                    : null;
                // One entry per filtered id, so the output follows the order of ids.
                res.Importes.Add(new TiendaCarritoImporteDTO { Cuenta = cuenta, Importe = valorizado?.Total });
            }
            return res;
        }

        public async Task<TiendaClientesPushgridDTO> ClientesPushgridAsync(
            string? alias, DateTime? desde, DateTime? hasta, CancellationToken ct)
        {
            // Limits sessions to Verapp 3, narrows them by the hasta and desde bounds and removes
            // the excluded addresses.
            var sesiones = db.B2bLogin
                .AsNoTracking()
                .Where(x => x.Verapp == 3)
                .AplicarFecha(hasta, Filtros.Hasta(x => x.Fechalogin), hasta.HoraInicioInstant())
                .AplicarFecha(desde, Filtros.Desde(x => x.Fechalogin), desde.HoraInicioInstant())
                .ExcluirDireccionesB2bSesiones();
            var vendedoresModulo = modulosService;
            // Module "22" rows map seller codes to names; each Codigo is parsed as a short, so a
            // non-numeric or repeated code throws.
            var modulosQ = vendedoresModulo.ConsultarImpl("22", null, null, null);
            var vendedoryaesta = (await modulosQ.Select(x => new { x.Codigo, x.Nombre }).ToListAsync(ct))
                .ToDictionary(k => short.Parse(k.Codigo), k => k.Nombre);

            // Cut-off that the last visit is compared against to set EnLaTienda.
            var limite = TiendaBucketCach.EnLaTiendaDesde;
            var (mQ, tags) = AplicarFiltroRalneVelevendedorB2bSesiones(
                sesiones, cuentaActivaDb);
            // When the reseller filter reports Needed, an empty Data list is returned before any
            // session rows are read.
            if (tags.Needed)
                return new TiendaClientesPushgridDTO { Data = [] };
            var filas = await mQ
                .Select(x => new
                {
                    x.Cuenta,
                    x.Tipusu,
                    x.Codigo,
                    x.Login,
                    x.Endlogin,
                    x.Fechalogin,
                    x.Horalogin,
                    x.Pedidos,
                    x.Total,
                    x.Busque,
                    x.Vistos,
                    x.Agrega,
                })
                .ToListAsync(ct);

            // The accounts found in the filtered sessions are exactly the rows of the result.
            var porCuenta = filas.GroupBy(f => f.Cuenta).ToDictionary(g => g.Key, g => g.ToList());
            // The previous-window order counts come from the sessions without the current date
            // range, so they obey the same app, address and reseller restrictions as the current window.
            var (mQAnt, _) = AplicarFiltroRalneVelevendedorB2bSesiones(
                db.B2bLogin.AsNoTracking().Where(x => x.Verapp == 3).ExcluirDireccionesB2bSesiones(),
                cuentaActivaDb);
            // Only Cuenta and Pedidos are read, grouped per account to produce PedidosAnterior.
            var porCuentaAnt = (await mQAnt
                .AnteriorVentanaDias((desde, hasta), 2)
                .Select(x => new { x.Cuenta, x.Pedidos })
                .ToListAsync(ct)).GroupBy(x => x.Cuenta).ToDictionary(g => g.Key, g => g.ToList());

            // Contact data is fetched only for accounts seen in sessions. An account missing here
            // gets code 0 and the name "Cuenta {id}".
            var cuentas = await db.B2bCuentas
                .Where(c => porCuenta.Keys.Contains(c.Idc))
                .Select(x => new { x.Idc, x.Mail, x.Telefono, x.Vendedor, x.Numero, x.Nombre })
                .ToDictionaryAsync(c => c.Idc, ct);

            // p.Desde is the start of the day bucket containing hasta, or today, and is what the
            // "nuevo" segment tests against.
            var (inicio, fin) = Periodo.Bucket(hasta ?? DateTime.Today, Periodo.Dia);
            var p = new Periodo
            {
                Desde = inicio,
                Hasta = fin,
                Unidad = Periodo.Dia,
            };

            // Order line and unit totals per client for the desde–hasta window, keyed by client.
            var pedidosPorCuenta = await ConRtFallback(porCuenta.Keys.ToList(), async ids =>
            {
                var r = await (ReportesFuncionesLoginService.PedidosPorClienteEnVentana(db,
                    new PeriodoRt(client: ids, DateFrom: desde, DateTo: hasta)))
                    .ToDictionaryAsync(x => x.Cliente, ct);
                return r.ToDictionary(kv => kv.Key,
                    kv => (kv.Value.Renglones, kv.Value.Unidades));
            });

            // First and last session time per account, computed with the limite cut-off passed in.
            var extremos = await ConRtFallback(porCuenta.Keys.ToList(), async ids =>
            {
                var r = await (ReportesFuncionesLoginService.ExtremosPorClienteEnSesiones(db, hasta, null, desde, ids))
                    .ToDictionaryAsync(c => c.Cuenta, ct);
                return r.ToDictionary(kv => kv.Key,
                    kv => (kv.Value.Inicio, kv.Value.Fin));
            }, limite: limite);
            // Current cart line count per client.
            var carritos = await ConRtFallback(porCuenta.Keys.ToList(), async ids =>
            {
                if (ids.Length <= 0)
                    return null;
                return await db.B2bCarrito.Where(x => ids.Contains(x.Cliente))
                 .GroupBy(x => x.Cliente)
                 .Select(g => new { g.Key, Renglones = g.Count() })
                 .ToDictionaryAsync(c => (int)c.Key, c => c.Renglones, ct);

            });
            var lis = new List<TiendaClienteFilaDTO>();
            foreach (var id in porCuenta.Keys)
            {
                var grupo = porCuenta.GetValueOrDefault(id) ?? [];
                var grupoAnt = porCuentaAnt.GetValueOrDefault(id) ?? [];
                var c = cuentas.GetValueOrDefault(id);
                int cantidad;
                decimal importe;
                // The order lookup wins when it has the account; otherwise Pedidos and Total are
                // summed from the account's own sessions.
                if (pedidosPorCuenta.TryGetValue(id, out var suma))
                    (cantidad, importe) = suma;
                else
                {
                    cantidad = grupo.Sum(v => v.Pedidos);
                    importe = grupo.Sum(v => v.Total);
                }


                var fila = new TiendaClienteFilaDTO { Cuenta = id };
                fila.Codigo = c?.Numero ?? 0;
                fila.Nombre = c?.Nombre ?? $"Cuenta {id}";
                fila.Mail = c?.Mail;
                fila.Telefono = c?.Telefono;
                // A seller name is set only when the account was found and its Vendedor code
                // exists in the module dictionary.
                fila.Vendedor = c is not null && vendedoryaesta.TryGetValue(c.Vendedor, out var v) ? v : null;

                fila.Visitas = grupo.Count;
                // Counts sessions whose Tipusu is 2.
                fila.VisitasVendedor = grupo.Count(x => x.Tipusu == 2);
                fila.PrimeraVisita = extremos.TryGetValue(id, out var ext) ? ext.Item1 : null;
                fila.UltimaVisita = extremos.TryGetValue(id, out var ext2) ? ext2.Item2 : null;
                fila.Pedidos = cantidad;
                fila.Importe = importe;
                fila.PedidosAnterior = grupoAnt.Sum(v => v.Pedidos);
                fila.Busquedas = grupo.Sum(v => v.Busque);
                fila.Vistos = grupo.Sum(v => v.Vistos);
                fila.Agregados = grupo.Sum(v => v.Agrega);
                fila.CarritoRenglones = carritos.GetValueOrDefault(id);
                // True only when a last visit exists and is at or after limite.
                fila.EnLaTienda = extremos.TryGetValue(id, out var ext3) && ext3.Item2 >= limite;
                // The first matching arm wins. Pedidos 0 with PedidosAnterior 3 gives "dejo", even
                // for a first visit today. A first visit on or after p.Desde gives "nuevo"
                // whatever the order count; a null PrimeraVisita fails that test. After that, 2 or
                // more orders give "frecuente", no orders with at least 2 visits give
                // "sin-pedido", and anything else is "ocasional".
                fila.Segmento = fila switch
                {
                    { Pedidos: 0, PedidosAnterior: > 0 } => "dejo",
                    _ when fila.PrimeraVisita >= p.Desde => "nuevo",
                    { Pedidos: >= 2 } => "frecuente",
                    { Pedidos: 0, Visitas: >= 2 } => "sin-pedido",
                    _ => "ocasional",
                };

                lis.Add(fila);
            }

            return new TiendaClientesPushgridDTO { Data = lis };
        }
    }
}
