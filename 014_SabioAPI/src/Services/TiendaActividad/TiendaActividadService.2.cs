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
            await FiltrarAsync(db, filtros, ct);
            var p = Rango(desde, hasta);
            var (_, eventos) = await AplicarAsync(db, [],
                await EventosDelPeriodoAsync(db, p, ConArticulos(["BUSQUEDA", "AGREGA"]), ct), ct);

            var busquedas = Busquedas(eventos);
            var delPeriodo = eventos.Where(e => e.Tipo == "BUSQUEDA").ToList();
            // Searches are counted per calendar day of their timestamp, to fill the daily series
            // below.
            var porDia = delPeriodo.GroupBy(e => e.Fecha.Date).ToDictionary(g => g.Key, g => g.Count());
            var dias = new List<TiendaDiaDTO>();
            // Every day in the range gets an entry, with zero for days without searches, so the
            // series has no gaps.
            for (var d = p.Desde; d <= p.Hasta; d = d.AddDays(1))
            {
                dias.Add(new TiendaDiaDTO { Fecha = d, Busquedas = porDia.GetValueOrDefault(d) });
            }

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
        /// The store's document code from the general parameters takes precedence. B2b_Config is
        /// read only when that parameter is absent or empty.
        /// </summary>
        private static async Task<string> ComprobanteDeLaTiendaAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var parame = await db.Parames_Generals.AsNoTracking().Select(p => p.Parame).FirstOrDefaultAsync(ct);
            string codigo = ParametroDeLaTienda(parame, "Comprobante");
            if (codigo != null)
            {
                return codigo;
            }

            var comprobante = await db.B2b_Config.AsNoTracking().Select(c => c.Comprobante).FirstOrDefaultAsync(ct);
            return comprobante;
        }

        /// <summary>
        /// Parses "key=value" pairs separated by '|' or ','. For example, "Comprobante=PED|X=1"
        /// gives "PED" for "Comprobante". The key is matched ignoring case and surrounding spaces.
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
                // Pairs with no '=' or more than one '=' are skipped.
                var arr = partes[i].Split('=');
                if (arr.Length == 2 && string.Equals(arr[0].Trim(), nombre, StringComparison.OrdinalIgnoreCase))
                {
                    var valor = arr[1].Trim();
                    if (valor != null && valor.Length > 0)
                    {
                        return valor;
                    }

                    // The first matching key decides. An empty value yields null even if a later
                    // pair repeats the key.
                    return null;
                }
            }

            return null;
        }


        /// <summary>
        /// Fingerprint of the cart contents, ordinal-sorted by article code so row order does not
        /// matter. For example, rows B×2 and A×1 give "A=1;B=2". Any change in an article or a
        /// quantity changes it and invalidates the cached valuation.
        /// </summary>
        private static string Huella(List<FilaCarrito> renglones) =>
        string.Join(";", renglones.OrderBy(r => r.Codart, StringComparer.Ordinal).Select(r => $"{r.Codart}={r.Cantidad}"));


        private static Valorizado DeMemoria(string alias, int cuenta, List<FilaCarrito> renglones)
        {
            // A cached valuation is reused only while the cart still has the same fingerprint.
            // Otherwise null is returned and the cart counts as not yet valued.
            if (Valorizados.TryGetValue($"{alias}|{cuenta}", out var v) && v.Huella == Huella(renglones))
            {
                return v;
            }

            return null;
        }

        /// <summary>
        /// Prices a cart through the store's document type. Returns null when there is no document
        /// code, the cart is empty, the document could not be built or pricing failed.
        /// </summary>
        private async Task<Valorizado> ValorizarAsync(string alias, string compro, int cuenta, List<FilaCarrito> renglones)
        {
            if (compro == null || renglones.Count == 0)
            {
                return null;
            }

            string huella = Huella(renglones);
            string key = $"{alias}|{cuenta}";
            // Cache key is alias plus account, so carts of different databases never share an
            // entry.
            if (Valorizados.TryGetValue(key, out Valorizado guardado) && guardado.Huella == huella)
            {
                return guardado;
            }

            try
            {
                ComprobanteNoContableEnCarritoDTO comprobante = await _comprobantesNoContables.ObtenerComprobanteNoContableEnCarritoAsync(compro, cuenta, false);
                if (!comprobante.Success || comprobante.Cabecera == null)
                {
                    return null;
                }

                // Lines are grouped by trimmed article code, ignoring case, and their quantities
                // and subtotals are summed. An article repeated on several lines therefore becomes
                // one entry.
                Dictionary<string, (decimal Cantidad, decimal Importe)> lineas = comprobante.LineasArticulos
                    .GroupBy(l => l.Articulo.CodigoArticulo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => (Cantidad: g.Sum((LineaCarritoConArticuloDTO l) => l.Cantidad), Importe: g.Sum((LineaCarritoConArticuloDTO l) => l.Subtotal)),
                        StringComparer.OrdinalIgnoreCase);
                Valorizado valorizado = new(huella, comprobante.Cabecera.Total, comprobante.Cabecera.Pordes, lineas);
                // Only successful valuations are stored. A failure leaves any older entry
                // untouched and is retried on the next call.
                Valorizados[key] = valorizado;
                return valorizado;
            }
            catch (Exception ex)
            {
                // A pricing failure is logged and reported as "not valued" instead of failing the
                // whole request.
                MyLogger.logger.Warning(ex, "Tienda: no se pudo valorizar el carrito de la cuenta {Cuenta} ({Alias})", cuenta, alias);
                return null;
            }
        }


        public Task<TiendaCarritosDTO> CarritosAsync(DateTime? desde, DateTime? hasta, TiendaFiltrosDTO filtros = null, CancellationToken ct = default)
        {
            return ConBaseAsync(async (db, alias) =>
            {
                await FiltrarAsync(db, filtros, ct);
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


        public Task<TiendaCarritosImportesDTO> ImportesAsync(List<int> cuentas, CancellationToken ct = default)
        {
            return ConBaseAsync(async (SabioDbContext.SabioDbContext db, string alias) =>
            {
                (TiendaCarritosImportesDTO, List<int>) pendientesQuery = (new TiendaCarritosImportesDTO { Importes = [] }, []);
                var carritos = await CarritosDeAsync(db, alias, null, 0, ct, null);
                var todos = carritos.Select(x => x.Item1).ToDictionary(x => x.Cuenta, x => x.Id_Comprobante);
                // When no accounts are given, every cart with an owner account is processed.
                var pedientes = (cuentas == null) ? todos : todos.Where(x => cuentas.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                // Stock is only queried when all accounts are requested or some requested cart has
                // no document id.
                var cambioStock = cuentas == null || pedientes.Keys.Any(r => todos[r] == null);
                if (cambioStock)
                {
                    DateTime toBeProcessed = DateTime.UtcNow.ApplyTimeZone(TimeZoneInfo.Local);
                    // The local time is truncated to whole seconds. If it does not match the local
                    // clock to the second, DateTime.Now is used instead.
                    DateTime date = toBeProcessed.AddMilliseconds(-toBeProcessed.Millisecond);
                    if (date != new DateTime(date.Year, date.Month, date.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second))
                    {
                        date = DateTime.Now;
                    }

                    // Adds up positive stock quantities per account. It only counts active, not
                    // removed users in no blocking group, with a positive operation whose date
                    // range includes now.
                    var stockPositivos = await (from u in db.Usuarios
                                                join uc in db.Usuario_Cta on u.Id equals uc.Cuenta
                                                join ucd in db.Usuario_Cta_Det on uc.Id equals ucd.Id_Usuario_Cta
                                                join pm in db.Parames_Movstock on ucd.Id_stock equals pm.Id
                                                join pmd in db.Parames_Movstockdetalle on pm.Id_Mov equals pmd.Id
                                                where (from x in u.Usuarios_Grupo
                                                       where x.Grupo.Bloquear == true
                                                       select x).Count() == 0
                                                   && date >= pm.Fecha_Desde && date <= pm.Fecha_Hasta
                                                   && pmd.Cantidad > 0
                                                   && u.Estado && u.Activo == true && u.Baja != true && pm.Operacion > 0
                                                group pmd.Cantidad by uc.Cuenta into grp
                                                select new
                                                {
                                                    Cuenta = grp.Key,
                                                    TotalStock = (long)grp.Sum((int? x) => x)
                                                }).ToDictionaryAsync(x => x.Cuenta, x => x.TotalStock);

                    pendientesQuery = (new TiendaCarritosImportesDTO
                    {
                        Importes = (from x in stockPositivos
                                    where pedientes.Keys.Contains(x.Key)
                                    select new TiendaCarritoImporteDTO
                                    {
                                        Cuenta = x.Key,
                                        StockDisponible = (x.Value > 0)
                                    }).ToList()
                    }, pedientes.Keys.Except(stockPositivos.Keys).ToList());
                }

                return await ValorizarLoteAsync(pendientesQuery.Item1.Importes, pedientes, ct);
            }, "los importes de los carritos");
        }


        public Task<TiendaCarritoDetalleDTO> CarritoAsync(int cuenta, CancellationToken ct = default) =>
        ConBaseAsync(async (db, alias) =>
        {
            var query = await CarritosDeAsync(db, alias, cuenta, 1, ct, null);
            var carrito = query.FirstOrDefault();
            // A missing cart shows up as a default tuple with a null row, which is reported as not
            // found.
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
            // Lines without an amount sort as zero, after every valued line.
            Func<TiendaCarritoRenglonDTO, decimal> keySelector = (TiendaCarritoRenglonDTO r) => r.Importe ?? 0m;
            tiendaCarritoDetalleDTO.Renglones = (from r in renglones.Select(selector)
                                                 orderby keySelector(r) descending
                                                 select r).ToList();
            // A general discount of zero or less is shown as no discount.
            tiendaCarritoDetalleDTO.DescuentoGeneral = ((carrito.Item3?.DescuentoGeneral > 0m) ? new decimal?(carrito.Item3.DescuentoGeneral) : ((decimal?)null));
            tiendaCarritoDetalleDTO.Mensaje = Mensaje(ajustes, carrito.Item1);
            return tiendaCarritoDetalleDTO;
        }, "el carrito");


        private static string Mensaje(TiendaAjustesDTO aj, TiendaCarritoFilaDTO c)
        {
            // A custom reminder text replaces the default one. {cliente}, {renglones} and
            // {importe} are filled from the cart row, and a cart that was not valued reads "sin
            // valorizar".
            return (aj.MensajeRecordatorio ?? "Hola {cliente}: te quedaron {renglones} artículos en el carrito de la tienda ({importe}). Cuando quieras, entrá con tu usuario y confirmá el pedido.").Replace("{cliente}", c.Nombre).Replace("{renglones}", 
                c.Renglones.ToString()).Replace("{importe}", c.Importe == null ? "sin valorizar" : TiendaActividadTextos.Importe(c.Importe.GetValueOrDefault()));
        }
    }
}
