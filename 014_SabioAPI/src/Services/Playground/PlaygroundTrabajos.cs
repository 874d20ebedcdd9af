using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Los trabajos largos que se piden desde el Playground, para no dejarlo
/// mirando una vuelta entera.
///
/// Un diccionario andando por memoria y nada más: no se guarda.
///
/// Pesado va de a uno.
/// </summary>
public sealed class PlaygroundTrabajos
{
    private readonly PlaygroundEnVivo enVivo;
    private readonly IServiceScopeFactory scopes;
    private const int Recordados = 20;

    /// <summary>
    /// Lo que el trabajo usa para avisar en qué paso va. Antes de cada paso
    /// mira si se pidió cancelar.
    /// </summary>
    public sealed class Avance
    {
        private readonly System.Action<string, int?> informar;
        private readonly CancellationToken cancelar;

        public Avance(System.Action<string, int?> informar, CancellationToken cancelar = default)
        {
            this.informar = informar;
            this.cancelar = cancelar;
        }

        public void Paso(string paso, int? porcentaje = null)
        {
            cancelar.ThrowIfCancellationRequested();
            informar(paso, porcentaje);
        }
    }

    private readonly SemaphoreSlim _pesado = new(1, 1);
    private readonly ConcurrentDictionary<string, PlaygroundTrabajoDTO> _trabajos = new();

    /// <summary>
    /// Uno por trabajo: lo que 'esperar' se queda mirando hasta que termine
    /// sin gastar CPU.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _fines = new();

    /// <summary>
    /// Cuántos esperan cada trabajo. Si alguien lo estaba esperando al
    /// terminar, los avisos de fin no se disparan.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _esperando = new();

    /// <summary>
    /// Los que ya fueron devueltos siendo terminales por <see cref="EsperarAsync"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _vistos = new();

    /// <summary>
    /// Lo único por lo que el trabajo se cancela. Se limpia cuando el
    /// trabajo termina.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancelar = new();

    /// <summary>Quién lo canceló y dónde, para contárselo a la vista.</summary>
    private readonly ConcurrentDictionary<string, string> _canceladoPor = new();

    /// <summary>
    /// La sesión que pidió cada trabajo, para cancelar solo lo que ESA
    /// sesión tiene corriendo.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sesiones = new();

    /// <summary>
    /// Lo que corre después de cada trabajo.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Func<List<PlaygroundTrabajoDTO>, Task>>>
        _alTerminar = new();

    public PlaygroundTrabajos(PlaygroundEnVivo enVivo, IServiceScopeFactory scopes)
    {
        this.enVivo = enVivo;
        this.scopes = scopes;
    }

    /// <summary>
    /// 'Motivo' que sirve: la primera línea del mensaje, con una explicación
    /// si se reconoce el caso, o con la última línea entre paréntesis.
    ///</summary>
    public static string Motivo(Exception ex)
    {
        // Blank lines are dropped and each line trimmed; a message with no text falls back to the
        // exception type name.
        var lineas = ex.Message.Split(
            '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lineas.Length == 0) return ex.GetType().Name;

        // El mensaje entero, para reconocerlo dado el caso.
        var completo = string.Join(" ", lineas);
        bool Dice(string texto) => completo.Contains(texto, StringComparison.OrdinalIgnoreCase);
        var explicacion = Dice("No space left") || Dice("disk full") || Dice("not enough space")
            ? "no hay más lugar en el disco del servidor de las bases"
            : Dice("Permission denied") || Dice("Access is denied")
            ? "Firebird no tiene permiso para escribir en esa carpeta"
            : Dice("File too large")
            ? "ese disco no admite archivos tan grandes"
            : null;
        // Matching is case-insensitive and runs over all lines joined with spaces, so a known case
        // is still recognised when it appears on a later line.
        if (explicacion != null) return lineas[0] + ": " + explicacion + ".";
        // With two or more distinct lines, the last one is added in parentheses, e.g. "A\nB\nC"
        // gives "A (C)".
        if (lineas.Length <= 1 || lineas[^1] == lineas[0]) return lineas[0];
        return lineas[0] + " (" + lineas[^1] + ")";
    }

    /// <summary>
    /// Si ya terminó y se lo devolvió una espera.
    /// </summary>
    public bool FueVisto(string id) => _vistos.ContainsKey(id);

    /// <summary>
    /// Para avisar el avance por el hub mientras el trabajo corre.
    /// </summary>
    public event Action<PlaygroundTrabajoDTO>? Cambio;

    /// <summary>
    /// Cancela un trabajo en curso. Da 'true' si había algo corriendo que
    /// cancelar y 'false' si ya había terminado o no existía.
    ///
    /// 'usuario' queda para el aviso de quién lo canceló.
    /// </summary>
    public bool Cancelar(string id, string usuario)
    {
        if (!_trabajos.TryGetValue(id, out var t) || !_cancelar.TryGetValue(id, out var tokencancel))
            return false;
        lock (t)
        {
            // Checked under the job's lock so a job that has just finished is not relabelled
            // "Cancelando" over its final step.
            if (!t.Corriendo) return false;
            t.Paso = t.EnCola ? "Cancelado" : "Cancelando: termina el paso en curso";
        }
        _canceladoPor[id] = string.IsNullOrWhiteSpace(usuario) ? "alguien" : usuario;
        // Soltar may already have disposed the source if the job ended between the lookup and this
        // call; the ObjectDisposedException then means there was nothing left to cancel.
        try { tokencancel.Cancel(); }
        catch (ObjectDisposedException) { return false; }   // terminó entre medio
        Avisar(t);
        return true;
    }

    public void AnotarSesion(string id, string? sesion)
    {
        // A blank session, or a job already pruned, is not recorded.
        if (!string.IsNullOrWhiteSpace(sesion) && _trabajos.ContainsKey(id))
            _sesiones[id] = sesion;
    }

    /// <summary>
    /// Cancela los trabajos corriendo que pidió una sesión. Da los títulos
    /// de los cancelados: lista vacía si no había ninguno de esa sesión.
    /// </summary>
    public List<string> CancelarDeSesion(string sesion, string usuario)
    {
        return _sesiones
            .Where(s => string.Equals(s.Value, sesion, StringComparison.Ordinal))
            .Select(s => s.Key)
            .ToList()
            .Where(id => Cancelar(id, usuario))
            .Select(id => _trabajos.TryGetValue(id, out var t) ? t.Titulo : id)
            .ToList();
    }

    public List<PlaygroundTrabajoDTO> Listar() => _trabajos.Values
        .Select(Copia)
        .OrderByDescending(t => t.Corriendo)
        .ThenByDescending(t => t.Pedido)
        .ToList();

    public PlaygroundTrabajoDTO? Obtener(string id)
        => _trabajos.TryGetValue(id, out var t) ? Copia(t) : null;

    /// <summary>
    /// 'true' si corre un trabajo de ese tipo y alias.
    /// </summary>
    public bool Pendiente(string tipo, string alias)
        => _trabajos.Values.Any(t => t.Corriendo && t.Tipo == tipo
            && string.Equals(t.Alias, alias, StringComparison.OrdinalIgnoreCase));

    public PlaygroundTrabajoDTO Encolar(
        string tipo, string titulo, string? alias, string? creador,
        int numeroUsuario,
        Func<Avance, CancellationToken, Task<string>> trabajo)
    {
        var t = new PlaygroundTrabajoDTO
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Tipo = tipo,
            Titulo = titulo,
            Alias = alias,
            Creador = creador,
            Corriendo = true,
            EnCola = true,
            Paso = "En cola",
            Pedido = DateTime.Now
        };

        _trabajos[t.Id] = t;
        var cancelar = new CancellationTokenSource();
        _cancelar[t.Id] = cancelar;
        // Only finished jobs are pruned, keeping the 20 with the latest Fin; running jobs are
        // never removed however many there are.
        Podar();
        Avisar(t);

        // El trabajo corre aparte: la petición ya contestó.
        // Con ExecutionContext.SuppressFlow: el trabajo no hereda el
        // contexto de la petición que lo lanzó.
        using (AsyncFlowControl captura = ExecutionContext.SuppressFlow())
        {
            _ = Task.Run(() => CorrerAsync(t, numeroUsuario, trabajo, cancelar.Token));
        }

        return Copia(t);
    }

    private async Task CorrerAsync(
        PlaygroundTrabajoDTO t,
        int numeroUsuario,
        Func<Avance, CancellationToken, Task<string>> trabajo,
        CancellationToken cancelar)
    {
        try
        {
            // Waiting here with the job's own token lets a cancel requested while queued end the
            // wait at once; the job then finishes as cancelled without ever holding the semaphore,
            // so the finally that releases it is never reached on that path.
            await _pesado.WaitAsync(cancelar);
        }
        catch (OperationCanceledException)
        {
            // Se pidió cancelar mientras hacía cola: nunca arrancó.
            Terminar(t, exito: false, paso: "Cancelado",
                error: "Lo canceló " + _canceladoPor.GetValueOrDefault(t.Id)
                    + " antes de que arrancara.", cancelado: true);
            Soltar(t.Id);
            return;
        }
        try
        {
            lock (t)
            {
                t.EnCola = false;
                t.Inicio = DateTime.Now;
                t.Paso = "Arrancando";
            }
            Avisar(t);

            var ultimoAviso = DateTime.MinValue;
            // El porcentaje se acota a 0..100 y el aviso sale como mucho una
            // vez por segundo.
            var informar = new Avance((paso, porcentaje) =>
            {
                lock (t)
                {
                    t.Paso = paso;
                    t.Porcentaje = porcentaje == null ? null
                        : Math.Clamp(porcentaje.Value, 0, 100);
                }
                // Updates faster than once a second still change the job's state, but only the
                // first in each second is broadcast; the closing Avisar in Terminar carries the
                // final state.
                if (DateTime.UtcNow - ultimoAviso < TimeSpan.FromSeconds(1)) return;
                ultimoAviso = DateTime.UtcNow;
                Avisar(t);
            }, cancelar);

            // Si se pide cancelar mientras corre, el paso en curso termina y
            // el siguiente no arranca.
            var resultado = await trabajo(informar, cancelar);
            Terminar(t, exito: true, paso: resultado, error: null);
        }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
        {
            Terminar(t, exito: false, paso: "Cancelado",
                error: "Lo canceló " + _canceladoPor.GetValueOrDefault(t.Id)
                    + ". Lo que ya había hecho quedó hecho.", cancelado: true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Playground: falló el trabajo {Titulo}", t.Titulo);
            Terminar(t, exito: false, paso: "No se pudo terminar", error: Motivo(ex));
        }
        finally
        {
            // Release always pairs with the WaitAsync above, because this try only begins once the
            // semaphore was taken; the queued-cancel path returns before it and never releases.
            _pesado.Release();
            Soltar(t.Id);
        }

        // The push goes out after the semaphore is released, so the next queued job does not wait
        // on it.
        await NotificarAsync(t, numeroUsuario);
    }

    private void Soltar(string id)
    {
        _canceladoPor.TryRemove(id, out var _);
        if (_cancelar.TryRemove(id, out var cancelar)) cancelar.Dispose();
    }

    private void Terminar(PlaygroundTrabajoDTO t, bool exito, string paso, string? error, bool cancelado = false)
    {
        lock (t)
        {
            t.Corriendo = false;
            t.Exito = exito;
            t.Cancelado = cancelado;
            t.Paso = paso;
            t.Error = error;
            // A success always shows 100; a failure or cancel keeps the last percentage reported.
            t.Porcentaje = exito ? 100 : t.Porcentaje;
            t.Fin = DateTime.Now;
        }
        Avisar(t);

        // Si alguien lo estaba esperando, los avisos de fin no corren: la
        // espera ya devuelve el resultado.
        var conMiraron = _esperando.GetValueOrDefault(t.Id) > 0;
        // GetOrAdd is used because EsperarAsync may have created the source first; TrySetResult
        // tolerates a second completion. With RunContinuationsAsynchronously, waiters resume off
        // this thread, not while Terminar still runs.
        _fines.GetOrAdd(t.Id, _ => new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();

        ResolverAvisos(t, new List<PlaygroundTrabajoDTO> { Copia(t) }, conMiraron);
    }

    /// <summary>
    /// Llegó a su resultado final ('t'), con 'cadena' las copias ya hechas.
    /// Si queda corriendo otro trabajo del mismo creador pedido en su tramo,
    /// los avisos se pasan a ese. Si ya no queda nada, corren acá mismo.
    /// </summary>
    private void ResolverAvisos(
        PlaygroundTrabajoDTO t,
        List<PlaygroundTrabajoDTO> cadena, bool esperado)
    {
        // Removal comes first so each job's callback list runs or moves on at most once, even if
        // Terminar and AlTerminarSinEspera reach here together; when the job was awaited the list
        // is just discarded.
        if (!_alTerminar.TryRemove(t.Id, out var avisos)) return;

        if (esperado) return;

        DateTime? desde, hasta;
        lock (t)
        {
            desde = t.Inicio ?? t.Pedido;
            hasta = t.Fin;
        }

        // Hermanos: del mismo creador, pedidos entre su inicio y dos
        // segundos después de su fin.
        var cadenaTodos = hasta == null
            ? new List<PlaygroundTrabajoDTO>()
            : _trabajos.Values
                .Where(o => o.Id != t.Id && !cadena.Any(c => c.Id == o.Id)
                    && o.Creador == t.Creador
                    && o.Pedido >= desde && o.Pedido <= hasta.Value.AddSeconds(2))
                .OrderBy(o => o.Pedido).ToList();

        // The last sibling still running inherits the callbacks; each one is wrapped so that it
        // later receives the copies gathered so far followed by whatever that sibling collects.
        var sigueCorriendo = cadenaTodos.LastOrDefault(o =>
        {
            lock (o) return o.Corriendo;
        });
        if (sigueCorriendo != null)
        {
            var hechos = cadena.Concat(
                cadenaTodos.Where(o => o != sigueCorriendo).Select(Copia)).ToList();
            _alTerminar.AddOrUpdate(sigueCorriendo.Id,
                _ => avisos.Select(aviso => new Func<List<PlaygroundTrabajoDTO>, Task>(
                    resto => aviso(hechos.Concat(resto).ToList()))).ToList(),
                (_, lista) => { lock (lista)
                    lista.AddRange(avisos.Select(aviso => new Func<List<PlaygroundTrabajoDTO>, Task>(
                        resto => aviso(hechos.Concat(resto).ToList())))); return lista; });
            return;
        }

        var todos = cadena.Concat(cadenaTodos.Select(Copia)).ToList();
        // Each callback runs on its own task; a failure is logged and does not stop the others.
        foreach (var aviso in avisos.ToList())
        {
            _ = Task.Run(async () =>
            {
                try { await aviso(todos); }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex,
                        "Playground: falló el aviso de que terminó {Titulo}", t.Titulo);
                }
            });
        }
    }

    public async Task<List<PlaygroundTrabajoDTO>?> EsperarAsync(
        string id, TimeSpan hasta, CancellationToken ct)
    {
        if (!_trabajos.TryGetValue(id, out var t)) return null;
        var limite = DateTime.UtcNow + hasta;
        var vistos = new List<string> { t.Id };
        // vistos grows while it is walked: each finished job appends its siblings, so the loop
        // also waits for follow-ups requested during it. Contains skips ids already listed, so no
        // job is waited twice.
        for (var i = 0; i < vistos.Count; i++)
        {
            var restante = limite - DateTime.UtcNow;
            // One deadline covers the whole chain; once it passes or a job has been pruned, the
            // jobs gathered so far are returned as they stand.
            if (restante <= TimeSpan.Zero || !_trabajos.TryGetValue(vistos[i], out var hallado))
                break;
            var fin = _fines.GetOrAdd(hallado.Id, _ => new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously));
            bool corriendo;
            lock (hallado) corriendo = hallado.Corriendo;
            if (corriendo)
            {
                // The waiter count is raised before awaiting and lowered in finally, never below
                // zero, so Terminar can tell whether anyone is watching.
                _esperando.AddOrUpdate(hallado.Id, 1, (_, n) => n + 1);
                // The delay task throws once ct is cancelled, but WhenAny does not rethrow it; the
                // explicit check below turns that into OperationCanceledException.
                try { await Task.WhenAny(fin.Task, Task.Delay(restante, ct)); }
                finally { _esperando.AddOrUpdate(hallado.Id, 0, (_, n) => Math.Max(0, n - 1)); }
            }
            ct.ThrowIfCancellationRequested();

            // Los hermanos del mismo creador, pedidos en su tramo, también se esperan.
            DateTime? desde, hastaFin;
            lock (hallado)
            {
                desde = hallado.Inicio ?? hallado.Pedido;
                hastaFin = hallado.Fin;
            }
            if (hastaFin != null)
                vistos.AddRange(_trabajos.Values
                    .Where(o => !vistos.Contains(o.Id) && o.Creador == hallado.Creador
                        && o.Pedido >= desde && o.Pedido <= hastaFin.Value.AddSeconds(2))
                    .OrderBy(o => o.Pedido).Select(o => o.Id));
        }
        var llegados = vistos.Select(Obtener).OfType<PlaygroundTrabajoDTO>().ToList();
        // Los terminales que devuelve la espera quedan marcados como vistos.
        foreach (var listo in llegados.Where(o => !o.Corriendo))
            _vistos[listo.Id] = true;
        return llegados;
    }

    /// <summary>
    /// Engancha un aviso para cuando el trabajo termine; si ya terminó,
    /// corre ahora.
    /// </summary>
    public void AlTerminarSinEspera(
        string id, Func<List<PlaygroundTrabajoDTO>, Task> aviso)
    {
        if (!_trabajos.TryGetValue(id, out var t)) return;
        // Registered before reading Corriendo: if the job ends in between, Terminar or the call
        // below will find the list, and the TryRemove in ResolverAvisos keeps it from running
        // twice.
        _alTerminar.AddOrUpdate(id, _ => new() { aviso }, (_, lista) =>
        {
            lock (lista) lista.Add(aviso);
            return lista;
        });
        bool corriendo;
        lock (t) corriendo = t.Corriendo;
        if (!corriendo)
            ResolverAvisos(t, new List<PlaygroundTrabajoDTO> { Copia(t) }, esperado: false);
    }

    private async Task NotificarAsync(PlaygroundTrabajoDTO t, int numeroUsuario)
    {
        // Zero or negative means there is no user to notify.
        if (numeroUsuario <= 0) return;
        try
        {
            using var scope = scopes.CreateScope();
            var push = scope.ServiceProvider.GetService<ICrmWebPushService>();
            // A missing push service or a user with no subscriptions skips the notice without an
            // error.
            if (push == null || !push.TieneSuscripciones("seldetia", numeroUsuario)) return;

            await push.NotificarUsuarioAsync(
                "seldetia", numeroUsuario,
                t.Exito ? t.Titulo + ": listo" : t.Titulo + ": no se pudo",
                t.Exito ? t.Paso ?? "Terminó." : t.Error ?? "Abrí el Playground para ver qué pasó.",
                "/playground",
                "playground-" + t.Id);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo avisar que terminó {Titulo}", t.Titulo);
        }
    }

    private void Avisar(PlaygroundTrabajoDTO t)
    {
        enVivo.Avisar("trabajo", t.Alias ?? "", null, t.Id);
        // Subscribers receive a copy, and their exceptions are logged so they cannot break the job
        // or the cancel that triggered the notice.
        try { Cambio?.Invoke(Copia(t)); }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: falló un aviso del trabajo {Titulo}", t.Titulo);
        }
    }

    private void Podar()
    {
        var sobran = _trabajos.Values
            .Where(t => !t.Corriendo)
            .OrderByDescending(t => t.Fin)
            .Skip(Recordados)
            .ToList();
        foreach (var t in sobran)
        {
            _trabajos.TryRemove(t.Id, out var _);
            _fines.TryRemove(t.Id, out var _);
            _esperando.TryRemove(t.Id, out var _);
            _vistos.TryRemove(t.Id, out var _);
            _sesiones.TryRemove(t.Id, out var _);
        }
    }

    /// <summary>Una copia, para que la espera y la vista no se pelen.</summary>
    private static PlaygroundTrabajoDTO Copia(PlaygroundTrabajoDTO t)
    {
        // Taken under the job's lock so a reader never sees a mix of before and after a step
        // change or finish.
        lock (t)
        {
            return new PlaygroundTrabajoDTO
            {
                Id = t.Id,
                Tipo = t.Tipo,
                Titulo = t.Titulo,
                Alias = t.Alias,
                Creador = t.Creador,
                EnCola = t.EnCola,
                Corriendo = t.Corriendo,
                Exito = t.Exito,
                Cancelado = t.Cancelado,
                Paso = t.Paso,
                Porcentaje = t.Porcentaje,
                Error = t.Error,
                Pedido = t.Pedido,
                Inicio = t.Inicio,
                Fin = t.Fin
            };
        }
    }
}
