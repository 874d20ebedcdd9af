using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Las tareas proactivas del Buho y los comandos simples que arman sobre los
/// pedidos: faltante y toma de reposiciones. Alias ya saneado por cada ruta.
/// </summary>
public partial class BuhoProactivoService : BuhoServiceBase, IBuhoProactivoService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IStockService _stock;
    private readonly IUseCaseEventLogService _logs;
    private readonly IBuhoEnVivo _enVivo;
    private readonly IBuhoPedidosService _pedidos;
    private readonly IBuhoMovimientosService _movimientos;
    private readonly IGrabacionIdempotenteService _idempotencia;

    public BuhoProactivoService(
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory dbFactory,
        ISistemaConfigService sistemaConfig,
        IStockService stock,
        IUseCaseEventLogService logs,
        IBuhoEnVivo enVivo,
        IBuhoPedidosService pedidos,
        IBuhoMovimientosService movimientos,
        IGrabacionIdempotenteService idempotencia)
        : base(httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _stock = stock;
        _logs = logs;
        _enVivo = enVivo;
        _pedidos = pedidos;
        _movimientos = movimientos;
        _idempotencia = idempotencia;
    }

    // ----- TAREAS PROACTIVAS ----------------------------------------------
    // "Tu mejor tarea ahora" es el pedido que ya tenés tomado; si no hay
    // ninguno, el primer pedido de la cola, ordenada por fecha y por cercanía
    // al hilo desde donde preguntás.

    public const string CasoUsoFaltante = "BUHOFALTAN";

    public const string PermisoSupervisor = "COMPRO-AJS";

    private const int MaxEnElCamino = 3;
    private const int MaxDespues = 8;

    // ----- Lo que el depósito lleva sin terminar ---------------------------
    private sealed record LineaPendiente(
        int Pedido, int Linea, int Ubicar, string Codart, decimal Cantidad,
        DateTime? Fecent, short Estado, short? Usuari, int Hilo, string Posicion,
        short Deposito, DateTime Fecha, TimeSpan? Hora, string Nrocom, int Ctacte);

    // La vida del conteo de cuánto hay para reponer en cada posición: cada
    // corrida cuesta una pasada por todos los pedidos en curso. La clave es la
    // empresa, así tarea y reposición comparten la misma corrida.
    private static readonly TimeSpan VidaReposiciones = TimeSpan.FromSeconds(15);
    private static readonly ConcurrentDictionary<string, (DateTime Hasta, List<ReposicionSugeridaBuhoDTO> Lista)> ReposicionesCache = new(StringComparer.OrdinalIgnoreCase);

    // ----- Reposiciones que ya hay quien está haciendo ----------------------
    // Sin esto, dos personas pueden tomar la misma reposición y cargar el
    // mismo cajón. En memoria y sin DB: si la API se reinicia, la toma
    // desaparece y la reposición se vuelve a ver sugerida.
    private static readonly TimeSpan VidaReposicionTomada = TimeSpan.FromMinutes(20);
    private static readonly ConcurrentDictionary<string, (short Usuari, string Nombre, DateTime Hasta)> ReposicionesTomadas = new(StringComparer.OrdinalIgnoreCase);

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Only codart is trimmed, so callers must pass the same alias and ubicar for take, lookup and
    /// release to meet.
    /// </summary>
    private static string ClaveReposicion(string alias, int ubicar, string codart) => $"{alias}|{ubicar}|{codart.Trim()}";

    // Descarta el conteo guardado de la empresa: la próxima consulta lo rehace.
    internal static void OlvidarReposiciones(string alias) => ReposicionesCache.TryRemove(alias, out _);

    // Terminada la reposición la toma deja de hacer falta.
    internal static void LiberarReposiciones(string alias, int ubicar, IEnumerable<string> codigos)
    {
        foreach (var codigo in codigos)
            ReposicionesTomadas.TryRemove(ClaveReposicion(alias, ubicar, codigo), out _);
    }

    private static (short Usuari, string Nombre)? TomadaPor(string alias, int ubicar, string codart)
    {
        if (ReposicionesTomadas.TryGetValue(ClaveReposicion(alias, ubicar, codart), out var toma)
            && toma.Hasta > DateTime.UtcNow)
            return (toma.Usuari, toma.Nombre);
        return null;
    }

    // El dueño nunca se espera a sí mismo: "la estás haciendo vos" es verdad.
    private List<ReposicionSugeridaBuhoDTO> ConDueno(List<ReposicionSugeridaBuhoDTO> lista)
        => lista.Select(r =>
        {
            var toma = TomadaPor(Alias, r.DestinoUbicacion, r.Codigo);
            return new ReposicionSugeridaBuhoDTO
            {
                Codigo = r.Codigo, Descri = r.Descri, DestinoCodigo = r.DestinoCodigo,
                DestinoUbicacion = r.DestinoUbicacion, DestinoHilo = r.DestinoHilo,
                StockDestino = r.StockDestino, Demanda = r.Demanda, Capacidad = r.Capacidad,
                OrigenCodigo = r.OrigenCodigo, OrigenDisponible = r.OrigenDisponible,
                Cantidad = r.Cantidad, Pack = r.Pack, Urgencia = r.Urgencia,
                PrimerPedido = r.PrimerPedido, Pedidos = r.Pedidos,
                EnCursoPor = toma is not null && toma.Value.Usuari != Usuario ? toma.Value.Nombre : null,
            };
        }).ToList();

    /// <summary>
    /// Arma la tarea de ahora, las reposiciones que quedan en el camino y lo
    /// que viene después. <paramref name="desde"/> es el código de la
    /// ubicación donde está el que pregunta.
    /// </summary>
    public async Task<TareasBuhoDTO> TareasAsync(string? desde)
    {
        if (SinSesion(out var noSession)) return new TareasBuhoDTO { Success = false, Error = noSession };
        try
        {
            var cfg = await BuhoPedidosService.LeerConfigAsync(_sistemaConfig, Alias);
            if (cfg is null) return Falla<TareasBuhoDTO>("SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);

            await using var db = _dbFactory.CreateDbContext(Alias);

            var lineas = await LineasPendientesAsync(db, cfg);
            var ctas = lineas.Select(l => l.Ctacte).Distinct().ToList();
            var cuentas = ctas.Count == 0
                ? new Dictionary<int, string>()
                : await db.Cuentas.AsNoTracking()
                    .Where(c => ctas.Contains(c.Numint))
                    .Select(c => new { c.Numint, Nombre = (c.Nombre ?? string.Empty).Trim() })
                    .ToDictionaryAsync(c => c.Numint, c => c.Nombre);

            var hiloDesde = string.IsNullOrWhiteSpace(desde)
                ? (int?)null
                : await db.Ubicaciones_Art.AsNoTracking()
                    .Where(u => u.Codigo == desde.Trim())
                    .Select(u => u.Hilo)
                    .FirstOrDefaultAsync();

            var lista = new List<(TareaBuhoDTO Tarea, DateTime Clave, int PosMin, int PosMax)>();
            TareaBuhoDTO? corteDelViaje = null;
            (int Min, int Max)? recorrido = null;
            // Para cuándo está cada pedido: la fecha de entrega o la de carga.
            var clavePedido = new Dictionary<int, DateTime>();

            foreach (var g in lineas.GroupBy(l => l.Pedido))
            {
                // A pedido counts as yours while any of its lines is in estado 1 under your user;
                // one such line is enough to offer "continuar" even if other lines are still
                // pending.
                var empezado = g.Any(l => l.Estado == 1 && l.Usuari == Usuario);
                // Lo que tiene tomado otro no se ofrece.
                var deOtro = g.Any(l => l.Estado == 1 && l.Usuari > 0 && l.Usuari != Usuario);
                var pendientes = g.Count(l => l.Estado == 0);
                var primero = g.OrderBy(l => l.Hilo).ThenBy(l => l.Posicion).First();

                // La clave del pedido es para cuánto está: la fecha de entrega
                // si la hay, y si no el momento en que se cargó.
                var fecent = g.Where(l => l.Fecent.HasValue && l.Fecent.Value.Date >= l.Fecha.Date).Select(l => l.Fecent).Min();
                // Without a usable fecent the key is the load moment, e.g. 10/03 plus 14:30 gives
                // 10/03 14:30; a missing hora counts as midnight.
                var clave = fecent ?? g.First().Fecha.Date + (g.First().Hora ?? TimeSpan.Zero);
                clavePedido[g.Key] = clave;

                // A pedido someone else holds is skipped unless you also hold part of it; one with
                // nothing pending and nothing of yours has no work left to offer.
                if (empezado || (!deOtro && pendientes != 0))
                {
                    // Si ya lo tenés tomado, cuenta sólo lo que es tuyo.
                    var propias = empezado
                        ? g.Where(l => l.Estado == 1 && l.Usuari == Usuario).ToList()
                        : g.ToList();
                    var cantidad = propias.Sum(l => l.Cantidad);
                    var nrocom = BuhoPedidosService.NumeroParaMostrar(g.First().Nrocom);
                    var cliente = cuentas.GetValueOrDefault(g.First().Ctacte);
                    // Las medidas se arman con lo que hay: sin cliente no queda
                    // el separador colgado.
                    var detalle = string.Join(" · ", new[] { cliente, Lineas(propias.Count), $"{cantidad.ToString("0.###", Ar)} u." }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));

                    var tomada = new TareaBuhoDTO
                    {
                        Tipo = empezado ? "continuar" : "pedido",
                        Titulo = empezado ? "Seguir el pedido " + nrocom : "Preparar el pedido " + nrocom,
                        Detalle = detalle,
                        Motivo = empezado ? "Lo tenés tomado" : MotivoEntrega(fecent, clave),
                        Boton = empezado ? "Seguir" : "Empezar",
                        Pedido = g.Key,
                        UbicacionCodigo = primero.Posicion,
                        Hilo = primero.Hilo,
                    };

                    // Only the first pedido you hold becomes the current task; any other held ones
                    // go into the list and are ordered like the rest.
                    if (empezado && corteDelViaje is null)
                    {
                        corteDelViaje = tomada;
                        // The hilo span of the held pedido defines the walk, so replenishments
                        // between its min and max hilo are offered on the way.
                        recorrido = (g.Min(l => l.Hilo), g.Max(l => l.Hilo));
                    }
                    else
                        lista.Add((tomada, clave, g.Min(l => l.Hilo), g.Max(l => l.Hilo)));
                }
            }

            // Reposiciones urgentes que nadie está haciendo.
            foreach (var repo in ConDueno(await ReposicionesCalculadasAsync(db, cfg, lineas, clavePedido)).Where(r => r.Urgencia == "ahora" && r.EnCursoPor is null))
            {
                var antesDelPedido = repo.PrimerPedido is not null ? $"Antes del pedido {repo.PrimerPedido}" : "Para los pedidos de hoy";
                var tarea = new TareaBuhoDTO
                {
                    Tipo = "reposicion",
                    Titulo = "Reponer " + repo.DestinoCodigo,
                    Detalle = $"{repo.Descri}: quedan {repo.StockDestino.ToString("0.###", Ar)} y piden {repo.Demanda.ToString("0.###", Ar)}",
                    Motivo = repo.OrigenCodigo is null ? "No hay de dónde traer" : antesDelPedido,
                    Boton = repo.OrigenCodigo is null ? "Ver" : "Reponer",
                    UbicacionCodigo = repo.DestinoCodigo,
                    Hilo = repo.DestinoHilo,
                    Reposicion = repo,
                };
                // Urgent replenishments are keyed to today, so they sort among today's pedidos and
                // only hilo distance separates them.
                lista.Add((tarea, DateTime.Today, repo.DestinoHilo, repo.DestinoHilo));
            }

            // Primero el día, después la cercanía al hilo donde estás y por
            // último el momento exacto.
            var ordenada = lista
                .OrderBy(c => c.Clave.Date)
                .ThenBy(c => hiloDesde.HasValue ? Math.Abs(c.PosMin - hiloDesde.Value) : 0)
                .ThenBy(c => c.Clave)
                .ToList();

            var ahora = corteDelViaje;
            if (ahora is null && ordenada.Count > 0)
            {
                // A fresh pedido is preferred over a replenishment as the current task; only when
                // no pedido is left does the first replenishment take the slot.
                var i = ordenada.FindIndex(c => c.Tarea.Tipo == "pedido");
                var mejor = ordenada[i < 0 ? 0 : i];
                ahora = mejor.Tarea;
                recorrido = (mejor.PosMin, mejor.PosMax);
                // The chosen task is removed so it does not show again under "en el camino" or
                // "después".
                ordenada.RemoveAt(i < 0 ? 0 : i);
            }

            // Las reposiciones que caen dentro del recorrido de la tarea de
            // ahora van en el camino; el resto queda para después.
            var enElCamino = recorrido is null ? new List<(TareaBuhoDTO Tarea, DateTime Clave, int PosMin, int PosMax)>() : ordenada
                .Where(c => c.Tarea.Tipo == "reposicion" && c.PosMin >= recorrido.Value.Min && c.PosMin <= recorrido.Value.Max)
                .Take(MaxEnElCamino)
                .ToList();

            return new TareasBuhoDTO
            {
                Ahora = ahora,
                EnElCamino = enElCamino.Select(c => c.Tarea).ToList(),
                Despues = ordenada.Except(enElCamino).Take(MaxDespues).Select(c => c.Tarea).ToList(),
                Generado = DateTime.Now,
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<TareasBuhoDTO>(ex, "Tareas", "armar tus tareas");
        }
    }

    private static string MotivoEntrega(DateTime? entrega, DateTime clave)
    {
        if (entrega is null) return "Cargado " + Hace(clave);
        var d = entrega.Value.Date;
        if (d < DateTime.Today) return "Entrega atrasada";
        if (d == DateTime.Today) return "Entrega hoy";
        if (d == DateTime.Today.AddDays(1)) return "Entrega mañana";
        return "Entrega el " + d.ToString("dd/MM", Ar);
    }

    private static string Hace(DateTime momento)
    {
        var t = DateTime.Now - momento;
        if (t.TotalMinutes < 1) return "recién";
        if (t.TotalHours < 1) return $"hace {(int)t.TotalMinutes} min";
        if (t.TotalDays < 1) return $"hace {(int)t.TotalHours} h";
        // Between one and two full days reads "ayer", so 30 hours ago is "ayer" and 50 hours is
        // "hace 2 días".
        if ((int)t.TotalDays == 1) return "ayer";
        return $"hace {(int)t.TotalDays} días";
    }

    private static string Lineas(int n) => n == 1 ? "1 línea" : $"{n} líneas";

    public async Task<ReposicionesBuhoDTO> ReposicionesAsync()
    {
        if (SinSesion(out var noSession)) return new ReposicionesBuhoDTO { Success = false, Error = noSession };
        try
        {
            var cfg = await BuhoPedidosService.LeerConfigAsync(_sistemaConfig, Alias);
            if (cfg is null) return Falla<ReposicionesBuhoDTO>("SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);

            await using var db = _dbFactory.CreateDbContext(Alias);
            return new ReposicionesBuhoDTO { Reposiciones = ConDueno(await ReposicionesCalculadasAsync(db, cfg, null, null)) };
        }
        catch (Exception ex)
        {
            return FallaInesperada<ReposicionesBuhoDTO>(ex, "Reposiciones", "calcular las reposiciones");
        }
    }

    /// <summary>
    /// Las reposiciones sugeridas de la empresa, guardadas unos segundos para
    /// que consultas seguidas no repitan el cálculo.
    /// </summary>
    private async Task<List<ReposicionSugeridaBuhoDTO>> ReposicionesCalculadasAsync(
        SabioDbContext.SabioDbContext db, BuhoPedidosService.Config cfg,
        List<LineaPendiente>? lineas, Dictionary<int, DateTime>? clavePedido)
    {
        // Varias preguntas seguidas (la tarea y la reposición) no recuentan
        // lo mismo mientras el conteo siga vigente.
        if (ReposicionesCache.TryGetValue(Alias, out var cache) && cache.Hasta > DateTime.UtcNow)
            return cache.Lista;

        // ReposicionesAsync passes no lines, so only on a cache miss are the pending lines read
        // here.
        lineas ??= await LineasPendientesAsync(db, cfg);
        var calculadas = await CalcularReposicionesAsync(db, cfg, lineas);
        // The cached list is shared by every caller of the empresa; ConDueno builds new DTOs so
        // per-user EnCursoPor never writes into it.
        ReposicionesCache[Alias] = (DateTime.UtcNow.Add(VidaReposiciones), calculadas);
        return calculadas;
    }

    /// <summary>
    /// Compara lo que piden los pedidos en cada posición con el stock esperado
    /// ahí. Falta "ahora" si no alcanza, "pronto" si lo que sobra queda por
    /// debajo de un cuarto de la capacidad. El origen sugerido es otra posición
    /// con stock libre: primero las que no son de picking, después las del
    /// mismo depósito y las más cercanas por hilo.
    /// </summary>
    private async Task<List<ReposicionSugeridaBuhoDTO>> CalcularReposicionesAsync(
        SabioDbContext.SabioDbContext db, BuhoPedidosService.Config cfg,
        List<LineaPendiente> lineas)
    {
        var demandas = lineas
            .Where(l => l.Cantidad > 0)
            .GroupBy(l => (l.Ubicar, l.Codart))
            .Select(g => new
            {
                Ubicar = g.Key.Ubicar,
                Codart = g.Key.Codart,
                Demanda = g.Sum(l => l.Cantidad),
                Pedidos = g.Select(l => l.Pedido).Distinct().Count(),
                Primero = g.OrderBy(l => l.Fecent ?? l.Fecha.Date + (l.Hora ?? TimeSpan.Zero)).First(),
            })
            .ToList();
        if (demandas.Count == 0) return new List<ReposicionSugeridaBuhoDTO>();

        var esperado = await BuhoStockEsperado.CalcularAsync(db, _stock, cfg,
            demandas.Select(d => (d.Ubicar, d.Codart)).ToList());
        var ubis = demandas.Select(d => d.Ubicar).Distinct().ToList();
        var capacidades = await db.Ubicaciones_Art.AsNoTracking()
            .Where(u => ubis.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Capaci })
            .ToDictionaryAsync(u => u.Numero, u => u.Capaci);

        var faltantes = demandas
            .Select(d =>
            {
                var stock = esperado.GetValueOrDefault((d.Ubicar, d.Codart));
                // A missing, zero or negative capacity means no "pronto" check and no fill-up
                // target, only covering demand.
                var capacidad = capacidades.GetValueOrDefault(d.Ubicar) is decimal c && c > 0 ? c : (decimal?)null;
                // Example: stock 10, demand 12 gives "ahora"; stock 30, demand 12, capacity 80
                // leaves 18 below 20, so "pronto".
                var urgencia = stock < d.Demanda ? "ahora"
                    : capacidad.HasValue && stock - d.Demanda < capacidad.Value / 4 ? "pronto"
                    : null;
                return (Dato: d, Stock: stock, Capacidad: capacidad, Urgencia: urgencia);
            })
            .Where(x => x.Urgencia != null)
            .ToList();
        if (faltantes.Count == 0) return new List<ReposicionSugeridaBuhoDTO>();

        var codigos = faltantes.Select(f => f.Dato.Codart).Distinct().ToList();
        var articulos = (await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Descri, a.Cantxpack1 })
                .ToListAsync())
            .GroupBy(a => a.Codigo.Trim())
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Dónde hay stock de cada artículo, de a tandas para no armar un IN enorme.
        var existencias = new List<(short Deposi, int Ubicar, string Codart, decimal Cantidad)>();
        foreach (var lote in codigos.Chunk(400))
        {
            var loteCodigos = lote.ToList();
            var filas = await _stock.QueryMovimientosArticulos(db, null, null, loteCodigos, null)
                .GroupBy(v => new { v.Deposi, v.Ubicar, v.Codart })
                .Select(g => new { g.Key.Deposi, g.Key.Ubicar, g.Key.Codart, Cantidad = g.Sum(v => v.Cantid ?? 0m) })
                .Where(g => g.Cantidad > 0)
                .ToListAsync();
            existencias.AddRange(filas.Select(e => (e.Deposi, e.Ubicar, e.Codart.Trim(), e.Cantidad)));
        }

        // Destination positions are loaded too even without stock, since a suggestion needs the
        // destination's code and hilo.
        var numeros = existencias.Select(e => e.Ubicar).Concat(ubis).Distinct().ToList();
        var posiciones = new Dictionary<int, (string Codigo, bool Picking, int Hilo, short Deposi)>();
        foreach (var lote in numeros.Chunk(400))
        {
            var loteNumeros = lote.ToList();
            var filas = await db.Ubicaciones_Art.AsNoTracking()
                .Where(u => loteNumeros.Contains(u.Numero) && u.Sinuso != true)
                .Select(u => new { u.Numero, u.Codigo, u.Nombre, u.Picking, u.Manual, u.Hilo, u.Deposi })
                .ToListAsync();
            foreach (var u in filas)
                posiciones[u.Numero] = ((u.Codigo ?? u.Nombre ?? string.Empty).Trim(), u.Picking == true && u.Manual != true, u.Hilo ?? 0, u.Deposi);
        }

        // Lo que ya piden en una posición de picking no está libre para llevarse.
        var demandaPorPosicion = demandas.ToDictionary(d => (d.Ubicar, d.Codart), d => d.Demanda);

        var sugeridas = new List<ReposicionSugeridaBuhoDTO>();
        foreach (var (d, stock, capacidad, urgencia) in faltantes)
        {
            // A destination not found among active positions yields no suggestion.
            if (!posiciones.TryGetValue(d.Ubicar, out var destino)) continue;

            var articulo = articulos.GetValueOrDefault(d.Codart);
            var origen = existencias
                .Where(e => string.Equals(e.Codart, d.Codart, StringComparison.OrdinalIgnoreCase) && e.Ubicar != d.Ubicar && posiciones.ContainsKey(e.Ubicar))
                .Select(e =>
                {
                    var posicion = posiciones[e.Ubicar];
                    // In a picking position, stock already promised to its own pedidos is not
                    // free: 20 on hand with 15 requested leaves 5.
                    var libre = e.Cantidad - (posicion.Picking ? demandaPorPosicion.GetValueOrDefault((e.Ubicar, d.Codart)) : 0m);
                    return (Existencia: e, Posicion: posicion, Libre: libre);
                })
                .Where(x => x.Libre > 0)
                .OrderBy(x => x.Posicion.Picking)
                .ThenBy(x => x.Existencia.Deposi == destino.Deposi ? 0 : 1)
                .ThenBy(x => Math.Abs(x.Posicion.Hilo - destino.Hilo))
                .ThenByDescending(x => x.Libre)
                .Select(x => ((string Codigo, decimal Libre)?)(x.Posicion.Codigo, x.Libre))
                .FirstOrDefault();

            // Lo que falta para los pedidos o para llenar la posición, lo que
            // sea más; redondeado al pack y limitado a lo que hay en el origen.
            var cantidad = Math.Max(d.Demanda - stock, capacidad.HasValue ? capacidad.Value - stock : 0m);
            var pack = articulo?.Cantxpack1 is int p && p > 1 ? p : (int?)null;
            // Rounding up to the pack: 30 with pack 12 becomes 36; packs of 0 or 1 are ignored.
            if (pack.HasValue) cantidad = Math.Ceiling(cantidad / pack.Value) * pack.Value;
            // Capped by the origin's free stock, so the rounded amount may stop being a pack
            // multiple; without an origin it stays as computed.
            if (origen.HasValue) cantidad = Math.Min(cantidad, origen.Value.Libre);

            sugeridas.Add(new ReposicionSugeridaBuhoDTO
            {
                Codigo = d.Codart,
                Descri = articulo?.Descri?.Trim() ?? d.Codart,
                DestinoCodigo = destino.Codigo,
                DestinoUbicacion = d.Ubicar,
                DestinoHilo = destino.Hilo,
                StockDestino = stock,
                Demanda = d.Demanda,
                Capacidad = capacidad,
                OrigenCodigo = origen?.Codigo,
                OrigenDisponible = origen?.Libre ?? 0m,
                Cantidad = Math.Max(0m, cantidad),
                Pack = pack,
                Urgencia = urgencia,
                PrimerPedido = BuhoPedidosService.NumeroParaMostrar(d.Primero.Nrocom),
                Pedidos = d.Pedidos,
            });
        }

        return sugeridas
            .OrderBy(r => r.Urgencia == "ahora" ? 0 : 1)
            .ThenBy(r => r.OrigenCodigo == null ? 1 : 0)
            .ThenBy(r => r.DestinoHilo)
            .ToList();
    }

    /// <summary>
    /// Toma (o suelta) una reposición para que los demás la vean en curso.
    /// Una toma ajena vencida se puede pisar.
    /// </summary>
    public async Task<ResponseModelDTO> TomarReposicionAsync(ReposicionTomarBuhoRequest req, bool soltar)
    {
        if (SinSesion(out var noSession)) return new ResponseModelDTO { Success = false, Error = noSession };

        var codigo = (req.Codigo ?? string.Empty).Trim();
        if (req.Destino <= 0 || codigo.Length == 0)
            return Falla<ResponseModelDTO>("DATO_INVALIDO", "Falta la posición o el artículo.", 400);

        var clave = ClaveReposicion(Alias, req.Destino, codigo);
        if (soltar)
        {
            // Only your own hold is released; releasing someone else's or a missing one still
            // answers success.
            if (ReposicionesTomadas.TryGetValue(clave, out var propia) && propia.Usuari == Usuario)
                ReposicionesTomadas.TryRemove(clave, out _);
            Avisar("reposicion");
            return new ResponseModelDTO();
        }

        await using var db = _dbFactory.CreateDbContext(Alias);
        var nombre = (await DatosUsuarioAsync(db, Usuario))?.Item3 ?? $"Usuario {Usuario}";
        var vence = DateTime.UtcNow.Add(VidaReposicionTomada);
        // AddOrUpdate keeps the current holder unless it is you or the hold has expired, so two
        // concurrent takers cannot both win.
        var toma = ReposicionesTomadas.AddOrUpdate(clave, (Usuario, nombre, vence),
            (_, actual) => actual.Usuari == Usuario || actual.Hasta <= DateTime.UtcNow ? (Usuario, nombre, vence) : actual);
        // The returned value shows who holds it after the update; a different user means the take
        // was refused.
        if (toma.Usuari != Usuario)
            return Falla<ResponseModelDTO>("REPOSICION_TOMADA", "Esta reposición la está haciendo " + toma.Nombre + ".", 409);

        Avisar("reposicion");
        return new ResponseModelDTO();
    }

    private void Avisar(string tipo)
        => _enVivo.Publicar(Alias, new EventoPedidoBuhoDTO { Tipo = tipo, Usuario = Usuario });

    /// <summary>
    /// The idempotency key makes a retried request with the same key reuse the first result instead
    /// of recording the shortage twice; while the first call is still running, the repeat gets the
    /// 409.
    /// </summary>
    public Task<FaltanteBuhoDTO> FaltanteAsync(int pedido, int linea, FaltanteBuhoRequest req)
        => _idempotencia.EjecutarAsync(
            req.IdempotencyKey,
            () => FaltanteGrabarAsync(pedido, linea, req),
            r => r.Success,
            () => Falla<FaltanteBuhoDTO>("GRABACION_EN_CURSO", "Se está grabando el faltante; esperá unos segundos.", 409));

    /// <summary>
    /// Las líneas sin terminar (pendientes o en proceso) de los pedidos que hoy lista el picking:
    /// los comprobantes de la familia, en el estado disponible, no anulados y dentro de los días
    /// configurados, en ubicaciones de picking que no son manuales.
    /// </summary>
    private static async Task<List<LineaPendiente>> LineasPendientesAsync(SabioDbContext.SabioDbContext db, BuhoPedidosService.Config cfg)
    {
        List<string> codigos = cfg.Comprobantes;
        DateTime desde = DateTime.Now.Date.AddDays(-cfg.Dias);
        DateTime hasta = DateTime.Now.Date;
        var filas = await (from d in db.Detmovnoconart.AsNoTracking()
                           join v in db.Movnocontables.AsNoTracking() on d.Numero equals v.Numint
                           join u in db.Ubicaciones_Art.AsNoTracking() on d.Ubicar equals u.Numero
                           where codigos.Contains((v.Compro ?? string.Empty).Trim())
                               && v.Estado == cfg.EstadoDisponible
                               && v.Fecanu == null
                               && v.Fecha >= desde && v.Fecha <= hasta
                               && u.Picking == true && u.Manual != true
                               && d.Codart != null
                               && (d.Estado == null || d.Estado == BuhoPedidosService.Pendiente || d.Estado == BuhoPedidosService.EnProceso)
                           select new
                           {
                               Pedido = v.Numint, Linea = d.Numint, d.Ubicar, d.Codart,
                               Cantid = d.Cantid ?? 0, Prepar = d.Prepar ?? 0, d.Fecent,
                               Estado = d.Estado ?? BuhoPedidosService.Pendiente, d.Usuari,
                               Hilo = u.Hilo ?? 0, Posicion = u.Codigo, d.Deposi,
                               v.Fecha, v.Hora, v.Nrocom, v.Ctacte
                           }).ToListAsync();
        return filas.Select(f => new LineaPendiente(
            f.Pedido, f.Linea, f.Ubicar, f.Codart.Trim(), cfg.UsaPrepar ? f.Prepar : f.Cantid,
            f.Fecent, f.Estado, f.Usuari, f.Hilo, (f.Posicion ?? string.Empty).Trim(),
            f.Deposi, f.Fecha ?? DateTime.MinValue, f.Hora, f.Nrocom ?? string.Empty, f.Ctacte)).ToList();
    }

    /// <summary>
    /// Faltante en la línea: con <see cref="FaltanteBuhoRequest.Origen"/> trae lo que falta de esa
    /// posición (reaprovisionamiento a la de la línea) y lo suma a lo leído; sin él, la deja corta
    /// con lo leído. Queda en LOGS y se avisa en vivo.
    /// </summary>
    private async Task<FaltanteBuhoDTO> FaltanteGrabarAsync(int pedido, int linea, FaltanteBuhoRequest req)
    {
        if (SinSesion(out var noSession)) return new FaltanteBuhoDTO { Success = false, Error = noSession };
        req ??= new FaltanteBuhoRequest();
        try
        {
            var cfg = await BuhoPedidosService.LeerConfigAsync(_sistemaConfig, Alias);
            if (cfg is null) return Falla<FaltanteBuhoDTO>("SIN_CONFIG_PICKING", "La empresa no tiene configurado el picking de pedidos.", 422);

            await using var db = _dbFactory.CreateDbContext(Alias);
            var l = await (from d in db.Detmovnoconart.AsNoTracking()
                           join u in db.Ubicaciones_Art.AsNoTracking() on d.Ubicar equals u.Numero
                           where d.Numero == pedido && d.Numint == linea
                           select new { d.Codart, Cantid = d.Cantid ?? 0, Prepar = d.Prepar ?? 0, u.Codigo }).FirstOrDefaultAsync();
            if (l is null || l.Codart is null)
                return Falla<FaltanteBuhoDTO>("LINEA_INEXISTENTE", "La línea no existe en el pedido.", 404);

            decimal pedida = cfg.UsaPrepar ? l.Prepar : l.Cantid;
            decimal preparada = Math.Max(0, req.Leida);
            ComprobanteBuhoDTO? movimiento = null;
            if (!string.IsNullOrWhiteSpace(req.Origen) && req.CantidadOrigen > 0)
            {
                movimiento = await _movimientos.ReaprovisionamientoAsync(new ReaproBuhoRequest
                {
                    IdempotencyKey = req.IdempotencyKey,
                    Origen = req.Origen.Trim(),
                    Destino = (l.Codigo ?? string.Empty).Trim(),
                    Obsolmedorn = $"Faltante del pedido {pedido}",
                    Lineas = [new LineaMovimientoBuhoDTO { Codigo = l.Codart.Trim(), Cantidad = req.CantidadOrigen }]
                });
                if (!movimiento.Success) return new FaltanteBuhoDTO { Success = false, Error = movimiento.Error, Movimiento = movimiento };
                preparada += req.CantidadOrigen;
            }
            preparada = Math.Min(preparada, pedida);

            var cambio = await _pedidos.CambiarLineaAsync(pedido, linea, new LineaCambioBuhoRequest
            {
                Cantidad = preparada,
                Estado = preparada > 0 ? "preparada" : "sinstock",
                Seriales = req.Seriales ?? new()
            });
            if (!cambio.Success) return new FaltanteBuhoDTO { Success = false, Error = cambio.Error, Movimiento = movimiento };

            await _logs.AppendLogWithUseCaseCodeAsync(db, Usuario, CasoUsoFaltante,
                Corto($"Faltante de {l.Codart.Trim()} en el pedido {pedido}: {preparada:0.##} de {pedida:0.##}"
                    + (movimiento is null ? "." : $", {req.CantidadOrigen:0.##} traídas de {req.Origen!.Trim()}."), 200),
                pedido, l.Codart.Trim());
            Avisar("faltante");
            return new FaltanteBuhoDTO { Success = true, Preparada = preparada, Movimiento = movimiento };
        }
        catch (Exception ex)
        {
            return FallaInesperada<FaltanteBuhoDTO>(ex, "Faltante", "grabar el faltante");
        }
    }

    private static string Corto(string texto, int largo) => texto.Length > largo ? texto[..largo] : texto;
}
