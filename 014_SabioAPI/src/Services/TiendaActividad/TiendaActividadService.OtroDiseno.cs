/*
 * Reads store activity from a database that the configuration provider picks on each call. Each
 * method opens that context, wraps a data-layer TiendaActividadServices around it and disposes the
 * context with await using. Public methods return a ServiceResult whose Code is Ok on success, and
 * any exception goes to HandleError with the method's name. ObtenerCarritosAsync loads the
 * period's events and keeps only the carts of accounts and articles seen there. It joins those
 * carts with account, salesperson, latest-event and last-visit lookups, then classifies each as
 * open, stopped or abandoned. The sales diary fills three dictionaries that UltimosAsync shares,
 * one event type at a time.
 */
using System.Collections.Concurrent;
using QuataTia.DTOs.TiendaActividad;
using QuataTia.DTOs.TiendaAgent;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// El admin de B2B leyendo lo que la tienda ya copia: las sesiones (Activ
/// y Eventos, JSONB) y los datos reales (Ctacte, Vlistaprecios, Pedidos).
/// </summary>
public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    /// <summary>
    /// Passed as the limit to ObtenerEventosPeriodoAsync, so candidate accounts and articles for
    /// carts come only from the events that the capped load returns.
    /// </summary>
    private const int MaxEventos = 20000;

    /// <summary>
    /// Every method here resolves its database through this provider. All calls in this file pass a
    /// null alias.
    /// </summary>
    private readonly ITiendaConfiguracionProvider configuracion;

    public TiendaActividadService(ITiendaConfiguracionProvider configuracion)
    {
        this.configuracion = configuracion;
    }

    /// <summary>
    /// Un JSONB cualquiera como texto: los valores escalares van, lo que
    /// viene armado por dentro se deja.
    /// </summary>
    private static string? TextoDe(global::System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        global::System.Text.Json.JsonValueKind.String => e.GetString(),
        global::System.Text.Json.JsonValueKind.Number => e.GetRawText(),
        global::System.Text.Json.JsonValueKind.True => "true",
        global::System.Text.Json.JsonValueKind.False => "false",
        _ => null,
    };

    /// <summary>El <c>Datos</c> de una fila de la bitácora.</summary>
    private static global::System.Collections.Generic.Dictionary<string, string> Mapa(
        global::System.Text.Json.JsonDocument? datos)
    {
        // Builds a new flat map on each call. A null document or a root that is not an object
        // gives an empty map. Properties whose value is an object, array or null are dropped
        // because TextoDe returns null for them. For example, {"a":1,"b":{"c":2},"d":true} gives
        // a="1" and d="true".
        var d = new global::System.Collections.Generic.Dictionary<string, string>();
        if (datos is not null && datos.RootElement.ValueKind == global::System.Text.Json.JsonValueKind.Object)
        {
            foreach (var p in datos.RootElement.EnumerateObject())
            {
                var t = TextoDe(p.Value);
                if (t is not null)
                {
                    // The indexer is used instead of Add, so a property name repeated in the JSON
                    // keeps its last value instead of throwing.
                    d[p.Name] = t;
                }
            }
        }
        return d;
    }

    // ---------- el filtro: qué cuenta es de prueba ----------

    /// <summary>
    /// Vendedores de prueba: de ahí salen solos las cuentas de
    /// <c>Ctacte</c>.
    /// </summary>
    public async Task<ServiceResult<TiendaVendedorFiltroDTO>> ObtenerVendedorAsync(CancellationToken ct)
    {
        var r = new ServiceResult<TiendaVendedorFiltroDTO>();
        try
        {
            // The resolved alias is returned to the caller in Message, which tells it which
            // database answered.
            var (db, alias) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            // The context is disposed when the block ends, also when an exception leaves it for
            // the catch below.
            await using (db)
            {
                var filtro = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .ObtenerVendedorFiltroAsync(ct);
                r.Result = new TiendaVendedorFiltroDTO
                {
                    Codigos = filtro.Codigos,
                    Reales = filtro.Reales,
                };
                r.Code = ServiceResponseCode.Ok;
                r.Message = alias;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.ObtenerVendedorAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// Saves the salesperson number through the data layer and returns the filter that the data
    /// layer gives back, so the caller gets Codigos and Reales without a second read.
    /// </summary>
    public async Task<ServiceResult<TiendaVendedorFiltroDTO>> GuardarVendedorAsync(short numero, CancellationToken ct)
    {
        var r = new ServiceResult<TiendaVendedorFiltroDTO>();
        try
        {
            var (db, _) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            await using (db)
            {
                var filtro = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .GuardarVendedorAsync(numero, ct);
                r.Result = new TiendaVendedorFiltroDTO { Codigos = filtro.Codigos, Reales = filtro.Reales };
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.GuardarVendedorAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// Returns the price-update percentage exactly as the data layer reads it.
    /// </summary>
    public async Task<ServiceResult<decimal>> ObtenerActualizacionPreciosAsync(CancellationToken ct)
    {
        var r = new ServiceResult<decimal>();
        try
        {
            var (db, _) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            await using (db)
            {
                r.Result = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .ObtenerActualizacionPreciosAsync(ct);
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.ObtenerActualizacionPreciosAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// Returns the percentage that the data layer gives back after saving, not the argument itself.
    /// </summary>
    public async Task<ServiceResult<decimal>> GuardarActualizacionPreciosAsync(decimal porcentaje, CancellationToken ct)
    {
        var r = new ServiceResult<decimal>();
        try
        {
            var (db, _) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            await using (db)
            {
                r.Result = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .GuardarActualizacionPreciosAsync(porcentaje, ct);
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.GuardarActualizacionPreciosAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// De cada cuenta tocada en la franja, lo que trae ahora en su carrito.<br/>
    /// El último cambio es el más nuevo entre los renglones y los últimos
    /// <c>AGREGA</c> y <c>CANTIDAD</c>. La cuenta está abierta si se la vio hace
    /// poco, frenada si tuvo un rechazo después de su último pedido, y si no,
    /// abandonada.
    /// </summary>
    public async Task<ServiceResult<List<TiendaCarritoFilaDTO>>> ObtenerCarritosAsync(
        DateTime desde, DateTime hasta, bool conectadoSolo, bool verPrueba, CancellationToken ct)
    {
        var r = new ServiceResult<List<TiendaCarritoFilaDTO>>();
        try
        {
            // The normalized period supplies Desde and Fin. These bound the event load and the
            // final last-change filter.
            var periodo = TiendaSesionesUtils.Normalizar(desde, hasta);
            var (db, _) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            await using (db)
            {
                var eventos = await this.CargarEventosAsync(db, periodo, hasta, ct);
                // An account counts as open when it was seen at or after this moment,
                // ActivoMinutos before local now. Stored dates are compared against it as local
                // time.
                var limite = DateTime.Now.Subtract(TimeSpan.FromMinutes(SesionesDiaryMap.ActivoMinutos));
                // Only accounts and article codes that appear in the period's events can have a
                // cart listed. Events with no account or no code add nothing.
                var elegidas = new HashSet<int>(eventos.Where(e => e.Cuenta is not null).Select(e => e.Cuenta!.Value));
                var articulos = new HashSet<string>(eventos.Where(e => e.Codart is not null).Select(e => e.Codart!));
                var desde1 = periodo.Desde;
                // The latest event of each of these types is fetched per account. The ultimos
                // lookup is keyed by (account, type).
                var tipos = new[] { "PEDIDO", "RECHAZO", "AGREGA", "CANTIDAD", "AVISO", "COMPRA_GUARDADA", "COMPRA_CANCELADA" };

                // A cart is kept only if its account had an event in the period and at least one
                // of its lines has an article seen in those events. This Any filter also
                // guarantees that every kept list is non-empty.
                var porCuenta = (await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .ObtenerCarritoUltimasAsync(desde1, limite, ct))
                    .Where(kv => elegidas.Contains(kv.Key))
                    .Where(kv => kv.Value.Any(f => articulos.Contains(f.Codart)))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);

                // Account data is loaded only for the carts that survived, so the query stays
                // small.
                var cuentas = await CargarCuentasAsync(db, porCuenta.Keys, ct);
                var ultimos = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .ObtenerUltimosEventosPorCuentaAsync(desde1, tipos, ct);
                var ultimaVisita = await UltimaVisitaCarritoAsync(db, desde1, limite, ct);
                var vendedores = await CargarVendedoresAsync(db, porCuenta, cuentas, ct);
                // The salesperson filter decides which accounts are real when verPrueba is false.
                var (filtro, _) = await ObtenerFiltroAsync(db, ct);

                // With verPrueba true every cart stays. Otherwise an account with no loaded data
                // is judged as salesperson 0.
                var filas = porCuenta
                    .Where(kv => verPrueba || filtro.EsReal(cuentas.GetValueOrDefault(kv.Key)?.Vendedor ?? 0))
                    .Select(kv =>
                {
                    var cuenta = cuentas.GetValueOrDefault(kv.Key);
                    // Gives the date of the account's latest event of the given type, or null if
                    // there is none.
                    DateTime? Ultimo(string tipo) => ultimos.TryGetValue((kv.Key, tipo), out var u) ? u.Fecha : null;
                    // Max over nullable dates skips nulls. Line dates 10:00 and 10:20 with an
                    // AGREGA at 10:05 and no CANTIDAD give 10:20. The line Max cannot throw,
                    // because the lists are non-empty.
                    var ultimoCambio = new[] { kv.Value.Max(f => f.Fecha), Ultimo("AGREGA"), Ultimo("CANTIDAD") }.Max();
                    (DateTime Fecha, string Texto)? rechazo = ultimos.TryGetValue((kv.Key, "RECHAZO"), out var rh) ? rh : null;
                    var ultimoPedido = Ultimo("PEDIDO");

                    // Frenado: tuvo un rechazo después de su último pedido.
                    var parado = rechazo is not null && (ultimoPedido is null || rechazo.Value.Fecha > ultimoPedido);
                    // Open wins over stopped: the state below checks activa first, then parado,
                    // and otherwise the cart is abandoned.
                    var activa = ultimaVisita.TryGetValue(kv.Key, out var visita) && visita.Ultima >= limite;
                    // The salesperson name is set only when the account is known and its code was
                    // loaded. Motivo carries the reject text only for stopped carts.
                    return new TiendaCarritoFilaDTO
                    {
                        Cuenta = kv.Key,
                        Codigo = cuenta?.Numero ?? 0,
                        Nombre = cuenta?.Nombre ?? $"Cuenta {kv.Key}",
                        Mail = cuenta?.Mail,
                        Telefono = cuenta?.Telefono,
                        Vendedor = cuenta is not null && vendedores.TryGetValue(cuenta.Vendedor, out var v) ? v : null,
                        Renglones = kv.Value.Count,
                        Unidades = kv.Value.Sum(r => r.Cantidad),
                        UltimoCambio = ultimoCambio,
                        Estado = activa ? "abierto" : parado ? "frenado" : "abandonado",
                        Motivo = parado ? rechazo!.Value.Texto : null,
                        Recordado = Ultimo("AVISO"),
                        UltimaVisita = ultimaVisita.TryGetValue(kv.Key, out var vis) ? vis.Cant : null,
                    };
                }).ToList();

                // Open carts always stay. The others stay only if their last change falls in
                // [Desde, Fin). A cart last changed before the period, and not seen recently, is
                // dropped.
                filas = filas
                    .Where(f => f.Estado == "abierto"
                        || (f.UltimoCambio is DateTime cambio && cambio >= periodo.Desde && cambio < periodo.Fin))
                    .ToList();
                if (conectadoSolo)
                {
                    filas = filas.Where(f => f.Estado == "abierto").ToList();
                }

                // Open carts come first, then the most recent change first within each group.
                r.Result = filas.OrderBy(f => f.Estado == "abierto" ? 0 : 1).ThenByDescending(f => f.UltimoCambio).ToList();
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.ObtenerCarritosAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// Cuántos pedidos tiene cada cuenta en <c>Pedidos</c>, y los valores de
    /// cada uno.
    /// </summary>
    private static async Task<(Dictionary<int, int> cant, Dictionary<int, Dictionary<string, string>> valores)>
        ContarPedidosAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Passes the data layer's per-account order counts and per-order values through unchanged.
        var (cant, valores) = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ContarPedidosAsync(ct);
        return (cant, valores);
    }

    /// <summary>
    /// Account columns with nulls turned into zeros. Puntual is true only for "S", compared without
    /// case.
    /// </summary>
    private sealed record TiendaCuentaInfo(int Numero, string? Nombre, string? Mail, string? Telefono,
        short Vendedor, byte Lpr, byte Limite, short Dia, string? Pago, bool Puntual);

    private static async Task<Dictionary<int, TiendaCuentaInfo>> CargarCuentasAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<int> cuentas, CancellationToken ct)
    {
        // Duplicates are removed, and an empty set returns at once without querying.
        var ids = cuentas.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, TiendaCuentaInfo>();
        }
        var filtradas = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerCuentasFiltradasAsync(c => ids.Contains(c.Numero), ct);
        // Keyed by Numero, so the data layer must not return the same account twice or
        // ToDictionary throws.
        return filtradas.ToDictionary(c => c.Numero, c => new TiendaCuentaInfo(
            c.Numero, c.Nombre, c.Mail, c.Telefono, c.Vendedor ?? 0,
            c.Lpr ?? 0, c.Limite ?? 0, c.Dia ?? 0, c.Pago, string.Equals(c.Puntual, "S", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// El vendedor de cada cuenta que abandonó carrito, por nombre. Solo
    /// de las que hace falta, que con todos serían miles de filas.
    /// </summary>
    private static async Task<Dictionary<short, string>> CargarVendedoresAsync(
        SabioDbContext.SabioDbContext db, Dictionary<int, List<FilaCarrito>> porCuenta,
        Dictionary<int, TiendaCuentaInfo> cuentas, CancellationToken ct)
    {
        // Salesperson codes of the surviving carts only. Accounts with no loaded data and codes of
        // zero or less are left out.
        var codigos = porCuenta.Keys
            .Select(id => cuentas.GetValueOrDefault(id)?.Vendedor)
            .Where(n => n is > 0)
            .Select(n => n!.Value)
            .Distinct().ToList();
        if (codigos.Count == 0)
        {
            return new Dictionary<short, string>();
        }
        var filtradas = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerVendedoresFiltradosAsync(v => codigos.Contains(v.Numero), ct);
        // Names are trimmed, and a null name becomes an empty string.
        return filtradas.ToDictionary(v => v.Numero, v => (v.Nombre ?? "").Trim());
    }

    /// <summary>
    /// Lo que una cuenta tiene guardado hoy: la última gota de cada renglón,
    /// dejando afuera lo que ya no está.
    /// </summary>
    private async Task<Dictionary<string, FilaCarrito>> CarritoActualAsync(
        global::SabioDbContext.SabioDbContext db, int idCuenta, CancellationToken ct)
    {
        // Replays AGREGA, CANTIDAD and QUITA events in the order the data layer returns them. For
        // each article code the latest row with a positive quantity is kept, and a row with
        // quantity of zero or less removes it. So AGREGA X 2 then CANTIDAD X 5 leaves X at 5. A
        // later row for X with quantity 0 drops X.
        var eventos = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerEventosCuentaAsync(idCuenta, ["AGREGA", "CANTIDAD", "QUITA"], ct);
        var actual = new Dictionary<string, FilaCarrito>();
        foreach (var e in eventos)
        {
            var f = TiendaEventoUtils.Interpretar(e.Tipo, e.Texto);
            // Events that Interpretar cannot turn into a cart row are skipped and change nothing.
            if (f is null)
            {
                continue;
            }
            if (f.Cantidad > 0)
            {
                actual[f.Codart] = f;
            }
            else
            {
                actual.Remove(f.Codart);
            }
        }
        return actual;
    }

    /// <summary>
    /// Adds one event type's latest values to the three shared dictionaries. ultDiary and ultDatos
    /// are keyed only by account, so the type processed last overwrites earlier ones for the same
    /// account. ultJson is keyed by (account, type) and keeps every type.
    /// </summary>
    private async Task UltimosAsync(global::SabioDbContext.TiendaActividad.TiendaActividadServices s, string tipo,
        int[] cuentas, Dictionary<int, TiendaEventoDiaryDTO> ultDiary, Dictionary<int, Dictionary<string, string>> ultDatos,
        Dictionary<(int, string), (int Cant, decimal Importe)> ultJson)
    {
        (await s.ObtenerUltimosEventosAsync(tipo, cuentas)).ToList().ForEach(g =>
            ultDiary[g.Key] = new TiendaEventoDiaryDTO(g.Key, g.Cant, g.Importe));
        (await s.ObtenerUltimosDatosTipoAsync(tipo, cuentas)).ToList().ForEach(g =>
            ultDatos[g.Key] = g.Datos);
        (await s.ObtenerUltimosCantidadImporteAsync(tipo, cuentas)).ToList().ForEach(g =>
            ultJson[(g.Cuenta, tipo)] = (g.Cant, g.Importe));
    }

    public async Task<ServiceResult<TiendaVentasDiarioDTO>> ObtenerDiarioVentasAsync(
        DateTime desde, DateTime hasta, bool verPrueba, CancellationToken ct)
    {
        var r = new ServiceResult<TiendaVentasDiarioDTO>();
        try
        {
            // topeFin is midnight after hasta's date: hasta at 15:30 on a day gives 00:00 of the
            // next day, so the whole last day is included.
            var periodo = SesionesDiaryMap.Normalizar(desde, hasta);
            var topeFin = hasta.Date.AddDays(1);
            var (db, alias) = await TiendaAgentUtils.ResolverDbAsync(this.configuracion, null, ct);
            await using (db)
            {
                // Telelist rows, keyed by telelist id, are passed straight into the result.
                var telelista = await this.ObtenerTelelistasAsync(db, ct);
                var (filtro, _) = await this.ObtenerFiltroAsync(db, ct);
                // Sessions from Desde to topeFin. The real-salesperson codes decide which ones
                // count when verPrueba is false.
                var visibles = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
                    .ObtenerSesionesDiarioAsync(periodo.Desde, topeFin, verPrueba, filtro.Reales.ToArray(), ct);

                // Distinct accounts of the visible sessions. Sessions with no account add nothing.
                var cuentas = visibles.Where(s => s.Ctacte.HasValue).Select(s => s.Ctacte!.Value).Distinct().ToArray();
                var s = new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db);
                var ultDiary = new Dictionary<int, TiendaEventoDiaryDTO>();
                var ultDatos = new Dictionary<int, Dictionary<string, string>>();
                var ultJson = new Dictionary<(int cuenta, string tipo), (int cant, decimal importe)>();

                // The call order matters. COMPRA_CANCELADA goes last, so its values replace the
                // other types in ultDiary and ultDatos for any account that has it.
                foreach (var tipo in new[] { TiendaEventoDiaryDTO.Pedido, TiendaEventoDiaryDTO.PedidoRechazado, TiendaEventoDiaryDTO.CompraGuardada })
                {
                    await UltimosAsync(s, tipo, cuentas, ultDiary, ultDatos, ultJson);
                }
                await UltimosAsync(s, "COMPRA_CANCELADA", cuentas, ultDiary, ultDatos, ultJson);

                // Order errors per account and for the whole day, for the same range as the
                // sessions.
                var (pedDiary, pedGlobal) = await ErroresPedidoAsync(db, alias, periodo.Desde, topeFin, verPrueba, filtro, ct);

                // ADiary may return null for a session, and such sessions are left out of the
                // list.
                r.Result = new TiendaVentasDiarioDTO(
                    visibles.Select(s => SesionesDiaryMap.ADiary(s, periodo.Desde, topeFin)).Where(d => d is not null).ToList()!,
                    telelista, ultDiary, ultDatos, ultJson, pedDiary, pedGlobal, filtro);
                r.Code = ServiceResponseCode.Ok;
            }
        }
        catch (Exception ex)
        {
            HandleError(r, "TiendaActividadService.ObtenerDiarioVentasAsync", ex);
        }
        return r;
    }

    /// <summary>
    /// Contra quién están operando los pedidos del día.
    /// </summary>
    private async Task<Dictionary<int, VendedorDiaryDTO>> ObtenerTelelistasAsync(
        global::SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Ids of zero or less are dropped and repeats removed. With none left, an empty map is
        // returned without more queries.
        var ids = (await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db).ObtenerTelelistasAsync(ct))
            .Where(id => id > 0).Distinct().ToArray();
        var tels = new Dictionary<int, VendedorDiaryDTO>();
        if (ids.Length == 0)
        {
            return tels;
        }
        // El nombre lo da el vendedor de cada telelista: es la misma
        // resolución que usa el resto de las pantallas.
        var vendedores = await CargarVendedoresAsync(ids, ct);
        (await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerTelelistasFiltradosAsync(t => ids.Contains(t.IdTelev), ct)).ToList().ForEach(t =>
        {
            // A null IdTelev becomes key 0, and a repeated id keeps the last row. A missing name
            // becomes "", and null counters become 0.
            var id = t.IdTelev ?? 0;
            tels[id] = new VendedorDiaryDTO(id,
                vendedores.TryGetValue(id, out var name) ? name : "",
                t.ClaveP ?? "", t.Pendiente ?? 0, t.CtePend ?? 0, t.PedxUser ?? 0, (decimal)(t.Framr ?? 0));
        });
        return tels;
    }

    /// <summary>
    /// El error literal de cada pedido rechazado y el global del día. El
    /// global sale de todas las rechazadas del día, sin pasar por el filtro
    /// de vendedores.
    /// </summary>
    private async Task<(Dictionary<(int cuenta, string tipo), Dictionary<string, string>> diary,
        Dictionary<string, Dictionary<string, string>>? global)> ErroresPedidoAsync(
        global::SabioDbContext.SabioDbContext db, string? alias, DateTime desde, DateTime topeFin, bool verPrueba,
        TiendaFiltroVendedoresDTO filtro, CancellationToken ct)
    {
        // One data-layer wrapper serves both queries below.
        var s = new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db);
        // Errors without an account are dropped, and the rest are keyed by account. An account
        // that appears twice makes ToDictionary throw, and the caller's catch handles that.
        var conCuenta = (await s.ObtenerErroresPedidoAsync(desde, topeFin, verPrueba, filtro.Reales.ToArray(), ct))
            .Where(e => e.Ctacte is not null)
            .ToDictionary(e => e.Ctacte!.Value,
                e => TiendaEventoUtils.MapErrorPedido(new QuataTia.DTOs.TiendaAgent.TiendaPedidoErroresBd(e.Id, e.Fecha, e.Error ?? "")));

        // The day total uses only the date range and ignores verPrueba and the salesperson filter.
        var tot = await s.ObtenerErroresPedidoTotAsync(desde, topeFin, ct);
        // The global entry takes the row count and the distinct non-empty messages: errors "A", ""
        // and "A" give count 3 and ["A"]. With no rows it is null.
        var global = tot.Any()
            ? TiendaEventoUtils.MapErrorPedidoGlobal(new QuataTia.DTOs.TiendaAgent.TiendaPedidoErroresBd(
                0, desde, tot.Count(), tot.Select(d => d.Error ?? "").Where(s => s != "").Distinct().ToArray()))
            : null;
        return (conCuenta, global);
    }


    // ---------- la franja del carrito: TIENDA_EVENTOS ----------

    /// <summary>
    /// Todos los eventos de la franja, en orden.
    /// </summary>
    private async Task<List<TiendaEventoFilaDTO>> CargarEventosAsync(
        SabioDbContext.SabioDbContext db, Periodo periodo, DateTime hasta, CancellationToken ct)
    {
        // The period's events are capped at MaxEventos. Accion and Codart come from Tipo and
        // Texto, and Datos is flattened by Mapa.
        var eventos = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerEventosPeriodoAsync(periodo.Desde, periodo.Fin, MaxEventos, ct);
        return eventos.Select(e => new TiendaEventoFilaDTO
        {
            Fecha = e.Fecha,
            Tipo = e.Tipo,
            Accion = TiendaEventoUtils.Accion(e.Tipo),
            Vendedor = e.IdTelev,
            Cuenta = e.IdCuenta,
            Texto = e.Texto,
            Datos = Mapa(e.Datos),
            Importe = e.Importe,
            Codart = TiendaEventoUtils.CodartDesde(e.Tipo, e.Texto),
        }).ToList();
    }

    /// <summary>
    /// La página que la cuenta estaba mirando: la que trae el evento en
    /// <c>data-pagina</c> o, si no, el <c>Activ.PaginaActual</c>.
    /// </summary>
    private async Task<string?> PaginaDondeAsync(
        global::SabioDbContext.SabioDbContext db, int cuenta, global::System.Text.Json.JsonDocument? datos, CancellationToken ct)
    {
        // A blank or whitespace data-pagina counts as missing.
        var guardada = TiendaEventoUtils.DatoTexto(datos, "data-pagina");
        if (!String.IsNullOrWhiteSpace(guardada))
        {
            return guardada;
        }
        // Falls back to the account's Activ row, and gives null when there is no row.
        return (await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerActivAsync(cuenta, ct))?.PaginaActual;
    }

    /// <summary>
    /// La cantidad que el carrito manda antes del envío, que aparece en el
    /// rechazo: <c>plus</c> y <c>electronico</c>.
    /// </summary>
    private static (int? plus, int? electronico) CarritoEnviado(global::System.Text.Json.JsonDocument? datos) =>
        (TiendaEventoUtils.DatoEntero(datos, "plus"), TiendaEventoUtils.DatoEntero(datos, "electronico"));

    /// <summary>El cupo y quién tiene acceso para pedir, de la data line.</summary>
    private static string? ResumenCtacte(QuataTia.DTOs.TiendaActividad.TiendaCtacteFilaDTO c)
    {
        // Returns null when no access entries remain. Each entry reads "pidió" only when it equals
        // ConAcceso, and "no" otherwise. A positive Limite adds a "cupo" prefix: Limite 500 gives
        // "cupo $500 · …".
        var datos = LimpiarAccesos(c.Datos);
        if (datos.Length == 0)
        {
            return null;
        }
        var partes = string.Join(" · ", datos.Select(d => $"{d}: {(d == TiendaEventoDiaryDTO.ConAcceso ? "pidió" : "no")}"));
        return c.Limite > 0 ? $"cupo ${c.Limite} · {partes}" : partes;
    }

    /// <summary>
    /// Joins the access part and the payment part with " · ", and returns null when both are empty.
    /// </summary>
    private static string? Resumen(QuataTia.DTOs.TiendaActividad.TiendaDataLineFilaDTO p)
    {
        var datos = LimpiarAccesos(p.Datos);
        var partes = new List<string>();
        if (datos.Length > 0)
        {
            partes.Add(string.Join(" · ", datos.Select(d => $"{d}: {(d == TiendaEventoDiaryDTO.ConAcceso ? "pidió" : "no")}")));
        }
        if (!String.IsNullOrWhiteSpace(p.Pago))
        {
            partes.Add($"pago {p.Pago}");
        }
        return partes.Count > 0 ? String.Join(" · ", partes) : null;
    }

    private static TiendaPedidoErroresFilaDTO MapErrorPedido(QuataTia.DTOs.TiendaAgent.TiendaPedidoErroresBd b) =>
        TiendaActividadUtils.MapErrorPedido(b);

    private static bool QuitaTiempo(string? persona) =>
        TiendaPedidoErroresFilaDTO.PersonaConTiempo(persona);

    private static TiendaPedidoErroresDia MapErroresPedidoGlobal(
        QuataTia.DTOs.TiendaAgent.TiendaPedidoErroresBd b) => TiendaActividadUtils.MapErroresPedidoGlobal(b);

    /// <summary>
    /// Unlike ErroresPedidoAsync, every error of an account is kept as a list, so an account with
    /// several errors does not throw here.
    /// </summary>
    private async Task<Dictionary<int, List<TiendaPedidoErroresFilaDTO>>> ErroresPorCuentaAsync(
        global::SabioDbContext.SabioDbContext db, string? alias, DateTime desde, DateTime hasta, bool verPrueba,
        TiendaFiltroVendedoresDTO filtro, CancellationToken ct)
    {
        _ = alias;
        var conCuenta = (await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerErroresPedidoFiltradosAsync(desde, hasta, b => b.Ctacte is not null, verPrueba,
                filtro.Reales.ToArray(), ct))
            .GroupBy(b => b.Ctacte!.Value)
            .ToDictionary(g => g.Key, g => g.Select(MapErrorPedido).ToList());
        return conCuenta;
    }

    private async Task<AgenteTurnoDTO> TurnoAsync(global::SabioDbContext.SabioDbContext db,
        global::QuataTia.Context.ISabioCurrentContext ctx, CancellationToken ct)
    {
        _ = ctx;
        // The window runs from the start of the current hour to now: at 14:37 it covers 14:00 to
        // 14:37.
        var fin = DateTime.Now;
        var inicio = new DateTime(fin.Year, fin.Month, fin.Day, fin.Hour, 0, 0);
        var sitios = await new global::SabioDbContext.TiendaActividad.TiendaActividadServices(db)
            .ObtenerTurnoSitiosAsync(inicio, fin, ct);
        // Sites are ordered by AHoy, descending, and the totals are sums over all sites.
        var turnos = sitios.Select(b => new AgenteTurnoSitioDTO(b.Country, (int)b.Conectados, (int)b.AHoy))
            .OrderByDescending(t => t.AHoy).ToList();
        return new AgenteTurnoDTO(turnos.Sum(t => t.Conectados), turnos.Sum(t => t.AHoy), turnos, fin);
    }


    /// <summary>
    /// Returns an Error result with a fixed message on every call, without opening a database or
    /// reading its arguments.
    /// </summary>
    public async Task<ServiceResult<TiendaRecomendarResultadoDTO>> ObtenerRecomendarAsync(
        string criterio, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        _ = criterio;
        _ = desde;
        _ = hasta;
        _ = ct;
        return new ServiceResult<TiendaRecomendarResultadoDTO>
        {
            Code = ServiceResponseCode.Error,
            Message = "No se puede mandar correos desde esta consulta: «Mandar mail» aprieta «Save»."
              + " El Histórico que usábamos no está en el copiado,"
              + " está el Envío Tienda de 2025 con otra marca de tiempo"
              + " y no quiero decidir por otro.",
        };
    }
}
