using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Refresca en segundo plano los tableros que piden que se mantenga la
/// copia, y atiende los pedidos de refresco que llegan al tocar "Recargar".
/// Una pasada recorre todas las empresas y los tableros; cada tablero que toca
/// se lee, con un número acotado de empresas a la vez.
/// </summary>
public sealed class TablerosWorker : BackgroundService
{
    // Cada cuánto vuelve a mirar si un tablero tocó actualizarse.
    static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    // Esperar este tiempo después de levantar el sistema antes de empezar,
    // para no competir por lo que él arranca todavía.
    static readonly TimeSpan Demora = TimeSpan.FromSeconds(40);

    // Qué tableros se pidieron actualizar y todavía no se atendieron, por el
    // alias, el codigo del tablero y la pagina.
    static readonly ConcurrentDictionary<string, byte> Pedidos =
        new(StringComparer.OrdinalIgnoreCase);

    // Despierta al bucle cuando llega un pedido.
    static readonly SemaphoreSlim Senal = new(0);

    public static void Pedir(string alias, string codigo, string? pagina = null)
    {
        // The key always has two separators; a null or empty page leaves a trailing "|", which is
        // the whole-board request that Pedido treats as covering every page.
        Pedidos[$"{alias}|{codigo}|{pagina}"] = 0;
        // Releasing only when the count is zero keeps the semaphore at one at most, so a burst of
        // requests wakes the loop once instead of queueing extra wakeups.
        if (Senal.CurrentCount == 0) Senal.Release();
    }

    // ¿Hay un pedido que abarca a lo leído? Lo pedido por el completo, con
    // página vacía, lo abarca todo; el de una página, solo a esa.
    static bool Pedido(string alias, string codigo, string? pagina) =>
        Pedidos.ContainsKey($"{alias}|{codigo}|{pagina}") ||
        Pedidos.ContainsKey(alias + "|" + codigo + "|");

    /// <summary>
    /// Only the exact key is removed; the whole-board key is handed on separately in LeerAsync as
    /// requests of the other pages that have their own query.
    /// </summary>
    static void Atendido(string alias, string codigo, string? pagina) =>
        Pedidos.TryRemove($"{alias}|{codigo}|{pagina}", out _);

    readonly IServiceScopeFactory _scopes;
    readonly IConfiguracionEmpresasService _empresas;
    readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;
    readonly TableroAlmacen _almacen;
    readonly TableroInstantaneas _instantaneas;
    readonly TablerosEnVivo _vivo;

    // Dos empresas a la vez.
    const int EmpresasALaVez = 2;

    public TablerosWorker(IServiceScopeFactory scopes, IConfiguracionEmpresasService empresas,
        Microsoft.Extensions.Configuration.IConfiguration configuracion, TableroAlmacen almacen, TableroInstantaneas instantaneas,
        TablerosEnVivo vivo)
    {
        _scopes = scopes;
        _empresas = empresas;
        _configuracion = configuracion;
        _almacen = almacen;
        _instantaneas = instantaneas;
        _vivo = vivo;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(Demora, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Una pasada por empresa a la vez, con como mucho dos en curso:
        // cada tablero vuelve a mirar en cada pasada y no arranca una lectura
        // si la anterior de la misma empresa no terminó.
        var cupo = new SemaphoreSlim(EmpresasALaVez);
        // Keyed by alias so a company whose previous pass has not finished is skipped, never
        // started twice; it is touched only from the loop, so a plain dictionary suffices.
        var enCurso = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        Task? espera = null;
        try
        {
            // El bucle no espera a que terminen las lecturas: mira cada
            // medio minuto si toca algo y las deja correr.
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var alias in _empresas.ListarAliasesLogin())
                {
                    if (FuncionesEmpresaHelper.Habilitada(_configuracion, "Tableros", alias) &&
                        (!enCurso.TryGetValue(alias, out var previa) || previa.IsCompleted))
                        enCurso[alias] = ConCupoAsync(cupo, alias, stoppingToken);
                }

                // Un pedido hecho en los segundos después de una pasada
                // no debe esperar lo que falta del medio minuto: el await
                // reacciona al tiempo o al pedido.
                try
                {
                    espera ??= Senal.WaitAsync(stoppingToken);
                    if (await Task.WhenAny(Task.Delay(Tick, stoppingToken), espera) == espera) espera = null;
                }
                catch (OperationCanceledException) { break; }
            }

            // On shutdown the loop waits for in-flight passes so the scope and semaphore are not
            // disposed under them; each task swallows its own errors, so WhenAll does not throw
            // for them.
            await Task.WhenAll(enCurso.Values);
        }
        finally { cupo.Dispose(); }

        async Task ConCupoAsync(SemaphoreSlim cupo, string alias, CancellationToken ct)
        {
            // Cancellation while queued for a slot exits without Release, which is correct since
            // no slot was taken.
            try { await cupo.WaitAsync(ct); }
            catch (OperationCanceledException) { return; }
            try { await RevisarAsync(alias, ct); }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // A failing company is logged and its slot freed; the next tick tries it again.
                MyLogger.logger.Warning(error, "Tableros · no se pudo revisar la empresa {Alias}", alias);
            }
            finally { cupo.Release(); }
        }
    }

    async Task RevisarAsync(string alias, CancellationToken ct)
    {
        var tableros = await _almacen.ListarAsync(alias, ct);
        // One scope per company pass, so the scoped TableroCarga is shared by all its pages and
        // disposed when the pass ends.
        using var scope = _scopes.CreateScope();
        var carga = scope.ServiceProvider.GetRequiredService<TableroCarga>();

        foreach (var fila in tableros.Where(f => f.Publicado is not null && !f.Archivado))
        {
            var tablero = fila.Publicado!;
            // Only pages with their own query are read; pages whose Consulta.Pagina names another
            // page reuse that page's data and are notified through Avisar.
            foreach (var pagina in tablero.Paginas.Where(p => string.IsNullOrWhiteSpace(p.Consulta.Pagina)))
            {
                if (ct.IsCancellationRequested) return;

                var ahora = CubosService.AhoraArgentina(DateTime.UtcNow);
                var (origen, huella) = await carga.ResolverAsync(alias, tablero, pagina);
                var estado = _instantaneas.LeerEstado(alias, tablero.Codigo, pagina.Id);

                if (origen is null)
                {
                    // The error is stored and announced only when the fingerprint changes, so a
                    // page with no query does not write and notify every 30 seconds.
                    if (estado.Error != huella)
                    {
                        _instantaneas.GuardarError(alias, tablero.Codigo, pagina.Id, huella, "sin-consulta", ahora);
                        Avisar(alias, tablero, pagina.Id, ahora);
                    }
                    continue;
                }

                if (Toca(alias, tablero.Codigo, pagina, origen, estado, ahora))
                    await LeerAsync(alias, tablero, pagina.Id, origen, carga, ct);
            }
        }
    }

    static bool Toca(string alias, string codigo, TableroPaginaDTO pagina,
        TableroCarga.Origen origen, TableroInstantaneas.Estado estado, DateTime ahora)
    {
        var huella = origen.Huella;
        // "tajeada" means the stored fingerprint is the error marker for this same fingerprint,
        // i.e. the last read of this query failed.
        var tajeada = estado.Huella == "error:" + huella;
        var reintento = TimeSpan.FromMinutes(15);

        // Sin lectura válida para esta huella: se lee, salvo que el último
        // error sea más reciente que el reintento.
        if (estado.Fecha is null || estado.Huella != huella && !tajeada)
        {
            // After a failure, retry only once 15 minutes have passed since FechaError; e.g. an
            // error at 10:00 blocks rereads until 10:15.
            if (tajeada)
            {
                var intento = estado.FechaError;
                if (intento is not null)
                    return !(ahora - intento.Value < reintento);
            }
            return true;
        }

        // Lo recién leído no se vuelve a leer.
        var lectura = Max(estado.Fecha, tajeada ? estado.FechaError : null);
        // Reading within the last 15 minutes, successful or failed, blocks even an explicit
        // request, so repeated "Recargar" clicks cannot hammer the source.
        if (lectura is not null && ahora - lectura.Value < reintento)
            return false;

        if (Pedido(alias, codigo, pagina.Id)) return true;

        // Un tablero al que nadie abrió hace más de esto no se releva solo.
        var vista = estado.UltimaVista ?? estado.Fecha;
        // Requests are checked before this, so a board idle for over 14 days is still read when
        // someone asks for it.
        if (vista is not null && vista.Value < ahora.AddDays(-14)) return false;

        return TableroAgenda.Toca(origen.Consulta, lectura, ahora);
    }

    static DateTime? Max(DateTime? a, DateTime? b) => a is null ? b : b is null || a >= b ? a : b;

    async Task LeerAsync(string alias, TableroDefinicionDTO tablero, string pagina, TableroCarga.Origen origen,
        TableroCarga carga, CancellationToken ct)
    {
        // Empezar returning false means another read of this page is already running, so this one
        // is dropped without clearing requests.
        if (!_instantaneas.Empezar(alias, tablero.Codigo, pagina)) return;

        Avisar(alias, tablero, pagina, CubosService.AhoraArgentina(DateTime.UtcNow));

        try
        {
            var datos = await carga.CargarAsync(alias, origen, CubosService.AhoraArgentina(DateTime.UtcNow), ct, 500000);
            var fila = await _almacen.LeerAsync(alias, tablero.Codigo, ct);
            // If the board was unpublished while reading, the result is discarded rather than
            // stored.
            if (fila?.Publicado is null) return;

            _instantaneas.Guardar(alias, tablero.Codigo, pagina, datos, origen.Huella,
                CubosService.AhoraArgentina(DateTime.UtcNow));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            MyLogger.logger.Warning(error, "Tableros · falló la consulta de {Alias} {Codigo} página {Pagina}", alias, tablero.Codigo, pagina);
            _instantaneas.GuardarError(alias, tablero.Codigo, pagina, TableroCarga.Mensaje(error),
                origen.Huella, CubosService.AhoraArgentina(DateTime.UtcNow));
        }
        finally
        {
            // Terminar, removing the request and the final notice run even on cancellation, so the
            // page never stays marked as in progress.
            _instantaneas.Terminar(alias, tablero.Codigo, pagina);
            Atendido(alias, tablero.Codigo, pagina);
            // El pedido del tablero completo se quita y queda como pedido
            // propio de cada otra página con datos propios.
            if (Pedidos.TryRemove(alias + "|" + tablero.Codigo + "|", out _))
                foreach (var p in tablero.Paginas.Where(p =>
                    p.Id != pagina && string.IsNullOrWhiteSpace(p.Consulta.Pagina)))
                    Pedidos.TryAdd($"{alias}|{tablero.Codigo}|{p.Id}", 0);
            Avisar(alias, tablero, pagina, CubosService.AhoraArgentina(DateTime.UtcNow));
        }
    }

    // Avisa a las pantallas de las páginas que usan los datos de esta
    // lectura: la misma y las que los toman de ella.
    void Avisar(string alias, TableroDefinicionDTO tablero, string pagina, DateTime ahora)
    {
        var estado = Estado(alias, tablero, pagina, _instantaneas, ahora);
        foreach (var p in tablero.Paginas.Where(p => p.Id == pagina || string.Equals(p.Consulta.Pagina, pagina, StringComparison.OrdinalIgnoreCase)))
            _vivo.Avisar(alias, tablero.Codigo, p.Id, estado);
    }

    // La foto de una página con el estado que le toca a esa página, no al
    // del tablero entero.
    internal static TableroEstadoPaginaDTO Estado(string alias, TableroDefinicionDTO tablero, string paginaDeDatos,
        TableroInstantaneas instantaneas, DateTime ahora)
    {
        var estado = instantaneas.LeerEstado(alias, tablero.Codigo, paginaDeDatos);
        var pagina = tablero.Paginas.FirstOrDefault(p => p.Id == paginaDeDatos);
        var mirado = estado.UltimaVista ?? estado.Fecha;
        // A page is "left" only once it has data and nobody viewed it for 14 days; then no next
        // time is shown, matching Toca, which stops scheduled reads.
        var dejado = estado.Fecha is not null && mirado is not null && mirado.Value < ahora.AddDays(-14);
        DateTime? proxima = null;
        if (pagina is not null && !dejado)
        {
            // The later of success and failure anchors the schedule, so a recent error pushes the
            // next attempt forward.
            var intento = estado.Fecha is not null && estado.FechaError > estado.Fecha
                ? estado.FechaError : estado.Fecha;
            proxima = TableroAgenda.Proxima(pagina.Consulta, intento, ahora);
            // No mostrar una próxima fecha antes del reintento del último intento.
            var ancla = intento ?? ahora;
            var reintento = ancla.AddMinutes(15);
            // The shown next time is never earlier than 15 minutes after the last attempt, since
            // Toca would refuse to read before then.
            if (estado.Fecha is not null && proxima < reintento) proxima = reintento;
        }
        return TableroInstantaneas.Dto(estado, instantaneas.EnCurso(alias, tablero.Codigo, paginaDeDatos), proxima, dejado);
    }
}
