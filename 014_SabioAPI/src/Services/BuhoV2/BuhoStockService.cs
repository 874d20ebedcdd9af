/*
 * Answers three read-only warehouse queries for the signed-in session: where an article's stock
 * sits, what stock sits at one position, and per-operator activity over recent days. Each public
 * method first checks the session with SinSesion, opens its own database context through the
 * factory using the base class's Alias, and runs untracked queries. Each returns its DTO with
 * Success false and an Error when there is no session, when the lookup finds nothing, or when
 * FallaInesperada catches an exception. Stock quantities come from
 * IStockService.QueryMovimientosArticulos and are summed per group. Names of depots, positions,
 * units and users are fetched in separate queries, matched in memory, and given a fallback label
 * when missing.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2
{
    /// <summary>
    /// Consultas de stock y productividad de BuhoV2 (Q §2.6 y §2.8).
    /// Solo lectura: nadie mueve un artículo desde esta API.
    /// </summary>
    public class BuhoStockService : BuhoServiceBase, IBuhoStockService
    {
        /// <summary>
        /// Each call creates and disposes its own context from this factory, so no context is
        /// shared between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        /// <summary>
        /// Supplies the movement rows that every stock figure here is built on; this class only
        /// filters, groups and sums them.
        /// </summary>
        private readonly IStockService _stock;

        public BuhoStockService(
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            IStockService stock)
            : base(httpContextAccessor)
        {
            _dbFactory = dbFactory;
            _stock = stock;
        }

        public async Task<DondeHayBuhoDTO> DondeHayAsync(string codigo)
        {
            // The session check runs before the try, so a missing session returns its own error
            // and is never routed through FallaInesperada.
            if (SinSesion(out var error)) return new DondeHayBuhoDTO { Success = false, Error = error };

            try
            {
                await using var db = _dbFactory.CreateDbContext(Alias);
                // Null is treated as empty so Trim cannot throw; surrounding spaces from a scanner
                // or keyboard are removed before matching.
                var c = (codigo ?? string.Empty).Trim();

                // The exact internal code is tried first, and the barcode or short-code query runs
                // only on a miss. An internal code therefore wins over another article's barcode
                // with the same text. When several articles share a barcode, FirstOrDefaultAsync
                // picks one with no defined order.
                var articulo = await db.Articulos.AsNoTracking()
                    .Where(a => a.Codigo == c)
                    .Select(a => new { a.Codigo, a.Descri, a.Unidad })
                    .FirstOrDefaultAsync();

                // El código de barras o el código abreviado también cuentan.
                articulo ??= await db.Articulos.AsNoTracking()
                    .Where(a => a.Codabr == c || a.Codbar == c)
                    .Select(a => new { a.Codigo, a.Descri, a.Unidad })
                    .FirstOrDefaultAsync();
                // Reported through Falla with ARTICULO_INEXISTENTE and status 404, not as an
                // exception.
                if (articulo == null)
                    return Falla<DondeHayBuhoDTO>(
                        "ARTICULO_INEXISTENTE", $"No existe el artículo «{c}».", 404);

                // The first item of the user data is taken as the operator's depot. When there is
                // no data it becomes 0, and that value is compared with each depot to set
                // EsDelUsuario.
                var datosUsuario = await DatosUsuarioAsync(db, Usuario);
                short depUsuario = datosUsuario?.Item1 ?? 0;

                // Stock = Mov_Art + Detmovart sin fecha límite, una sola vez
                // por (depósito, ubicación) — no por cada línea.
                var stock = await _stock.QueryMovimientosArticulos(db, codigosArticulos: new List<string> { articulo.Codigo })
                    .GroupBy(v => new { v.Deposi, v.Ubicar })
                    .Select(g => new
                    {
                        g.Key.Deposi,
                        g.Key.Ubicar,
                        Cantidad = g.Sum(v => v.Cantid ?? 0)
                    })
                    .Where(g => g.Cantidad != 0)
                    .ToListAsync();

                // All position numbers are fetched in a single query. Positions missing from
                // Ubicaciones_Art still appear, labelled "Posición N" with Hilo 0 and no picking
                // flag.
                var ubicaciones = stock.Select(f => f.Ubicar).Distinct().ToList();
                var datosUbi = await db.Ubicaciones_Art.AsNoTracking()
                    .Where(u => ubicaciones.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Codigo, u.Nombre, u.Picking, u.Manual, u.Hilo })
                    .ToListAsync();

                // Depot names are likewise fetched in one query, and a missing name falls back to
                // "Depósito N".
                var depositos = stock.Select(f => f.Deposi).Distinct().ToList();
                var nombresDep = await db.Depositos.AsNoTracking()
                    .Where(d => depositos.Contains(d.Numero))
                    .Select(d => new { d.Numero, d.Nombre })
                    .ToListAsync();

                // The article's Unidad is cast to int so it can be compared with the unit table's
                // Numero.
                var unidad = await db.Unidades.AsNoTracking()
                    .Where(u => u.Numero == (int)articulo.Unidad)
                    .Select(u => u.Nombre)
                    .FirstOrDefaultAsync();

                // Regroups the nonzero (depot, position) rows by depot. A depot's Cantidad is the
                // sum of its positions. For example, rows (1, 480, 5) and (1, 12, 3) give depot 1
                // a Cantidad of 8 with two positions. Depots are listed with the operator's own
                // first and the rest by descending quantity. Within a depot, picking positions
                // come first, then lower Hilo, then code.
                var depositosDTO = stock
                    .GroupBy(f => f.Deposi)
                    .Select(g => new StockDepositoBuhoDTO
                    {
                        Deposito = g.Key,
                        Nombre = nombresDep.FirstOrDefault(d => d.Numero == g.Key)?.Nombre?.Trim()
                                 ?? $"Depósito {g.Key}",
                        EsDelUsuario = g.Key == depUsuario,
                        Cantidad = g.Sum(f => f.Cantidad),
                        Posiciones = g.Select(f =>
                        {
                            // A position counts as picking only when Picking is set and Manual is
                            // not.
                            var u = datosUbi.FirstOrDefault(x => x.Numero == f.Ubicar);
                            return new StockPosicionBuhoDTO
                            {
                                Ubicacion = f.Ubicar,
                                Codigo = u?.Codigo?.Trim(),
                                Nombre = u?.Nombre?.Trim() ?? ("Posición " + f.Ubicar),
                                Picking = (u?.Picking ?? false) && !(u?.Manual ?? false),
                                Hilo = u?.Hilo ?? 0,
                                Cantidad = f.Cantidad
                            };
                        }).OrderByDescending(p => p.Picking).ThenBy(p => p.Hilo).ThenBy(p => p.Codigo).ToList()
                    })
                    .Where(d => d.Cantidad != 0 || d.Posiciones.Count > 0)
                    .OrderByDescending(d => d.EsDelUsuario)
                    .ThenByDescending(d => d.Cantidad)
                    .ToList();

                // Total sums the depot quantities, which equals the sum of every nonzero (depot,
                // position) group.
                return new DondeHayBuhoDTO
                {
                    Codigo = articulo.Codigo.Trim(),
                    Descri = articulo.Descri.Trim(),
                    Unidad = unidad?.Trim(),
                    Total = depositosDTO.Sum(d => d.Cantidad),
                    Depositos = depositosDTO
                };
            }
            catch (Exception ex)
            {
                // The original code text, untrimmed, labels the failure for FallaInesperada.
                return FallaInesperada<DondeHayBuhoDTO>(ex, $"Dónde hay {codigo}", "consultar el stock del artículo");
            }
        }

        public async Task<StockUbicacionBuhoDTO> UbicacionAsync(string codigo)
        {
            if (SinSesion(out var error)) return new StockUbicacionBuhoDTO { Success = false, Error = error };

            try
            {
                await using var db = _dbFactory.CreateDbContext(Alias);
                var c = (codigo ?? string.Empty).Trim();
                // With "480", esNumero is true and the query matches Numero 480 or Codigo "480".
                // With "PB.O.D-3", only Codigo can match.
                bool esNumero = int.TryParse(c, out int numero);

                // Posición y ubicación son la misma cosa; se resuelve por código
                // alfanumérico o por número.
                var ubicacion = await db.Ubicaciones_Art.AsNoTracking()
                    .Where(u => (esNumero && u.Numero == numero) || u.Codigo == c)
                    .Select(u => new { u.Numero, u.Codigo, u.Nombre, u.Deposi })
                    .FirstOrDefaultAsync();
                // The error is built inline with UBICACION_INEXISTENTE and status 404.
                if (ubicacion == null)
                    return new StockUbicacionBuhoDTO
                    {
                        Success = false,
                        Error = new()
                        {
                            ErrorTitle = "UBICACION_INEXISTENTE",
                            Detail = $"No existe la posición/ubicación «{c}».",
                            StatusCode = 404
                        }
                    };

                // When the position's depot is not found, dep stays null and both depot fields are
                // returned as null.
                var dep = await db.Depositos.AsNoTracking()
                    .Where(d => d.Numero == (short?)ubicacion.Deposi)
                    .Select(d => new { d.Codigo, d.Nombre })
                    .FirstOrDefaultAsync();

                // Movements at this one position are inner-joined to Articulos by code, so
                // movements whose code has no article row are dropped. They are then grouped per
                // article. The nullable sum turns a group of null quantities into 0. Zero totals
                // are removed, which is why a position with no stock returns an empty list.
                var articulos = await _stock.QueryMovimientosArticulos(db, ubicaciones: new List<int> { ubicacion.Numero })
                    .Select(v => new { v.Codart, v.Cantid })
                    .Join(db.Articulos, ac => ac.Codart, a => a.Codigo,
                          (ac, a) => new { a.Codigo, a.Descri, ac.Cantid })
                    .GroupBy(g => new { g.Codigo, g.Descri })
                    .Select(g => new StockArticuloBuhoDTO
                    {
                        Codigo = g.Key.Codigo.Trim(),
                        Descri = g.Key.Descri.Trim(),
                        Cantidad = g.Sum(x => (decimal?)x.Cantid) ?? 0
                    })
                    .Where(a => a.Cantidad != 0)
                    .OrderBy(a => a.Codigo)
                    .ToListAsync();

                // EsNumeroPosicion only records whether the input parsed as an integer, not
                // whether Numero or Codigo produced the match.
                return new StockUbicacionBuhoDTO
                {
                    Ubicacion = ubicacion.Numero,
                    Codigo = ubicacion.Codigo?.Trim(),
                    Nombre = ubicacion.Nombre?.Trim(),
                    EsNumeroPosicion = esNumero,
                    DepositoCodigo = dep?.Codigo?.Trim(),
                    DepositoNombre = dep?.Nombre?.Trim(),
                    Articulos = articulos
                };
            }
            catch (Exception ex)
            {
                return FallaInesperada<StockUbicacionBuhoDTO>(
                    ex, $"Ubicación {codigo}", "consultar dónde está la ubicación");
            }
        }

        public async Task<ProductividadBuhoDTO> ProductividadAsync(int dias)
        {
            if (SinSesion(out var error)) return new ProductividadBuhoDTO { Success = false, Error = error };

            try
            {
                await using var db = _dbFactory.CreateDbContext(Alias);
                // The window is limited to 1 to 31 days, so 0 or a negative value becomes 1 and
                // 100 becomes 31.
                dias = Math.Clamp(dias, 1, 31);

                // The window counts today as its last day: with dias = 7, desde is six days before
                // today.
                var desde = DateTime.Today.AddDays(-(dias - 1));
                var hasta = DateTime.Today;

                // Pedidos abiertos de los pickeos del período.
                var pedidos = await db.Logs.AsNoTracking()
                    .Where(l => l.Casous == "BUHOPEDIDO"
                             && l.Fecha >= desde.Date && l.Fecha <= hasta.Date
                             && l.Pknume != null)
                    .Select(l => new { l.Usuari, Pedido = l.Pknume!.Value })
                    .Distinct()
                    .ToListAsync();
                var idPedidos = pedidos.Select(p => p.Pedido).Distinct().ToList();

                var preparadasPorPedido = new List<(short Usuario, decimal Prepar)>();
                // Order ids are sent in batches of 400 to keep each Contains list bounded. A
                // prepared line (state 2) is credited to the Usuari stored on the line, not to
                // whoever opened the order, and a null Prepar counts as 0.
                foreach (var lote in idPedidos.Chunk(400))
                {
                    var ids = lote.ToList();
                    var filas = await db.Detmovnoconart.AsNoTracking()
                        .Where(d => ids.Contains(d.Numero) && d.Estado == 2 && d.Usuari != null)
                        .Select(d => new { Usuario = d.Usuari!.Value, Prepar = d.Prepar ?? 0 })
                        .ToListAsync();
                    preparadasPorPedido.AddRange(filas.Select(d => (d.Usuario, d.Prepar)));
                }

                // Matches any log whose text contains the marker, whatever its Casous.
                var logs = await db.Logs.AsNoTracking()
                    .Where(l => l.Fecha >= desde.Date && l.Fecha <= hasta.Date
                             && l.Observ != null && l.Observ.Contains("App BuhoPicking: "))
                    .Select(l => new { l.Usuari, l.Observ })
                    .ToListAsync();
                // The type is the trimmed text after the first marker. For example, "App
                // BuhoPicking: conteo" gives "conteo". The later comparisons are exact and
                // case-sensitive, so other texts are counted nowhere.
                var movimientos = logs.Select(l =>
                {
                    int ini = l.Observ!.IndexOf("App BuhoPicking: ", StringComparison.Ordinal)
                              + "App BuhoPicking: ".Length;
                    return (l.Usuari, Tipo: l.Observ[ini..].Trim());
                }).ToList();

                // Only users seen in order logs or marked logs are listed. Lines credited to
                // anyone else do not appear.
                var usuarios = pedidos.Select(p => p.Usuari)
                    .Concat(movimientos.Select(m => m.Usuari)).Distinct().ToList();
                var nombres = await db.Usuarios.AsNoTracking()
                    .Where(u => usuarios.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Nombre })
                    .ToListAsync();
                // A user with no Usuarios row is shown as "Usuario N".
                string Nombre(short u) => nombres.FirstOrDefault(n => n.Numero == u)?.Nombre?.Trim()
                                          ?? "Usuario " + u;

                // Operators are sorted by prepared lines, then by pickeos, both descending.
                var operarios = usuarios.Select(u => new ProductividadOperarioBuhoDTO
                {
                    Usuario = u,
                    Nombre = Nombre(u),
                    Pedidos = pedidos.Count(p => p.Usuari == u),
                    LineasPreparadas = preparadasPorPedido.Count(p => p.Usuario == u),
                    UnidadesPreparadas = preparadasPorPedido.Where(p => p.Usuario == u).Sum(p => p.Prepar),
                    Conteos = movimientos.Count(m => m.Usuari == u && m.Tipo == "conteo"),
                    Reaprovisionamientos = movimientos.Count(m => m.Usuari == u
                        && m.Tipo == "reaprovisionamiento"),
                    Pickeos = movimientos.Count(m => m.Usuari == u && m.Tipo == "pickeo")
                })
                    .OrderByDescending(o => o.LineasPreparadas)
                    .ThenByDescending(o => o.Pickeos)
                    .ToList();

                // Desde and Hasta are both midnight dates taken from DateTime.Today.
                return new ProductividadBuhoDTO { Desde = desde, Hasta = hasta, Operarios = operarios };
            }
            catch (Exception ex)
            {
                // Any failure in the queries or parsing ends here with a fixed context label.
                return FallaInesperada<ProductividadBuhoDTO>(ex, "Productividad", "calcular la productividad");
            }
        }
    }
}
