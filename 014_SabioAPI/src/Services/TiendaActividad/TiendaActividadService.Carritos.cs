/*
 * Reports store activity for one database: search statistics by term and by day, the shopping
 * carts left per account, and one account's cart in detail with a reminder message. Each public
 * method runs inside ConBaseAsync, which passes the lambda a database context and an alias. The
 * alias and the account number together key the shared Valorizados cache. A cart's value is
 * fetched from _comprobantesNoContables and stored with a fingerprint of its rows. The cart list
 * then reuses values computed when a single cart was opened, and a changed cart no longer matches
 * its stored entry.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad
{

    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        public Task<TiendaBusquedasDTO> BusquedasAsync(DateTime? desde, DateTime? hasta, TiendaFiltrosDTO filtros = null, CancellationToken ct = default) =>
        ConBaseAsync(async (db, alias) =>
        {
            // Runs before any query so the filters apply to every read that follows.
            await FiltrarAsync(db, filtros, ct);
            var p = Rango(desde, hasta);
            // Loads both BUSQUEDA and AGREGA events, because Busquedas needs the add-to-cart
            // events to count ConAgregado per term. Only the second element of AplicarAsync's
            // result is used.
            var (_, eventos) = await AplicarAsync(db, [],
                await EventosDelPeriodoAsync(db, p, ConArticulos(["BUSQUEDA", "AGREGA"]), ct), ct);

            var busquedas = Busquedas(eventos);
            // The totals and the daily series count only BUSQUEDA events; AGREGA events do not
            // count as searches.
            var delPeriodo = eventos.Where(e => e.Tipo == "BUSQUEDA").ToList();
            var porDia = delPeriodo.GroupBy(e => e.Fecha.Date).ToDictionary(g => g.Key, g => g.Count());
            var dias = new List<TiendaDiaDTO>();
            // Emits one entry for every day from Desde to Hasta inclusive, so days without
            // searches appear with 0 instead of being skipped.
            for (var d = p.Desde; d <= p.Hasta; d = d.AddDays(1))
            {
                dias.Add(new TiendaDiaDTO { Fecha = d, Busquedas = porDia.GetValueOrDefault(d) });
            }

            // Lista is capped at 500 terms, most frequent first, with ties ordered by text.
            // Terminos, SinResultado and ConAgregado still cover every term.
            return new TiendaBusquedasDTO
            {
                Total = delPeriodo.Count,
                Terminos = busquedas.Count,
                SinResultado = busquedas.Sum(b => b.SinResultado),
                ConAgregado = busquedas.Sum(b => b.ConAgregado),
                Lista = busquedas.OrderByDescending(b => b.Veces).ThenBy(b => b.Texto).Take(500).ToList(),
                Dias = dias
            };
        }, "las búsquedas de la tienda");


        /// <summary>
        /// Reads one value from a string such as "Lista=3|Compro=FAC,X=1". Pieces are split on '|'
        /// or ',', and names match case-insensitively. With nombre "compro" this returns "FAC".
        /// </summary>
        private static string ParametroDeLaTienda(string parame, string nombre)
        {
            if (string.IsNullOrWhiteSpace(parame))
            {
                return null;
            }

            var chars = new char[]
            {
            '|',
            ','
            };
            var partes = parame.Split(chars, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < partes.Length; i++)
            {
                // A piece must split into exactly two parts, so "a=b=c" or a piece without '='
                // never matches.
                var arr = partes[i].Split('=');
                if (arr.Length == 2 && string.Equals(arr[0].Trim(), nombre, StringComparison.OrdinalIgnoreCase))
                {
                    var valor = arr[1].Trim();
                    if (valor != null && valor.Length > 0)
                    {
                        return valor;
                    }

                    // Returns at the first piece whose name matches. A blank value gives null even
                    // if a later piece has the same name.
                    return null;
                }
            }

            return null;
        }


        /// <summary>
        /// Builds an order-independent fingerprint such as "A1=2;B7=1" by sorting codes ordinally.
        /// The same cart read in a different row order yields the same string, so the cache still
        /// matches.
        /// </summary>
        private static string Huella(List<FilaCarrito> renglones) =>
        string.Join(";", renglones.OrderBy(r => r.Codart, StringComparer.Ordinal).Select(r => $"{r.Codart}={r.Cantidad}"));


        /// <summary>
        /// Looks the account up only in the cache, without calling any service. An entry is used
        /// only if the cart's fingerprint is unchanged; otherwise the result is null.
        /// </summary>
        private static Valorizado DeMemoria(string alias, int cuenta, List<FilaCarrito> renglones)
        {
            if (Valorizados.TryGetValue($"{alias}|{cuenta}", out var v) && v.Huella == Huella(renglones))
            {
                return v;
            }

            return null;
        }

        private async Task<Valorizado> ValorizarAsync(string alias, string compro, int cuenta, List<FilaCarrito> renglones)
        {
            // Without a comprobante code or with an empty cart there is nothing to value, and
            // nothing is cached.
            if (compro == null || renglones.Count == 0)
            {
                return null;
            }

            string huella = Huella(renglones);
            string key = $"{alias}|{cuenta}";
            if (Valorizados.TryGetValue(key, out Valorizado guardado) && guardado.Huella == huella)
            {
                return guardado;
            }

            try
            {
                // Asks the service for the account's cart priced as a comprobante; the cart rows
                // themselves are not sent.
                ComprobanteNoContableEnCarritoDTO comprobante = await _comprobantesNoContables.ObtenerComprobanteNoContableEnCarritoAsync(compro, cuenta, false);
                if (!comprobante.Success || comprobante.Cabecera == null)
                {
                    return null;
                }

                // Lines for the same article are merged by trimmed code, ignoring case. Quantities
                // and subtotals are summed, so two lines of 2 units at 50 become (4, 100).
                Dictionary<string, (decimal Cantidad, decimal Importe)> lineas = comprobante.LineasArticulos
                    .GroupBy(l => l.Articulo.CodigoArticulo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => (Cantidad: g.Sum((LineaCarritoConArticuloDTO l) => l.Cantidad), Importe: g.Sum((LineaCarritoConArticuloDTO l) => l.Subtotal)),
                        StringComparer.OrdinalIgnoreCase);
                Valorizado valorizado = new(huella, comprobante.Cabecera.Total, comprobante.Cabecera.Pordes, lineas);
                // Overwrites any older entry for this alias and account, so each account keeps
                // only its latest valuation.
                Valorizados[key] = valorizado;
                return valorizado;
            }
            catch (Exception ex)
            {
                // Errors are logged and yield null. Nothing is cached, so the next request tries
                // again.
                MyLogger.logger.Warning(ex, "Tienda: no se pudo valorizar el carrito de la cuenta {Cuenta} ({Alias})", cuenta, alias);
                return null;
            }
        }


        /// <summary>
        /// Los carritos de la tabla CARRITO por cuenta, del último cambio al más viejo: con
        /// <paramref name="cuenta"/> solo el suyo, con <paramref name="limite"/> mayor que cero a lo
        /// sumo esos, y con <paramref name="p"/> los que cambiaron dentro del período. El de una sola
        /// cuenta se valoriza con el comprobante de la tienda; los demás llevan el valor ya calculado,
        /// si lo hay.
        /// </summary>
        private async Task<List<(TiendaCarritoFilaDTO Fila, List<FilaCarrito> Renglones, Valorizado Valor)>> CarritosDeAsync(
            SabioDbContext.SabioDbContext db, string alias, int? cuenta, int limite, CancellationToken ct, Periodo p = null)
        {
            var q = db.Carrito.AsNoTracking();
            if (cuenta is not null) q = q.Where(c => c.Cliente == cuenta);
            // Fecha?.Date + Hora is null if either part is null. A null quantity counts as 0.
            // Cambio is the latest row time of the account, so any row change moves the whole
            // cart.
            var porCuenta = (await q.Select(c => new { c.Cliente, c.Codart, c.Cantid, c.Fecha, c.Hora }).ToListAsync(ct))
                .Select(c => new FilaCarrito(c.Cliente, c.Codart.Trim(), c.Cantid ?? 0, c.Fecha?.Date + c.Hora))
                .GroupBy(r => r.Cliente)
                .Select(g => (Cuenta: g.Key, Renglones: g.ToList(), Cambio: g.Max(r => r.Fecha)))
                .Where(c => p == null || c.Cambio >= p.Desde && c.Cambio < p.Fin)
                .OrderByDescending(c => c.Cambio ?? DateTime.MinValue).ToList();
            // The limit is applied after sorting, so it keeps the most recently changed carts.
            if (limite > 0) porCuenta = porCuenta.Take(limite).ToList();
            if (porCuenta.Count == 0) return [];

            var ids = porCuenta.Select(c => (int?)c.Cuenta).ToList();
            var cuentas = await TiendaActividadTextos.CuentasAsync(db, ids, ct);
            var vendedores = await TiendaActividadTextos.VendedoresAsync(db, cuentas.Values.Select(c => (short?)c.Vendedor), ct);
            var numeros = porCuenta.Select(c => c.Cuenta).ToList();
            // Latest AVISO event per account; it decides below whether the cart counts as
            // reminded.
            var avisos = (await db.B2b_Eventos.AsNoTracking().Where(e => e.Tipo == "AVISO" && e.Ctacte != null && numeros.Contains(e.Ctacte.Value))
                    .GroupBy(e => e.Ctacte!.Value).Select(g => new { g.Key, Fecha = g.Max(e => e.Fecha) }).ToListAsync(ct))
                .ToDictionary(a => a.Key, a => a.Fecha);
            // Highest session Numero per account, shown as UltimaVisita.
            var visitas = (await db.B2b_Sesiones.AsNoTracking().Where(s => s.Ctacte != null && numeros.Contains(s.Ctacte.Value))
                    .GroupBy(s => s.Ctacte!.Value).Select(g => new { g.Key, Numero = g.Max(s => s.Numero) }).ToListAsync(ct))
                .ToDictionary(v => v.Key, v => v.Numero);
            // The comprobante code is fetched only for a single account; the list path never calls
            // the valuation service.
            string compro = cuenta is null ? null : await ConseguirCompro(db, ct);

            var salida = new List<(TiendaCarritoFilaDTO, List<FilaCarrito>, Valorizado)>();
            foreach (var c in porCuenta)
            {
                var info = cuentas.GetValueOrDefault(c.Cuenta);
                // In list mode Importe is known only if that cart was valued earlier and has not
                // changed since.
                var valor = cuenta is null ? DeMemoria(alias, c.Cuenta, c.Renglones) : await ValorizarAsync(alias, compro, c.Cuenta, c.Renglones);
                DateTime? recordado = avisos.TryGetValue(c.Cuenta, out var r) ? r : null;
                salida.Add((new TiendaCarritoFilaDTO
                {
                    Cuenta = c.Cuenta, Nombre = info?.Nombre ?? $"Cuenta {c.Cuenta}", Codigo = info?.Numero ?? 0,
                    Mail = info?.Mail, Telefono = info?.Telefono,
                    Vendedor = info is null ? null : vendedores.GetValueOrDefault(info.Vendedor),
                    Renglones = c.Renglones.Count, Unidades = c.Renglones.Sum(x => x.Cantidad),
                    Importe = valor?.Total, UltimoCambio = c.Cambio,
                    Estado = recordado is not null && recordado >= c.Cambio ? "recordado" : "abierto",
                    Recordado = recordado,
                    UltimaVisita = visitas.TryGetValue(c.Cuenta, out var v) ? v : null
                }, c.Renglones, valor));
            }
            return salida;
        }

        public Task<TiendaCarritosDTO> CarritosAsync(DateTime? desde, DateTime? hasta, TiendaFiltrosDTO filtros = null, CancellationToken ct = default)
        {
            return ConBaseAsync(async (db, alias) =>
            {
                await FiltrarAsync(db, filtros, ct);
                // No account and no limit: every cart changed within the range, valued only from
                // the cache.
                var eventosQuery = await CarritosDeAsync(db, alias, null, 0, ct, Rango(desde, hasta));
                var eventos = eventosQuery;
                var lista = eventos.Select(x => x.Item1).ToList();
                return new TiendaCarritosDTO
                {
                    Carritos = lista.OrderByDescending((TiendaCarritoFilaDTO f) => f.UltimoCambio ?? DateTime.MinValue).ToList(),
                    PuedeMandarMail = _mailSender.IsConfigured
                };
            }, "los carritos de la tienda");
        }



        public Task<TiendaCarritoDetalleDTO> CarritoAsync(int cuenta, CancellationToken ct = default) =>
        ConBaseAsync(async (db, alias) =>
        {
            // Single account, at most one cart, with no period filter, and valued through the
            // service.
            var query = await CarritosDeAsync(db, alias, cuenta, 1, ct, null);
            var carrito = query.FirstOrDefault();
            // On an empty list, FirstOrDefault returns the default tuple, whose Item1 is null.
            // That case is reported as not found.
            if (carrito.Item1 == null)
            {
                return new TiendaCarritoDetalleDTO
                {
                    Error = CreateNotFoundError("El carrito de esa cuenta está vacío.")
                };
            }

            var descripciones = await TiendaActividadTextos.ArticulosAsync(db, carrito.Item2.Select(r => r.Codart), ct);
            TiendaAjustesDTO ajustes = await _ajustes.LeerAsync(db, alias, ct);
            TiendaCarritoDetalleDTO tiendaCarritoDetalleDTO = new TiendaCarritoDetalleDTO
            {
                Carrito = carrito.Item1
            };
            List<FilaCarrito> renglones = carrito.Item2;
            // Prices each row from the valued line with the same code; the lookup ignores case.
            // Example: Importe 150 over Cantidad 4 gives Precio 37.5. Rows without a value, or
            // with zero quantity, get no price.
            Func<FilaCarrito, TiendaCarritoRenglonDTO> selector = (r) =>
            {
                (decimal Cantidad, decimal Importe)? valor =
                    (carrito.Item3 != null && carrito.Item3.Lineas.TryGetValue(r.Codart, out var linea)) ? linea : null;
                return new TiendaCarritoRenglonDTO
                {
                    Codart = r.Codart,
                    Descripcion = descripciones.GetValueOrDefault(r.Codart),
                    Cantidad = r.Cantidad,
                    Importe = valor?.Importe,
                    Precio = (valor is { Cantidad: > 0m } v) ? Math.Round(v.Importe / v.Cantidad, 2) : null,
                    Fecha = r.Fecha
                };
            };
            // Sorts by amount, highest first; rows without a value count as 0.
            Func<TiendaCarritoRenglonDTO, decimal> keySelector = (TiendaCarritoRenglonDTO r) => r.Importe ?? 0m;
            tiendaCarritoDetalleDTO.Renglones = (from r in renglones.Select(selector)
                                                 orderby keySelector(r) descending
                                                 select r).ToList();
            // A discount of zero or less, or a missing valuation, leaves DescuentoGeneral null.
            tiendaCarritoDetalleDTO.DescuentoGeneral = ((carrito.Item3?.DescuentoGeneral > 0m) ? new decimal?(carrito.Item3.DescuentoGeneral) : ((decimal?)null));
            tiendaCarritoDetalleDTO.Mensaje = Mensaje(ajustes, carrito.Item1);
            return tiendaCarritoDetalleDTO;
        }, "el carrito");


        /// <summary>
        /// Uses the configured template, or the built-in one when none is set, and fills {cliente},
        /// {renglones} and {importe}. An unvalued cart shows "sin valorizar" in place of an amount.
        /// </summary>
        private static string Mensaje(TiendaAjustesDTO aj, TiendaCarritoFilaDTO c)
        {
            return (aj.MensajeRecordatorio ?? "Hola {cliente}: te quedaron {renglones} artículos en el carrito de la tienda ({importe}). Cuando quieras, entrá con tu usuario y confirmá el pedido.").Replace("{cliente}", c.Nombre).Replace("{renglones}", 
                c.Renglones.ToString()).Replace("{importe}", c.Importe == null ? "sin valorizar" : TiendaActividadTextos.Importe(c.Importe.GetValueOrDefault()));
        }
    }
}
