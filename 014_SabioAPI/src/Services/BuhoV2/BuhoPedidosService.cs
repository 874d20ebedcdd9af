/*
 * Runs order picking for warehouse operators. ListarAsync shows orders that are available and have
 * lines in picking locations. TomarAsync claims an order's pending lines for the session user, and
 * DetalleAsync returns what to pick. CambiarLineaAsync records each line's outcome, and
 * FinalizarAsync closes the order, while DevolverAsync releases what the operator still holds. The
 * line columns Estado and Usuari act as the shared lock between operators. Each write opens its
 * own context, runs inside EnTransaccionAsync, and rechecks the header through
 * ProblemaCabeceraAsync against LeerConfigAsync settings. After the commit, Avisar publishes a
 * live event, and lock conflicts turn into 409 answers.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services.BuhoV2
{
    /// <summary>
    /// Picking de pedidos de venta:
    ///  - los pedidos son las cabeceras de Movnocontables de los comprobantes de
    ///    PEDPICKING, en el estado disponible;
    ///  - las líneas son las de Detmovnoconart en ubicaciones de picking;
    ///  - tomar el pedido lleva sus líneas a EnProceso (1), lo que las bloquea para
    ///    otro operario;
    ///  - una línea cargada va a Terminada (2) con la cantidad preparada; una
    ///    salteada a Salteada (3); una sin mercadería a SinStock (4).
    /// </summary>
    public class BuhoPedidosService : BuhoServiceBase, IBuhoPedidosService
    {
        /// <summary>
        /// Each public method builds a fresh context for the session Alias through this factory and
        /// disposes it in its own finally block, so no context outlives a call.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly ISistemaConfigService _sistemaConfig;
        /// <summary>
        /// Writes the bitácora entries tagged with the use-case codes below, on the same context
        /// and transaction as the change they describe, except for stock-outs.
        /// </summary>
        private readonly IUseCaseEventLogService _logs;
        /// <summary>
        /// Receives the live events that Avisar publishes after a successful claim, finalize or
        /// release.
        /// </summary>
        private readonly IBuhoEnVivo _enVivo;

        /// <summary>
        /// Use-case codes for the bitácora. The first is written on finalize, the second when lines
        /// are claimed, the third when lines are released and the fourth when a line is marked out
        /// of stock.
        /// </summary>
        public const string CasoUsoPedido = "BUHOPEDIDO";
        public const string CasoUsoTomado = "BUHOTOMADO";
        public const string CasoUsoDevuelto = "BUHODEVUEL";
        public const string CasoUsoSinStock = "BUHOSINSTK";

        // ESTADOSWMS del catálogo: 0-Pendiente, 1-EnProceso, 2-Terminada, 3-Salteada,
        // 4-SinStock.
        internal const short Pendiente = 0;
        internal const short EnProceso = 1;
        /// <summary>
        /// Only Terminada carries a prepared quantity from the request. Detail views show Prepar as
        /// prepared for every state from Terminada upward, that is 2, 3 and 4.
        /// </summary>
        internal const short Terminada = 2;
        internal const short Salteada = 3;
        internal const short SinStock = 4;

        /// <summary>
        /// The HTTP context accessor goes to the base class, which supplies Alias, Usuario and the
        /// session check used by every method here.
        /// </summary>
        public BuhoPedidosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            ISistemaConfigService sistemaConfig,
            IUseCaseEventLogService logs,
            IBuhoEnVivo enVivo)
            : base(httpContextAccessor)
        {
            _dbFactory = dbFactory;
            _sistemaConfig = sistemaConfig;
            _logs = logs;
            _enVivo = enVivo;
        }

        /// <summary>
        /// Pedidos pendientes de preparar que tienen líneas en ubicaciones de picking.
        /// Con texto de búsqueda quedan sólo los que tienen un artículo que coincide.
        /// </summary>
        public async Task<PedidosBuhoDTO> ListarAsync(string? buscar = null)
        {
            // A null config means PEDPICKING is absent or lists no vouchers. The list then comes
            // back empty instead of as an error.
            Config? cfg = await ConfigAsync();
            if (cfg == null)
            {
                return new PedidosBuhoDTO();
            }

            List<string> codigos = cfg.Comprobantes;
            // Both bounds are midnight dates and both are inclusive. For example, Dias = 7 on the
            // 10th gives a window from the 3rd at 00:00 up to the 10th at 00:00.
            DateTime desde = FuncionesComunes.Now().Date.AddDays(-cfg.Dias);
            DateTime hasta = FuncionesComunes.Now().Date;

            // The context is disposed in the finally block below, on every return path.
            SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
            try
            {
                // Comprobantes de la familia, en el estado disponible y no anulados.
                IQueryable<MovnocontablesModel> consulta = db.Movnocontables
                    .AsNoTracking().Where(v => codigos.Contains((v.Compro ?? string.Empty).Trim())
                        && v.Estado == cfg.EstadoDisponible
                        && v.Fecanu == null
                        && (v.Saldo ?? 0) > 0
                        && v.Fecha >= desde && v.Fecha <= hasta);

                // The query is materialized here for the headers. It is also reused as a subquery
                // in the two reads below, so they see the same voucher, state, balance and date
                // filters.
                var cabeceras = await consulta
                    .Select(v => new
                    {
                        v.Numint,
                        v.Compro,
                        v.Nrocom,
                        v.Fecha,
                        Cliente = v.Codcli,
                        v.Observ
                    })
                    .ToListAsync();

                // The inner join with locations drops lines without a location. Only picking,
                // non-manual locations count. Orders with no such line are missing from this
                // dictionary, and that later removes them from the list.
                var porPedido = (await db.Detmovnoconart.AsNoTracking()
                    .Join(db.Ubicaciones_Art, d => d.Ubicar, u => u.Numero, (d, u) => new { d, u })
                    .Where(h => h.u.Picking == true && h.u.Manual != true
                        && consulta.Any(v => v.Numint == h.d.Numero))
                    .GroupBy(h => h.d.Numero)
                    .Select(g => new
                    {
                        Pedido = (int)g.Key,
                        Lineas = g.Count(),
                        Cantid = g.Sum(h => h.d.Cantid ?? 0),
                        Prepar = g.Sum(h => h.d.Prepar ?? 0)
                    })
                    .ToListAsync())
                    .ToDictionary(l => l.Pedido);

                // Con texto se cruza con los artículos de cada pedido.
                Dictionary<int, string>? coincidencias = null;
                // Blank or whitespace input disables the search. Otherwise the trimmed text is
                // upper-cased to match the ToUpper applied to code and description in SQL.
                string? texto = string.IsNullOrWhiteSpace(buscar) ? null : buscar.Trim().ToUpperInvariant();
                if (texto != null)
                {
                    // Matches are searched over every line of the order, not just those in picking
                    // locations. An order is kept if any article code or description contains the
                    // text.
                    var encontradas = await db.Detmovnoconart.AsNoTracking()
                        .Where(d => d.Codart != null
                            && consulta.Any(v => v.Numint == d.Numero)
                            && (d.Codart.ToUpper().Contains(texto)
                                || (d.Descri != null && d.Descri.ToUpper().Contains(texto))))
                        .Select(d => new { Numero = (int)d.Numero, d.Codart, d.Descri })
                        .ToListAsync();
                    // Each order gets its distinct trimmed matching codes joined with commas. For
                    // example, matching lines A1, A1 and B2 give "A1, B2".
                    coincidencias = encontradas
                        .GroupBy(x => x.Numero)
                        .ToDictionary(
                            g => g.Key,
                            g => string.Join(", ", g.Select(x => x.Codart!.Trim()).Distinct()));
                }

                // An order is listed only if it has picking lines and, when searching, a match.
                // Unidades sums Prepar when WMSPREPAR is on and Cantid otherwise. The result is
                // ordered oldest first, with Numint breaking ties.
                return new PedidosBuhoDTO
                {
                    Pedidos = cabeceras
                        .Where(v => porPedido.ContainsKey(v.Numint))
                        .Where(v => coincidencias == null || coincidencias.ContainsKey(v.Numint))
                        .Select(v => new PedidoBuhoDTO
                        {
                            Numint = v.Numint,
                            Compro = v.Compro!.Trim(),
                            Nrocom = NumeroParaMostrar(v.Nrocom),
                            Fecha = v.Fecha,
                            Cliente = v.Cliente?.Trim(),
                            Lineas = porPedido[v.Numint].Lineas,
                            Unidades = cfg.UsaPrepar
                                ? porPedido[v.Numint].Prepar : porPedido[v.Numint].Cantid,
                            Obsolmedorn = string.IsNullOrWhiteSpace(v.Observ) ? null : v.Observ.Trim(),
                            Coincidencia = coincidencias?.GetValueOrDefault(v.Numint)
                        })
                        .OrderBy(p => p.Fecha)
                        .ThenBy(p => p.Numint)
                        .ToList()
                };
            }
            finally
            {
                await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Toma un pedido para prepararlo: sus líneas pendientes pasan a EnProceso.
        /// </summary>
        public async Task<PedidoDetalleBuhoDTO> TomarAsync(int pedido)
        {
            ErrorModelDTO? sinSesion;
            // The session check comes first, so an unauthenticated call touches neither config nor
            // database.
            if (SinSesion(out sinSesion))
            {
                return new PedidoDetalleBuhoDTO { Success = false, Error = sinSesion };
            }

            try
            {
                Config? cfg = await ConfigAsync();
                if (cfg == null)
                {
                    // Without picking configuration, the claim fails with 422 before any database
                    // work.
                    return Falla<PedidoDetalleBuhoDTO>(
                        "SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);
                }

                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
                try
                {
                    // Inside the delegate, null means the claim succeeded and the detail should be
                    // loaded next; a non-null value is an error to return as is. Commit happens
                    // only on the success path.
                    PedidoDetalleBuhoDTO? resultado = await EnTransaccionAsync(db, async tx =>
                    {
                        // ProblemaCabeceraAsync turns a missing, cancelled or no-longer-available
                        // header into an error. A missing header gives 404 and a header in another
                        // state gives 409.
                        MovnocontablesModel? cab = await db.Movnocontables
                            .AsNoTracking().FirstOrDefaultAsync(v => v.Numint == pedido);
                        ErrorModelDTO? problema = await ProblemaCabeceraAsync(db, cab, cfg);
                        if (problema != null)
                        {
                            return new PedidoDetalleBuhoDTO { Success = false, Error = problema };
                        }

                        // Lines are loaded with tracking (true) so that the state changes below
                        // are written by SaveChangesAsync.
                        List<DetmovnoconartModel> lineas = await LineasPickingAsync(db, pedido, true);
                        if (lineas.Count == 0)
                        {
                            return Falla<PedidoDetalleBuhoDTO>(
                                "SIN_LINEAS_PICKING", "El pedido no tiene artículos en posiciones de picking.", 422);
                        }
                        // A single EnProceso line held by another user blocks the whole order.
                        // Lines with Usuari null or 0, or held by this user, do not block.
                        DetmovnoconartModel? tomada = lineas.FirstOrDefault(l =>
                            l.Estado == EnProceso && l.Usuari is > 0 && l.Usuari != Usuario);
                        if (tomada != null)
                        {
                            return Falla<PedidoDetalleBuhoDTO>("PEDIDO_TOMADO",
                                $"Este pedido lo está preparando {await NombreUsuarioAsync(db, tomada.Usuari!.Value)}.", 409);
                        }

                        // A null Estado counts as Pendiente, so lines never touched by picking are
                        // claimable.
                        List<DetmovnoconartModel> disponibles = lineas
                            .Where(l => (l.Estado ?? Pendiente) == Pendiente).ToList();

                        // Sin pendientes sólo se sigue si el operario ya tenía líneas tomadas.
                        if (disponibles.Count == 0
                            && !lineas.Any(l => l.Estado == EnProceso && l.Usuari == Usuario))
                        {
                            return Falla<PedidoDetalleBuhoDTO>(
                                "PEDIDO_SIN_PENDIENTES", "Ya no quedan líneas para preparar en este pedido.", 409);
                        }

                        // Claiming writes both the state and the owner. Later calls use Usuari to
                        // decide who may change, finalize or release each line.
                        foreach (DetmovnoconartModel linea in disponibles)
                        {
                            linea.Estado = EnProceso;
                            linea.Usuari = Usuario;
                        }
                        // The claim is saved before the log entry, and both are committed together
                        // below. An entry is written only when at least one line was actually
                        // claimed.
                        await db.SaveChangesAsync();

                        if (disponibles.Count > 0)
                        {
                            await _logs.AppendLogWithUseCaseCodeAsync(db, Usuario, CasoUsoTomado,
                                $"{cab!.Compro.Trim()} {NumeroParaMostrar(cab.Nrocom)}: tomó {disponibles.Count} líneas",
                                pedido, null);
                        }

                        await tx.CommitAsync();
                        return null;
                    });
                    // The lines tracked during the claim are detached before the same context
                    // serves the detail read. The live event goes out only after the commit.
                    if (resultado == null)
                    {
                        db.ChangeTracker.Clear();
                        Avisar("tomado", pedido);

                        // Se devuelve el detalle recién tomado.
                        resultado = await DetalleEnAsync(db, pedido, cfg);
                    }
                    return resultado;
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex) when (EsConflicto(ex))
            {
                return Falla<PedidoDetalleBuhoDTO>(
                    "PEDIDO_TOMADO", "Otro operario acaba de tomar este pedido.", 409);
            }
            catch (Exception ex)
            {
                return FallaInesperada<PedidoDetalleBuhoDTO>(ex,
                    "Tomar pedido " + pedido, "tomar el pedido");
            }
        }

        /// <summary>
        /// Detalle de un pedido ya tomado: sus artículos, la ubicación de cada uno y,
        /// si el trabajo ya empezó, lo que lleva cargado.
        /// </summary>
        public async Task<PedidoDetalleBuhoDTO> DetalleAsync(int pedido)
        {
            ErrorModelDTO? sinSesion;
            if (SinSesion(out sinSesion))
            {
                return new PedidoDetalleBuhoDTO { Success = false, Error = sinSesion };
            }

            try
            {
                Config? cfg = await ConfigAsync();
                if (cfg == null)
                {
                    return Falla<PedidoDetalleBuhoDTO>(
                        "SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);
                }

                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
                try
                {
                    // This only checks that the order exists and is not cancelled. DetalleEnAsync
                    // then applies the full header check, including the available state.
                    bool existe = await db.Movnocontables.AsNoTracking()
                        .AnyAsync(v => v.Numint == pedido && v.Fecanu == null);
                    if (!existe)
                    {
                        return Falla<PedidoDetalleBuhoDTO>(
                            "PEDIDO_INEXISTENTE", "El pedido no existe o fue anulado.", 404);
                    }

                    // The detail fails with PEDIDO_NO_TOMADO if the user holds no line of the
                    // order, so this call needs an earlier TomarAsync.
                    return await DetalleEnAsync(db, pedido, cfg);
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                return FallaInesperada<PedidoDetalleBuhoDTO>(ex,
                    "Detalle pedido " + pedido, "leer el pedido");
            }
        }

        /// <summary>
        /// Da por terminada una línea: preparada, salteada o sin stock.
        /// La cantidad sólo cuenta para "preparada" y no puede superar lo pedido.
        /// </summary>
        public async Task<ResponseModelDTO> CambiarLineaAsync(int pedido, int linea, LineaCambioBuhoRequest cambio)
        {
            ErrorModelDTO? sinSesion;
            if (SinSesion(out sinSesion))
            {
                return new ResponseModelDTO { Success = false, Error = sinSesion };
            }

            short estado;
            // Matching ignores case and surrounding spaces. Both "sinstock" and "sin_stock" map to
            // SinStock, and anything else becomes the -1 sentinel rejected with 400 before any
            // database access.
            string estadoTxt = (cambio.Estado ?? string.Empty).Trim().ToLowerInvariant();
            switch (estadoTxt)
            {
                case "preparada":
                    estado = Terminada;
                    break;
                case "salteada":
                    estado = Salteada;
                    break;
                case "sinstock":
                case "sin_stock":
                    estado = SinStock;
                    break;
                default:
                    estado = -1;
                    break;
            }
            if (estado < 0)
            {
                return Falla<ResponseModelDTO>(
                    "DATO_INVALIDO", "Estado de línea desconocido: tiene que ser preparada, salteada o sinstock.", 400);
            }
            // A negative quantity is rejected even for salteada or sinstock, where the quantity is
            // otherwise ignored.
            if (cambio.Cantidad < 0)
            {
                return Falla<ResponseModelDTO>(
                    "DATO_INVALIDO", "La cantidad no puede ser negativa.", 400);
            }

            try
            {
                Config? cfg = await ConfigAsync();
                if (cfg == null)
                {
                    return Falla<ResponseModelDTO>(
                        "SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);
                }

                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
                try
                {
                    // Texto y artículo de la línea que quedó sin stock: se registra en la
                    // bitácora recién cuando el commit volvió bien.
                    (string Texto, string Codart)? sinStock = null;

                    ResponseModelDTO resultado = await EnTransaccionAsync(db, async tx =>
                    {
                        // The value is cleared at the start of each run of the delegate, so only a
                        // run that reaches the commit leaves text to log.
                        sinStock = null;
                        MovnocontablesModel? cab = await db.Movnocontables
                            .AsNoTracking().FirstOrDefaultAsync(v => v.Numint == pedido);
                        ErrorModelDTO? problema = await ProblemaCabeceraAsync(db, cab, cfg);
                        if (problema != null)
                        {
                            return new ResponseModelDTO { Success = false, Error = problema };
                        }

                        // The line is loaded tracked and must match both its own Numint and the
                        // order number. A line id from another order gives 404.
                        DetmovnoconartModel? d = await db.Detmovnoconart.FirstOrDefaultAsync(
                            x => x.Numint == linea && x.Numero == pedido);
                        if (d == null)
                        {
                            return Falla<ResponseModelDTO>(
                                "LINEA_INEXISTENTE", "Esa línea no es de este pedido.", 404);
                        }

                        // A Pendiente line here means the claim was released, for example by
                        // DevolverAsync. The operator must take the order again.
                        short estadoAnterior = d.Estado ?? Pendiente;
                        if (estadoAnterior == Pendiente)
                        {
                            return Falla<ResponseModelDTO>(
                                "PEDIDO_NO_TOMADO", "La línea volvió a pendiente: tomá el pedido de nuevo.", 409);
                        }
                        // A line owned by another user is refused with that user's name. Usuari
                        // null or 0 lets the change through and assigns the line to this user.
                        if (d.Usuari is > 0 && d.Usuari != Usuario)
                        {
                            return Falla<ResponseModelDTO>(
                                "PEDIDO_TOMADO",
                                $"Esta línea la está preparando {await NombreUsuarioAsync(db, d.Usuari.Value)}.", 409);
                        }

                        // The limit is the larger of Cantid and, with WMSPREPAR on, the stored
                        // Prepar. For example, Cantid 5 and Prepar 6 give 6 with WMSPREPAR on and
                        // 5 with it off.
                        decimal max = Math.Max(d.Cantid ?? 0, cfg.UsaPrepar
                            ? (d.Prepar ?? 0) : 0);

                        // Sólo cuenta para "preparada"; para las otras dos salidas vale cero.
                        decimal preparada = estado == Terminada ? cambio.Cantidad : 0;

                        // With max 5 and a request of 7, the answer is 422 with "Se pidieron 5 y
                        // estás cargando 7". Salteada and sinstock always pass because their
                        // quantity is 0.
                        if (preparada > max)
                        {
                            return Falla<ResponseModelDTO>(
                                "CANTIDAD_EXCEDE", $"Se pidieron {max:0.###} y estás cargando {preparada:0.###}.", 422);
                        }

                        // Articulo is null when the code has no article row. The serial check
                        // below then treats the article as not serialized.
                        var articulo = await db.Articulos.AsNoTracking()
                            .Where(a => a.Codigo == d.Codart)
                            .Select(a => new { Conser = a.Conser == true })
                            .FirstOrDefaultAsync();

                        // Serials are read only for preparada. Non-positive ids and duplicates are
                        // removed, and for the other states the list is empty, so the replacement
                        // below deletes every serial stored for the line.
                        List<int> seriales = (estado == Terminada
                                ? cambio.Seriales
                                : new List<int>())
                            .Where(s => s > 0).Distinct().ToList();
                        if (seriales.Count > 0)
                        {
                            if (articulo?.Conser != true)
                            {
                                return Falla<ResponseModelDTO>(
                                    "DATO_INVALIDO", "Este artículo no se prepara por número de serie.", 400);
                            }
                            // Serials are compared to the same limit as quantities. With max 3,
                            // four serials give 422.
                            if (seriales.Count > max)
                            {
                                return Falla<ResponseModelDTO>(
                                    "CANTIDAD_EXCEDE", $"Se pidieron {max:0.###} y leíste {seriales.Count} seriales.", 422);
                            }
                            // Los seriales tienen que ser de este artículo.
                            List<int> validos = await db.Seriales.AsNoTracking()
                                .Where(s => seriales.Contains(s.Numint)
                                    && s.Codart == d.Codart)
                                .Select(s => s.Numint).ToListAsync();
                            // Duplicates were already removed, so equal counts mean every id
                            // exists and belongs to this article. Any unknown or foreign id makes
                            // the counts differ.
                            if (validos.Count != seriales.Count)
                            {
                                return Falla<ResponseModelDTO>(
                                    "SERIAL_NO_CORRESPONDE",
                                    "Uno de los seriales leídos no es de este artículo.", 422);
                            }
                        }

                        // The line moves to its final state under this user. Salteada keeps the
                        // Prepar already stored, while Terminada stores the request and SinStock
                        // stores 0.
                        d.Estado = estado;
                        d.Usuari = Usuario;
                        if (estado != Salteada)
                        {
                            d.Prepar = preparada;
                        }

                        // Only a change into SinStock logs a stock-out. Marking an already
                        // out-of-stock line again does not log twice.
                        bool dejaPlaza = estado == SinStock && estadoAnterior != SinStock;

                        // Los seriales se reemplazan por completo: volver a
                        // preparar limpia los leídos antes que ya no van.
                        var grabados = await db.Movserialesnocon
                            .Where(m => m.Nocont == linea).ToListAsync();
                        // Stored serials not in the new list are removed and new ones are added,
                        // while those in both stay. For example, stored {10, 11} and read {11, 12}
                        // removes 10 and adds 12.
                        db.Movserialesnocon.RemoveRange(
                            grabados.Where(m => !seriales.Contains(m.Nroser)));
                        foreach (int nroser in seriales)
                        {
                            if (grabados.All(m => m.Nroser != nroser))
                            {
                                db.Movserialesnocon.Add(new MovserialesnoconModel
                                {
                                    Nocont = linea,
                                    Nroser = nroser,
                                    Cantid = 1
                                });
                            }
                        }
                        // The line state, quantity and serial changes are written in one save
                        // inside the transaction.
                        await db.SaveChangesAsync();

                        if (dejaPlaza)
                        {
                            // The location is labelled by its Codigo, then its Nombre, then an
                            // empty string. An empty label leaves the " en …" part out of the
                            // text.
                            string ubicacion = await db.Ubicaciones_Art.AsNoTracking()
                                .Where(u => u.Numero == d.Ubicar)
                                .Select(u => (u.Codigo ?? u.Nombre))
                                .FirstOrDefaultAsync() ?? string.Empty;
                            // The description is preferred for the message, and the article code
                            // is used when the description is blank.
                            string nombreArticulo = !string.IsNullOrWhiteSpace(d.Descri)
                                ? d.Descri.Trim() : d.Codart.Trim();
                            sinStock = ($"{cab!.Compro.Trim()} {NumeroParaMostrar(cab.Nrocom)}: sin stock {nombreArticulo}"
                                + (string.IsNullOrWhiteSpace(ubicacion) ? ""
                                   : " en " + ubicacion.Trim()),
                                d.Codart.Trim());
                        }

                        // Commit comes before the stock-out entry. That entry is written
                        // afterwards through RegistrarSinStockAsync on its own context.
                        await tx.CommitAsync();
                        return new ResponseModelDTO();
                    });
                    // The stock-out is logged only for a successful result that had a pending
                    // entry. Rejected changes never write it.
                    if (sinStock != null && resultado.Success && resultado.Error == null)
                    {
                        await RegistrarSinStockAsync(pedido, sinStock.Value.Texto, sinStock.Value.Codart);
                    }
                    return resultado;
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex) when (EsConflicto(ex))
            {
                return Falla<ResponseModelDTO>(
                    "BASE_OCUPADA", "Otro operario está grabando sobre esta línea. Probá de nuevo.", 409);
            }
            catch (Exception ex)
            {
                return FallaInesperada<ResponseModelDTO>(ex,
                    $"Línea {linea} del pedido {pedido}", "grabar la línea");
            }
        }

        /// <summary>
        /// No es fatal: si la bitácora falla la línea igual quedó grabada.
        /// </summary>
        private async Task RegistrarSinStockAsync(int pedido, string texto, string codart)
        {
            // The entry uses a separate context, so it runs outside the committed transaction. Any
            // failure is only written as a warning, and the line change stands.
            try
            {
                SabioDbContext.SabioDbContext log = _dbFactory.CreateDbContext(Alias);
                try
                {
                    await _logs.AppendLogWithUseCaseCodeAsync(log, Usuario, CasoUsoSinStock, texto, pedido, codart);
                }
                finally
                {
                    await log.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "BuhoV2: no se pudo registrar en LOGS la línea sin stock del pedido {Pedido}", pedido);
            }
        }

        /// <summary>
        /// Termina el pedido: si todas sus líneas quedaron en un estado de cierre pasa
        /// al estado final (o al cancelado cuando no se preparó nada y así está
        /// configurado); si no, quedan líneas que se preparan aparte.
        /// </summary>
        public async Task<FinalizarPedidoBuhoDTO> FinalizarAsync(int pedido)
        {
            ErrorModelDTO? sinSesion;
            if (SinSesion(out sinSesion))
            {
                return new FinalizarPedidoBuhoDTO { Success = false, Error = sinSesion };
            }

            try
            {
                Config? cfg = await ConfigAsync();
                if (cfg == null)
                {
                    return Falla<FinalizarPedidoBuhoDTO>(
                        "SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);
                }

                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
                try
                {
                    FinalizarPedidoBuhoDTO resultado = await EnTransaccionAsync(db, async tx =>
                    {
                        MovnocontablesModel? cab = await db.Movnocontables
                            .AsNoTracking().FirstOrDefaultAsync(v => v.Numint == pedido);
                        ErrorModelDTO? problema = await ProblemaCabeceraAsync(db, cab, cfg);
                        if (problema != null)
                        {
                            return new FinalizarPedidoBuhoDTO { Success = false, Error = problema };
                        }

                        // The left join keeps every line of the order, including lines without a
                        // location or outside picking. Picking marks the ones that are picking and
                        // not manual, and Posicion carries their location code.
                        var lineas = await (from d in db.Detmovnoconart.AsNoTracking()
                                            join u in db.Ubicaciones_Art on d.Ubicar equals u.Numero into ubicaciones
                                            from u in ubicaciones.DefaultIfEmpty()
                                            where d.Numero == pedido
                                            select new
                                            {
                                                d.Numint,
                                                Estado = d.Estado ?? Pendiente,
                                                d.Usuari,
                                                Prepar = d.Prepar ?? 0,
                                                Picking = u != null && u.Picking == true && u.Manual != true,
                                                Posicion = u != null ? u.Codigo : null
                                            }).ToListAsync();

                        // The operator must own at least one picking line, in any state, to
                        // finalize.
                        if (!lineas.Any(l => l.Picking && l.Usuari == Usuario))
                        {
                            return Falla<FinalizarPedidoBuhoDTO>(
                                "PEDIDO_NO_TOMADO", "No tenés líneas tomadas de este pedido.", 409);
                        }

                        // Las líneas de picking tienen que estar todas resueltas.
                        var pendientes = lineas
                            .Where(l => l.Picking && (l.Estado == Pendiente || l.Estado == EnProceso)).ToList();
                        if (pendientes.Count > 0)
                        {
                            // If another user owns an unresolved picking line, the error names
                            // that user. Otherwise it lists where the unresolved lines are.
                            var ajena = pendientes.FirstOrDefault(l => l.Usuari is > 0 && l.Usuari != Usuario);
                            if (ajena != null)
                            {
                                return Falla<FinalizarPedidoBuhoDTO>("PEDIDO_INCOMPLETO",
                                    $"Quedan líneas que está preparando {await NombreUsuarioAsync(db, ajena.Usuari!.Value)}.", 409);
                            }
                            // Distinct trimmed position codes are joined with commas and cut to
                            // 120 characters by Recortar. Lines without a code are left out of the
                            // list.
                            string posiciones = string.Join(", ", pendientes
                                .Select(f => f.Posicion)
                                .Where(p => !string.IsNullOrWhiteSpace(p))
                                .Select(p => p!.Trim())
                                .Distinct());
                            return Falla<FinalizarPedidoBuhoDTO>("PEDIDO_INCOMPLETO",
                                $"Quedan {pendientes.Count} líneas sin preparar"
                                + (posiciones.Length > 0 ? " en " + Recortar(posiciones, 120) : "") + ".", 409);
                        }

                        // Every line counts here, picking or not. With the default closing states
                        // {2, 3, 4}, four finished picking lines plus one untouched non-picking
                        // line give aparte = 1, and the order keeps its state.
                        int aparte = lineas.Count(l => !cfg.EstadosCierre.Contains(l.Estado));
                        bool cerrado = aparte == 0;
                        short estadoPedido = cab!.Estado;
                        if (cerrado)
                        {
                            // The cancel state is used only when cancel is configured and no line
                            // has Prepar above 0; otherwise the final state from CAMBIO-PED is
                            // used. ExecuteUpdateAsync writes straight to the table within the
                            // open transaction.
                            estadoPedido = cfg.CancelaSinPreparar && !lineas.Any(l => l.Prepar > 0)
                                ? cfg.EstadoCancelado
                                : cfg.EstadoFinal;
                            await db.Movnocontables
                                .Where(v => v.Numint == pedido)
                                .ExecuteUpdateAsync(s => s.SetProperty(v => v.Estado, estadoPedido));
                        }

                        // The log counts only this operator's Terminada picking lines. Salteada
                        // and SinStock lines are not counted as prepared.
                        int preparadas = lineas.Count(l => l.Picking && l.Usuari == Usuario && l.Estado == Terminada);
                        await _logs.AppendLogWithUseCaseCodeAsync(db, Usuario, CasoUsoPedido,
                            $"{cab.Compro.Trim()} {NumeroParaMostrar(cab.Nrocom)}: finalizó con {preparadas} líneas preparadas",
                            pedido, null);
                        await tx.CommitAsync();
                        // The result is built after the commit. It reports the header state, which
                        // is unchanged when lines remain apart.
                        return await ResultadoAsync(db, estadoPedido, cerrado, aparte);
                    });
                    // The live event is sent only for a successful finalize, not for a rejected
                    // one.
                    if (resultado != null && resultado.Success && resultado.Error == null)
                    {
                        Avisar("finalizado", pedido);
                    }
                    return resultado!;
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex) when (EsConflicto(ex))
            {
                return Falla<FinalizarPedidoBuhoDTO>(
                    "BASE_OCUPADA", "Otro operario está grabando sobre este pedido. Probá de nuevo.", 409);
            }
            catch (Exception ex)
            {
                return FallaInesperada<FinalizarPedidoBuhoDTO>(ex,
                    "Finalizar pedido " + pedido, "finalizar el pedido");
            }
        }

        /// <summary>
        /// Suelta las líneas que este operario tiene tomadas o salteadas de un pedido:
        /// vuelven a pendiente.
        /// </summary>
        public async Task<ResponseModelDTO> DevolverAsync(int pedido)
        {
            ErrorModelDTO? sinSesion;
            if (SinSesion(out sinSesion))
            {
                return new ResponseModelDTO { Success = false, Error = sinSesion };
            }

            try
            {
                // The release skips the config and header checks, so it works whatever state the
                // order is in.
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
                try
                {
                    await EnTransaccionAsync(db, async tx =>
                    {
                        List<DetmovnoconartModel> lineas = await LineasPickingAsync(db, pedido, true);
                        // Only this user's EnProceso and Salteada lines go back to Pendiente.
                        // Terminada and SinStock lines keep their outcome, and Usuari is left as
                        // it was.
                        List<DetmovnoconartModel> pendientes = lineas.Where(l => l.Usuari == Usuario
                            && (l.Estado == EnProceso || l.Estado == Salteada)).ToList();
                        foreach (DetmovnoconartModel l in pendientes)
                        {
                            l.Estado = Pendiente;
                        }

                        // The header is read only to label the log entry. The null-conditional
                        // access still produces a message when the header is missing.
                        await db.SaveChangesAsync();
                        if (pendientes.Count > 0)
                        {
                            var cab = await db.Movnocontables.AsNoTracking()
                                .Where(v => v.Numint == pedido)
                                .Select(v => new { v.Compro, v.Nrocom })
                                .FirstOrDefaultAsync();
                            await _logs.AppendLogWithUseCaseCodeAsync(db, Usuario, CasoUsoDevuelto,
                                $"{cab?.Compro.Trim()} {NumeroParaMostrar(cab?.Nrocom)}: devolvió {pendientes.Count} líneas sin terminar",
                                pedido, null);
                        }

                        await tx.CommitAsync();
                        return true;
                    });
                    // The event is published after the transaction even when nothing was released.
                    // The delegate's return value is not used.
                    Avisar("liberado", pedido);
                    return new ResponseModelDTO();
                }
                finally
                {
                    await db.DisposeAsync();
                }
            }
            catch (Exception ex) when (EsConflicto(ex))
            {
                return Falla<ResponseModelDTO>(
                    "BASE_OCUPADA", "Otro operario está grabando sobre este pedido. Probá de nuevo.", 409);
            }
            catch (Exception ex)
            {
                return FallaInesperada<ResponseModelDTO>(ex, "Devolver pedido " + pedido, "devolver el pedido");
            }
        }

        /// <summary>
        /// TomarAsync and DetalleAsync share this reader. It revalidates the header and reads
        /// picking lines ordered by location code, then line id. It refuses orders another user is
        /// working or this user holds no line of, then attaches read and available serials.
        /// </summary>
        private async Task<PedidoDetalleBuhoDTO> DetalleEnAsync(SabioDbContext.SabioDbContext db, int pedido, Config cfg)
        {
            MovnocontablesModel? cab = await db.Movnocontables.AsNoTracking()
                .Where(v => v.Numint == pedido)
                .FirstOrDefaultAsync();
            ErrorModelDTO? problema = await ProblemaCabeceraAsync(db, cab, cfg);
            if (problema != null)
            {
                return new PedidoDetalleBuhoDTO { Success = false, Error = problema };
            }

            // The inner join on locations keeps only lines with a location. The left join on
            // articles keeps lines whose code has no article, with no barcode and no serial flag.
            var lineas = await (from d in db.Detmovnoconart.AsNoTracking()
                                join u in db.Ubicaciones_Art on d.Ubicar equals u.Numero
                                join a in db.Articulos on d.Codart equals a.Codigo into articulos
                                from a in articulos.DefaultIfEmpty()
                                where d.Numero == pedido && u.Picking == true && u.Manual != true
                                orderby u.Codigo, d.Numint
                                select new
                                {
                                    d.Numint,
                                    d.Codart,
                                    d.Descri,
                                    Codbar = a != null ? a.Codbar : null,
                                    Conser = a != null && a.Conser == true,
                                    Cantid = d.Cantid ?? 0,
                                    Prepar = d.Prepar ?? 0,
                                    Estado = d.Estado ?? Pendiente,
                                    d.Usuari,
                                    d.Deposi,
                                    Ubicacion = d.Ubicar,
                                    u.Codigo,
                                    u.Nombre,
                                    Hilo = u.Hilo ?? 0
                                }).ToListAsync();
            if (lineas.Count == 0)
            {
                return Falla<PedidoDetalleBuhoDTO>(
                    "SIN_LINEAS_PICKING", "El pedido no tiene artículos en posiciones de picking.", 422);
            }

            // Any EnProceso line owned by another user makes the whole detail unavailable, just as
            // in TomarAsync.
            var tomada = lineas.FirstOrDefault(l =>
                l.Estado == EnProceso && l.Usuari is > 0 && l.Usuari != Usuario);
            if (tomada != null)
            {
                return Falla<PedidoDetalleBuhoDTO>("PEDIDO_TOMADO",
                    $"Este pedido lo está preparando {await NombreUsuarioAsync(db, tomada.Usuari!.Value)}.", 409);
            }
            // At least one line must belong to this user, in any state. Otherwise the operator has
            // not taken the order.
            if (!lineas.Any(l => l.Usuari == Usuario))
            {
                return Falla<PedidoDetalleBuhoDTO>(
                    "PEDIDO_NO_TOMADO", "Tomá el pedido antes de prepararlo.", 409);
            }

            List<int> numints = lineas.Select(l => l.Numint).ToList();
            // These are the serials already recorded for the shown lines, attached to each line
            // below by Nocont.
            List<MovserialesnoconModel> leidos = await db.Movserialesnocon.AsNoTracking()
                .Where(m => numints.Contains((int)m.Nocont))
                .ToListAsync();

            List<string> conSerie = lineas.Where(l => l.Conser)
                .Select(l => l.Codart!.Trim()).Distinct().ToList();
            List<SerialBuhoDTO>? seriales = null;
            if (conSerie.Count > 0)
            {
                // Offered serials are those of the order's serialized articles whose Nummov is
                // null, sorted by Nroser in memory. The list stays null when no line is
                // serialized.
                seriales = (await db.Seriales.AsNoTracking()
                    .Where(s => s.Codart != null && conSerie.Contains(s.Codart) && s.Nummov == null)
                    .Select(s => new SerialBuhoDTO { Nroser = s.Numint, Codigo = s.Codart!, Serial = s.Serial })
                    .ToListAsync())
                    .OrderBy(s => s.Nroser)
                    .ToList();
            }

            int orden = 0;
            List<LineaPedidoBuhoDTO> detalle = lineas.Select(l => new LineaPedidoBuhoDTO
            {
                Numint = l.Numint,
                Orden = ++orden,
                Codigo = l.Codart!.Trim(),
                Descri = (l.Descri ?? string.Empty).Trim(),
                Codbar = l.Codbar?.Trim(),
                CantPedida = cfg.UsaPrepar ? l.Prepar : l.Cantid,
                CantPreparada = l.Estado >= Terminada ? l.Prepar : 0,
                Estado = l.Estado,
                Conser = l.Conser,
                Ubicacion = l.Ubicacion,
                UbicacionCodigo = l.Codigo?.Trim(),
                UbicacionNombre = l.Nombre?.Trim(),
                Hilo = l.Hilo,
                SerialesLeidos = leidos.Where(m => m.Nocont == l.Numint).Select(m => m.Nroser).ToList(),
                Deposito = l.Deposi
            }).ToList();

            return new PedidoDetalleBuhoDTO
            {
                Numint = cab!.Numint, Compro = cab.Compro!.Trim(),
                Nrocom = NumeroParaMostrar(cab.Nrocom),
                Fecha = cab.Fecha, Cliente = cab.Codcli?.Trim(),
                Obsolmedorn = string.IsNullOrWhiteSpace(cab.Observ) ? null : cab.Observ.Trim(),
                Lineas = detalle,
                Seriales = seriales
            };
        }

        /// <summary>
        /// Líneas del pedido que están en ubicaciones de picking no manuales.
        /// </summary>
        private static Task<List<DetmovnoconartModel>> LineasPickingAsync(SabioDbContext.SabioDbContext db, int pedido, bool seguimiento)
            => (seguimiento ? db.Detmovnoconart : db.Detmovnoconart.AsNoTracking())
            .Join(db.Ubicaciones_Art, d => d.Ubicar, u => u.Numero, (d, u) => new { d, u })
            .Where(h => h.d.Numero == pedido && h.u.Picking == true && h.u.Manual != true)
            .Select(h => h.d)
            .ToListAsync();

        /// <summary>
        /// Returns null when the header can be worked on. A missing or cancelled header gives 404,
        /// and a header outside EstadoDisponible gives 409 with the catalog name of its current
        /// state.
        /// </summary>
        private async Task<ErrorModelDTO?> ProblemaCabeceraAsync(SabioDbContext.SabioDbContext db,
            MovnocontablesModel? cab, Config cfg)
        {
            if (cab == null || cab.Fecanu != null)
            {
                return Error("PEDIDO_INEXISTENTE", "El pedido no existe o fue anulado.", 404);
            }
            if (cab.Estado != cfg.EstadoDisponible)
            {
                string nombre = await NombreEstadoAsync(db, cab.Estado);
                return Error("PEDIDO_CAMBIO_ESTADO",
                    $"El pedido ya no está para preparar: está en «{nombre}».", 409);
            }
            return null;
        }

        /// <summary>
        /// Builds the finalize answer with the state's name. For example, aparte = 1 gives "Queda 1
        /// línea", and aparte = 3 gives "Quedan 3 líneas" that are prepared apart.
        /// </summary>
        private async Task<FinalizarPedidoBuhoDTO> ResultadoAsync(
            SabioDbContext.SabioDbContext db, short estado, bool cerrado, int aparte)
        {
            string nombre = await NombreEstadoAsync(db, estado);
            return new FinalizarPedidoBuhoDTO
            {
                Cerrado = cerrado,
                Estado = estado,
                EstadoNombre = nombre,
                PendientesAparte = aparte,
                Mensaje = cerrado
                    ? $"Pedido terminado: quedó en «{nombre}»."
                    : $"Tu parte está lista. {(aparte == 1 ? "Queda 1 línea" : $"Quedan {aparte} líneas")} que se preparan aparte; el pedido sigue en «{nombre}»."
            };
        }

        /// <summary>
        /// A state missing from the Estadosnocon catalog falls back to its number as text. For
        /// example, 7 gives "7".
        /// </summary>
        private static async Task<string> NombreEstadoAsync(SabioDbContext.SabioDbContext db, short estado)
        {
            string? nombre = await db.Estadosnocon.AsNoTracking()
                .Where(e => e.Numero == estado)
                .Select(e => e.Nombre).FirstOrDefaultAsync();
            return nombre?.Trim() ?? estado.ToString();
        }

        /// <summary>
        /// A user number not found in Usuarios falls back to a generic "otro operario".
        /// </summary>
        private static async Task<string> NombreUsuarioAsync(SabioDbContext.SabioDbContext db, short usuario)
        {
            string? nombre = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == usuario)
                .Select(u => u.Nombre).FirstOrDefaultAsync();
            return nombre?.Trim() ?? "otro operario";
        }

        /// <summary>
        /// Text up to the limit is returned unchanged. Longer text is cut at the limit, stripped of
        /// trailing spaces and ended with an ellipsis.
        /// </summary>
        private static string Recortar(string texto, int largo)
            => texto.Length <= largo ? texto : texto.Substring(0, largo).TrimEnd() + "…";

        /// <summary>
        /// The parameters are read again on every call, so changes made in the system configuration
        /// apply to the next request.
        /// </summary>
        private Task<Config?> ConfigAsync() => LeerConfigAsync(_sistemaConfig, Alias);

        /// <summary>
        /// Configuración del picking: PEDPICKING (comprobantes, estado disponible y días),
        /// WMSPREPAR (si se usa Prepar), CAMBIO-PED (estado final y estados de cierre) y
        /// ESTADOSWMS (estado de cancelación cuando no se preparó nada).
        /// </summary>
        internal static async Task<Config?> LeerConfigAsync(ISistemaConfigService sistemaConfig, string alias)
        {
            // PEDPICKING is required. Without it, or without any voucher code in Texto1, the
            // result is null, and callers treat that as picking not being configured.
            Dictionary<string, ParametrosModel> parametros = await sistemaConfig.GetParametrosAsync(alias);
            if (!parametros.TryGetValue("PEDPICKING", out ParametrosModel? pedPicking) || pedPicking == null)
            {
                return null;
            }
            List<string> comprobantes = Lista(pedPicking.Texto1);
            if (comprobantes.Count == 0)
            {
                return null;
            }

            parametros.TryGetValue("WMSPREPAR", out ParametrosModel? prepar);
            parametros.TryGetValue("CAMBIO-PED", out ParametrosModel? cambioPed);
            parametros.TryGetValue("ESTADOSWMS", out ParametrosModel? estadosWms);

            // Items that don't parse as a short become -1 and are dropped. If nothing valid
            // remains, the closing states default to Terminada, Salteada and SinStock.
            HashSet<short> estadosCierre = Lista(cambioPed?.Texto1, ',', ';')
                .Select(x => short.TryParse(x, out short n) ? n : (short)-1)
                .Where(n => n >= 0)
                .ToHashSet();
            if (estadosCierre.Count == 0)
            {
                estadosCierre = new HashSet<short> { Terminada, Salteada, SinStock };
            }

            // If Memo2 is missing or not a number, estadoCancelado stays 0. That turns
            // cancellation off, because CancelaSinPreparar also requires a value above 0.
            short.TryParse(estadosWms?.Memo2?.Trim(), out short estadoCancelado);

            // Numer2 is floored at 0 and truncated to whole days: -3 gives 0 and 7.9 gives 7. A
            // missing Numer1 makes the available state 0.
            return new Config(
                (short)(pedPicking.Numer1 ?? 0),
                (int)Math.Max(0m, pedPicking.Numer2 ?? 0),
                comprobantes,
                prepar != null && (prepar.Boole1 ?? false),
                (short)(cambioPed?.Numer1 ?? 0),
                estadosCierre,
                estadosWms != null && (estadosWms.Boole1 ?? false) && estadoCancelado > 0,
                estadoCancelado);
        }

        /// <summary>
        /// The config is an immutable snapshot, read once per call and handed to every check of
        /// that call.
        /// </summary>
        internal sealed record Config(
            short EstadoDisponible,
            int Dias,
            List<string> Comprobantes,
            bool UsaPrepar,
            short EstadoFinal,
            HashSet<short> EstadosCierre,
            bool CancelaSinPreparar,
            short EstadoCancelado);

        /// <summary>
        /// Values shorter than 13 characters are shown trimmed as they are. Otherwise the 13th
        /// character leads, followed by the first 4 and the next 8. For example, "000100001234A"
        /// becomes "A-0001-00001234", and characters past the 13th are ignored.
        /// </summary>
        public static string NumeroParaMostrar(string? nrocom)
        {
            string limpio = (nrocom ?? string.Empty).Trim();
            return limpio.Length < 13 ? limpio : $"{limpio.Substring(12, 1)}-{limpio.Substring(0, 4)}-{limpio.Substring(4, 8)}";
        }

        /// <summary>
        /// First calls BuhoProactivoService.OlvidarReposiciones for this alias, then publishes the
        /// event type, the order and the acting user to live subscribers.
        /// </summary>
        private void Avisar(string tipo, int pedido)
        {
            BuhoProactivoService.OlvidarReposiciones(Alias);

            _enVivo.Publicar(Alias, new EventoPedidoBuhoDTO { Tipo = tipo, Pedido = pedido, Usuario = Usuario });
        }

        /// <summary>
        /// Conflicto de bloqueo en la base: otro operario está grabando lo mismo.
        /// </summary>
        private static bool EsConflicto(Exception ex) => FirebirdErrorHelper.EsConflictoDeBloqueo(ex);
    }
}
