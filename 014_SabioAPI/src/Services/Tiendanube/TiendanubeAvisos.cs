/*
 * Keeps a disk-backed queue of the store's webhook notifications and acts on each one. Recibir
 * writes each notice as a .pend file in a per-alias folder before starting work on it.
 * ProcesarAsync handles one notice per alias at a time: it renames the file to .proc, calls
 * AtenderAsync, and deletes the file when done. AtenderAsync sends app events to the connection,
 * order events to the ERP through PedidoAsync, and location events to the stock rules, then writes
 * an activity entry. Transient failures return the file to .pend through Reintentar with growing
 * delays, and Rescatar and Retomar turn stuck .proc files back into .pend. The webhook list in the
 * store is read, counted, filled in and cleared by separate methods.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Los avisos de Tiendanube: la tienda avisa por ellos cuando cambia algo.
    ///
    /// Cada aviso recibido entra primero a una cola en disco (un archivo por aviso) y recién después se atiende, así que
    /// no se pierde. Lo que falla se vuelve a intentar con esperas crecientes (<see cref="Esperas"/>), y lo que quedó en
    /// curso sin terminar se retoma solo (<see cref="Abandonado"/>). También anota, cuenta y borra los avisos de la tienda.
    /// </summary>
    public sealed partial class TiendanubeAvisos
    {
        /// <summary>
        /// Only stores the collaborators and computes the queue root; the per-alias subfolders are
        /// created later, on demand, by Carpeta.
        /// </summary>
        public TiendanubeAvisos(TiendanubeApp app, TiendanubeConexiones conexiones, TiendanubeActividad actividad,
            TiendanubeMapa mapa, TiendanubeOperador operador, TiendanubeSalida salida, TiendanubePedidosMapa pedidosErp, TiendanubeReferencia referencias)
        {
            _app = app;
            _conexiones = conexiones;
            _actividad = actividad;
            _mapa = mapa;
            _operador = operador;
            _salida = salida;
            _pedidos = pedidosErp;
            _referencias = referencias;
            // All queue files live under this root, one subfolder per alias, named with
            // TiendanubeActividad.NombreSeguro.
            _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "avisos");
        }

        /// <summary>Los eventos que se anotan en la tienda: los de la aplicación, los pedidos, los productos, las
        /// categorías, los clientes, los depósitos y el dominio.</summary>
        public static readonly string[] Necesarios =
        {
            "app/uninstalled", "app/suspended", "app/resumed",
            "order/created", "order/updated", "order/paid", "order/packed", "order/fulfilled", "order/cancelled",
            "order/edited", "order/pending", "order/voided",
            "product/created", "product/updated", "product/deleted",
            "category/created", "category/updated", "category/deleted",
            "customer/created", "customer/updated", "customer/deleted",
            "location/created", "location/updated",
            "location/deleted", "domain/updated",
        };

        /// <summary>Espera antes de cada reintento: 30 s, 2 min, 10 min, 30 min, 2 h. Agotados los intentos, el aviso se
        /// deja de reintentar.</summary>
        private static readonly TimeSpan[] Esperas = { TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(2) };

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading for the Aviso
        /// files written to and read back from disk.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>La cultura de los importes que se muestran en el historial.</summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        // Lo recibido de un aviso se recuerda un rato, y los «updated» repetidos del mismo recurso en menos de ese rato no
        // se vuelven a anotar en el historial.
        private static readonly TimeSpan Pegados = TimeSpan.FromSeconds(20);

        // Un aviso en proceso hace más de esto se da por abandonado y se retoma solo.
        private static readonly TimeSpan Abandonado = TimeSpan.FromMinutes(5);

        private readonly TiendanubeApp _app;
        private readonly TiendanubeConexiones _conexiones;
        private readonly TiendanubeActividad _actividad;
        private readonly TiendanubeMapa _mapa;
        private readonly TiendanubeOperador _operador;
        private readonly TiendanubeSalida _salida;
        private readonly TiendanubePedidosMapa _pedidos;
        private readonly TiendanubeReferencia _referencias;
        private readonly string _raiz;
        /// <summary>
        /// Guards every check-then-act on queue files (exists, move, write, delete) in Recibir,
        /// Rescatar, ProcesarAsync and Reintentar, so two threads never claim or rewrite the same
        /// file at once.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Maps "alias|resource kind|id" to the UTC time of the last notice handled for that
        /// resource; AtenderAsync uses it to skip repeated "/updated" entries, and Recordar trims
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _anotados = new(StringComparer.Ordinal);
        /// <summary>
        /// One single-slot semaphore per alias, so each alias processes its notices one at a time.
        /// The comparer ignores case, so aliases that differ only in case share a turn.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _turnos = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the full .proc paths that a running ProcesarAsync currently owns; Rescatar never
        /// touches these, whatever their age.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _enProceso = new(StringComparer.Ordinal);

        /// <summary>La cantidad de avisos pendientes o en curso de la dirección. Antes retoma los que quedaron
        /// abandonados.</summary>
        public int EnCola(string @alias)
        {
            // Rescatar runs first, so stuck .proc files are turned back into .pend and restarted
            // before counting; either way each notice is counted once.
            Rescatar(@alias);
            string carpeta = Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(@alias));
            try
            {
                // The count is .pend plus .proc files. A missing folder gives 0, and an
                // IOException while listing also gives 0 rather than failing.
                return Directory.Exists(carpeta) ? Directory.GetFiles(carpeta, "*.pend").Length + Directory.GetFiles(carpeta, "*.proc").Length : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        /// <summary>Quita todos los webhooks de una tienda conectada, de a cinco por vez.</summary>
        public async Task BorrarTodosAsync(TiendanubeConexion conexion, CancellationToken ct = default)
        {
            // The API client is built from the connection's store id and token; the same pattern
            // is used by ContarAsync and AnotarAsync.
            TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
            // Only what ListarAsync returns from its single request is deleted, so any webhooks
            // beyond that one page stay in place.
            List<(long Id, string Evento, string Url)> actuales = await ListarAsync(api, ct);
            // Each webhook is deleted by id, with at most five requests at a time (see
            // EnParalelo). The first failing delete ends the loop with its exception.
            await Parallel.ForEachAsync(actuales, EnParalelo(ct), async (w, c) => await api.BorrarAsync($"webhooks/{w.Id}", c));
        }

        /// <summary>La cantidad de avisos necesarios que la tienda tiene anotados hacia la dirección.</summary>
        public async Task<TiendanubeAvisosAnotados> ContarAsync(TiendanubeConexion conexion, string direccion, CancellationToken ct = default)
        {
            TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
            List<(long Id, string Evento, string Url)> actuales = await ListarAsync(api, ct);
            // A webhook counts only if its URL matches direccion exactly and its event is in
            // Necesarios; Distinct stops duplicates from counting twice. For example, 23 distinct
            // events out of the 25 listed produce "Faltan 2 avisos".
            int anotados = actuales.Where(a => a.Url == direccion && Necesarios.Contains(a.Evento)).Select(a => a.Evento).Distinct().Count();
            return new TiendanubeAvisosAnotados(anotados, anotados < Necesarios.Length
                ? $"Faltan {Necesarios.Length - anotados} avisos: tocá «Revisar avisos» para anotarlos de nuevo."
                : null);
        }

        /// <summary>Anota todos los avisos que faltan hacia una dirección y devuelve cuántos tiene la tienda. No pisa los
        /// que ya están, así que revisarlo con la tienda conectada no rompe la conexión.</summary>
        public async Task<TiendanubeAvisosAnotados> AnotarAsync(TiendanubeConexion conexion, string direccion, CancellationToken ct = default)
        {
            TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
            List<(long Id, string Evento, string Url)> actuales = await ListarAsync(api, ct);
            // Cada par evento+dirección se anota una sola vez: los repetidos, los de otra dirección y los que no hacen falta
            // se borran.
            ConcurrentDictionary<string, bool> bien = new(StringComparer.Ordinal);
            List<long> sobrantes = new();
            foreach ((long id, string evento, string url) in actuales)
            {
                // The first webhook seen for each needed event at this URL is kept. Later
                // duplicates, webhooks for other URLs and events outside Necesarios all go to the
                // delete list.
                if (url != direccion || !Necesarios.Contains(evento) || !bien.TryAdd(evento, true))
                {
                    sobrantes.Add(id);
                }
            }
            // Extra webhooks are deleted before any are created, so the store never holds both the
            // old duplicate and the new registration for the same event.
            await Parallel.ForEachAsync(sobrantes, EnParalelo(ct), async (id, c) => await api.BorrarAsync($"webhooks/{id}", c));

            ConcurrentBag<string> fallaron = new();
            // Only events not kept above are created, so calling this again on a complete store
            // sends no create requests.
            await Parallel.ForEachAsync(Necesarios.Where(e => !bien.ContainsKey(e)), EnParalelo(ct), async (evento, c) =>
            {
                try
                {
                    // The anonymous object produces the JSON body with "event" and "url"; the
                    // verbatim @event is needed because event is a C# keyword.
                    await api.CrearAsync("webhooks", new { @event = evento, url = direccion }, c);
                    bien.TryAdd(evento, true);
                }
                catch (TiendanubeApiException excepcion) when (excepcion.Definitivo && !excepcion.SinPermiso)
                {
                    // Un evento que la tienda no acepta queda anotado en el registro. La negativa por permisos faltantes
                    // queda afuera y sigue de largo.
                    MyLogger.logger.Warning($"Tiendanube: la tienda {conexion.TiendaId} no aceptó el aviso {evento} hacia {direccion}: {excepcion.Message}");
                    // Rejected events are collected rather than thrown, so the other creations go
                    // on. Exceptions outside the filter (non-definitive, or a permission refusal)
                    // leave Parallel.ForEachAsync and make the whole method throw.
                    fallaron.Add(evento);
                }
            });

            // The reported number is kept plus newly created events; rejected ones are not
            // included.
            int conAviso = bien.Count;
            // Rejected events are listed in alphabetical order, with "aviso" for one and "avisos"
            // for several; with no rejections the problem is null.
            string? problema = fallaron.IsEmpty
                ? null
                : $"La tienda no aceptó {fallaron.Count} aviso{(fallaron.Count == 1 ? "" : "s")} ({string.Join(", ", fallaron.Order())}).";
            return new TiendanubeAvisosAnotados(conAviso, problema);
        }

        /// <summary>
        /// Shared by every parallel loop here: at most five concurrent requests, all cancelled
        /// together through ct.
        /// </summary>
        private static ParallelOptions EnParalelo(CancellationToken ct) => new()
        {
            MaxDegreeOfParallelism = 5,
            CancellationToken = ct,
        };

        private static async Task<List<(long Id, string Evento, string Url)>> ListarAsync(TiendanubeApiTienda api, CancellationToken ct)
        {
            List<(long Id, string Evento, string Url)> lista = new();
            // A single request for up to 200 webhooks; no further pages are fetched.
            JsonNode? nodo = await api.LeerAsync("webhooks?per_page=200", ct);
            // Any response that is not a JSON array gives an empty list instead of an error.
            if (nodo is JsonArray arr)
            {
                foreach (JsonObject w in arr.OfType<JsonObject>())
                {
                    // Entries without a numeric id are skipped, because deleting needs the id.
                    if (long.TryParse(Texto(w["id"]), out long id))
                    {
                        // A missing event or URL becomes an empty string, so such entries cannot
                        // match a needed event.
                        lista.Add((id, Texto(w["event"]) ?? string.Empty, Texto(w["url"]) ?? string.Empty));
                    }
                }
            }
            return lista;
        }

        /// <summary>Lo que se guarda de un aviso mientras espera en la cola.</summary>
        private sealed class Aviso
        {
            /// <summary>
            /// The event name as received, for example "order/paid"; it decides the handling branch
            /// in AtenderAsync.
            /// </summary>
            public string Evento { get; set; } = string.Empty;
            /// <summary>
            /// The store id from the notice; AtenderAsync drops the notice if it differs from the
            /// connected store.
            /// </summary>
            public long Tienda { get; set; }
            /// <summary>
            /// The resource id as text; order handling goes ahead only when it parses as a long.
            /// </summary>
            public string? Id { get; set; }
            /// <summary>
            /// The number of failed attempts so far. It is saved in the .pend file, so the count
            /// carries over between attempts and restarts.
            /// </summary>
            public int Intentos { get; set; }
            /// <summary>
            /// Local time of arrival; the rest of this class does not read it back.
            /// </summary>
            public DateTime Llego { get; set; }
        }

        #region Encolado

        /// <summary>Recibe un aviso: primero lo guarda en la cola en disco y recién después lo atiende. Si el mismo aviso
        /// ya está esperando en la cola, no se vuelve a anotar.</summary>
        public void Recibir(string @alias, string evento, long tienda, string? id)
        {
            // Activity is recorded before the duplicate check, so even a notice that is dropped as
            // a repeat counts as received.
            _actividad.AnotarAviso(@alias);
            // The file name comes from the event and id, so the same notice always maps to the
            // same file. For example, order/paid for id 123 gives "order-paid~123.pend", and a
            // null id gives "~0".
            string archivo = Path.Combine(Carpeta(@alias), Seguro(evento) + "~" + Seguro(id ?? "0") + ".pend");
            lock (_lock)
            {
                // A .pend with the same name means this event for this resource is already
                // waiting; it will read the current state anyway, so nothing more is written. A
                // .proc with the same stem does not block a new .pend.
                if (File.Exists(archivo)) return;
                File.WriteAllText(archivo, JsonSerializer.Serialize(new Aviso { Evento = evento, Tienda = tienda, Id = id, Llego = DateTime.Now }, Json));
            }
            // Processing runs in the background, and the caller returns as soon as the file is on
            // disk. Rescatar then looks at this alias for stuck work.
            _ = Task.Run(() => ProcesarAsync(@alias, archivo));
            Rescatar(@alias);
        }

        /// <summary>Retoma los avisos <b>en curso</b> de la dirección que nunca terminaron: un <c>.proc</c> cuyo último
        /// cambio es de hace más de <see cref="Abandonado"/> y que no está en proceso vuelve a la cola. Lo reciente puede
        /// ser procesamiento en curso y no se toca.</summary>
        private void Rescatar(string @alias)
        {
            // Unlike Carpeta, this does not create the folder; a missing folder simply means
            // nothing to recover.
            string carpeta = Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(@alias));
            try
            {
                if (!Directory.Exists(carpeta)) return;
                foreach (string proc in Directory.GetFiles(carpeta, "*.proc"))
                {
                    // A cheap first check without the lock; both conditions are checked again
                    // under the lock before anything is moved.
                    if (_enProceso.ContainsKey(proc)) continue;
                    // Anything modified less than Abandonado (5 minutes) ago is left alone, even
                    // if no task currently owns it.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(proc) < Abandonado) continue;
                    string pend = Path.ChangeExtension(proc, ".pend");
                    lock (_lock)
                    {
                        // Between the first check and taking the lock, a ProcesarAsync may have
                        // claimed the file or finished and deleted it; either way it is skipped.
                        if (_enProceso.ContainsKey(proc) || !File.Exists(proc)) continue; // arrancó mientras tanto
                        // If a newer .pend for the same event and resource already exists, the
                        // stuck .proc is just deleted, because the pending copy will fetch fresh
                        // state. Otherwise the .proc is renamed back to .pend, keeping its saved
                        // attempt count.
                        if (File.Exists(pend)) File.Delete(proc); else File.Move(proc, pend);
                    }
                    MyLogger.logger.Warning("Tiendanube: se retomó el aviso abandonado {Archivo} de {Alias}", Path.GetFileName(proc), @alias);
                    // A fresh task is started for the restored file; it waits its turn on the
                    // alias semaphore like any other.
                    _ = Task.Run(() => ProcesarAsync(@alias, pend));
                }
            }
            catch (IOException excepcion)
            {
                // Only IOException is caught and logged; other exceptions reach the caller
                // (Recibir or EnCola).
                MyLogger.logger.Warning(excepcion, "Tiendanube: no se pudieron revisar los avisos abandonados de {Alias}", @alias);
            }
        }

        /// <summary>Devuelve a la cola los avisos que quedaron en curso y procesa todos los pendientes.</summary>
        public void Retomar()
        {
            // Unlike Rescatar, this turns every .proc back into .pend without checking age or
            // _enProceso.
            if (!Directory.Exists(_raiz)) return;
            foreach (string carpeta in Directory.GetDirectories(_raiz))
            {
                // The folder name (the NombreSeguro form) is used as the alias for processing, and
                // also for the connection lookup in AtenderAsync.
                string @alias = Path.GetFileName(carpeta);
                foreach (string proc in Directory.GetFiles(carpeta, "*.proc"))
                {
                    string pend = Path.ChangeExtension(proc, ".pend");
                    // As in Rescatar, an existing .pend takes precedence and the .proc is dropped.
                    if (File.Exists(pend)) File.Delete(proc); else File.Move(proc, pend);
                }
                // One task per pending file; they queue on the alias semaphore, so processing is
                // still one at a time per alias.
                foreach (string pend in Directory.GetFiles(carpeta, "*.pend")) _ = Task.Run(() => ProcesarAsync(@alias, pend));
            }
        }
        #endregion

        #region Atención

        /// <summary>Atiende un aviso de la cola, de a uno por dirección: lo pasa a en curso (<c>.proc</c>), lo atiende y lo
        /// borra. Si Tiendanube no respondió, vuelve a la cola con <see cref="Reintentar"/>.</summary>
        private async Task ProcesarAsync(string @alias, string archivo)
        {
            // Notices for the same alias run strictly one after another; different aliases can run
            // in parallel.
            SemaphoreSlim turno = _turnos.GetOrAdd(@alias, _ => new SemaphoreSlim(1, 1));
            // Waiting happens before the try, and every path through the try, including the early
            // return, releases the slot in finally.
            await turno.WaitAsync();
            string proc = Path.ChangeExtension(archivo, ".proc");
            Aviso? aviso = null;
            try
            {
                lock (_lock)
                {
                    // The file may already be gone (handled by another task, or dropped) or
                    // already claimed; then this task exits without doing anything.
                    if (_enProceso.ContainsKey(proc) || !File.Exists(archivo)) return;
                    // The claim is a rename to .proc, with overwrite, so a leftover .proc with the
                    // same name is replaced. Recording it in _enProceso in the same locked step
                    // keeps Rescatar from taking it back.
                    File.Move(archivo, proc, true);
                    _enProceso[proc] = true;
                }
                // If deserialization gives null (a file containing JSON null), no handling happens
                // and the file is just deleted.
                aviso = JsonSerializer.Deserialize<Aviso>(File.ReadAllText(proc), Json);
                if (aviso is not null) await AtenderAsync(@alias, aviso);
                TryBorrar(proc);
            }
            catch (Exception excepcion) when (aviso is not null && excepcion is HttpRequestException or TaskCanceledException or TiendanubeApiException { Definitivo: false })
            {
                Reintentar(@alias, archivo, proc, aviso, excepcion);
            }
            catch (Exception excepcion)
            {
                // Any other failure is logged and the file deleted, so the notice is lost instead
                // of retried.
                MyLogger.logger.Error(excepcion, "Tiendanube: no se pudo atender el aviso {Archivo} de {Alias}", Path.GetFileName(archivo), @alias);
                TryBorrar(proc);
            }
            finally
            {
                // The ownership mark is removed only after the file has been deleted or rewritten,
                // so Rescatar never sees an unowned .proc mid-step.
                _enProceso.TryRemove(proc, out _);
                turno.Release();
            }
        }

        /// <summary>Anota un intento fallido. Agotados los intentos, el aviso se descarta; si no, vuelve a la cola y se
        /// reintenta después de la espera que le toca.</summary>
        private void Reintentar(string @alias, string archivo, string proc, Aviso aviso, Exception excepcion)
        {
            // With five delays, failures 1 to 5 wait Esperas[0] to Esperas[4]; the sixth failure
            // makes Intentos 6 > 5, and the notice is given up.
            aviso.Intentos++;
            bool agotado = aviso.Intentos > Esperas.Length;
            // Each failure leaves a history entry: "EnProceso" with the wait shown while retries
            // remain, "Error" once retries run out. For example, the third failure shows "10 min".
            _actividad.Registrar(@alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Entrada,
                Resultado = agotado ? TiendanubeResultado.Error : TiendanubeResultado.EnProceso,
                Evento = aviso.Evento,
                Recurso = aviso.Id,
                Que = QueDe(aviso.Evento, aviso.Id),
                Detalle = agotado
                    ? "Tiendanube no respondió después de varios intentos."
                    : $"Tiendanube no respondió. Se vuelve a intentar solo en {Texto(Esperas[aviso.Intentos - 1])}.",
                QueHacer = agotado
                    ? "Se vuelve a leer con el próximo cambio del mismo recurso en la tienda."
                    : null,
            });
            if (agotado)
            {
                MyLogger.logger.Warning(excepcion, "Tiendanube: el aviso {Evento} {Id} de {Alias} se dejó de reintentar", aviso.Evento, aviso.Id, @alias);
                // Giving up only deletes the claimed file; nothing else is scheduled for this
                // notice.
                TryBorrar(proc);
                return;
            }
            // Si el mismo aviso llegó de nuevo mientras se procesaba, prevalece el recibido: vuelve a buscar el estado
            // actual cuando se atiende, así que no hace falta un segundo archivo.
            lock (_lock)
            {
                // A newer copy already waiting takes over, so no delayed retry is scheduled here.
                // The new copy starts at its own attempt count.
                if (File.Exists(archivo)) { TryBorrar(proc); return; }
                // The .pend with the increased count is written before the .proc is deleted. If
                // the process stops between the two, the existing .pend makes Rescatar or Retomar
                // drop the .proc.
                File.WriteAllText(archivo, JsonSerializer.Serialize(aviso, Json));
                TryBorrar(proc);
            }
            TimeSpan espera = Esperas[aviso.Intentos - 1];
            // The wait lives only in memory: after a restart, Retomar processes the file at once.
            // If the same notice arrives during the wait, Recibir skips writing but its own task
            // handles this file early, and this delayed task later finds nothing and returns.
            _ = Task.Run(async () => { await Task.Delay(espera); await ProcesarAsync(@alias, archivo); });
        }

        /// <summary>Atiende un aviso: la desinstalación, la suspensión y la reanudación de la aplicación, los pedidos (que
        /// se graban en el ERP), el dominio y los depósitos de la tienda, y lo anota en el historial.</summary>
        private async Task AtenderAsync(string @alias, Aviso aviso)
        {
            // Without a stored connection the notice is dropped silently, and ProcesarAsync
            // deletes its file.
            TiendanubeConexion? conexion = await _conexiones.LeerAsync(@alias, default);
            if (conexion is null) return;
            // Notices from a store other than the connected one are logged and dropped, not
            // retried.
            if (conexion.TiendaId != aviso.Tienda)
            {
                MyLogger.logger.Warning($"Tiendanube: llegó a {@alias} un aviso {aviso.Evento} de la tienda {aviso.Tienda}, que no es la conectada ({conexion.TiendaId}). Se descartó.");
                return;
            }

            // Start time for the Ms field of the final history entry.
            DateTime inicio = DateTime.UtcNow;
            if (aviso.Evento == "app/uninstalled")
            {
                // Uninstalling deletes the stored connection; the entry is a system entry, and the
                // usual incoming history entry is skipped.
                await _conexiones.BorrarAsync(@alias, default);
                _actividad.Registrar(@alias, Sistema(TiendanubeResultado.Atencion, "Tienda desconectada",
                    $"Se desinstaló la aplicación de Sabio en {conexion.Tienda.Nombre}: la tienda y el ERP ya no están conectados.",
                    "Si fue sin querer, conectala de nuevo desde Ajustes.", aviso.Evento));
                _actividad.AvisarEstado(@alias);
                return;
            }
            if (aviso.Evento is "app/suspended" or "app/resumed")
            {
                // Suspension and resumption only flip the saved flag and record a system entry;
                // nothing is read from the store.
                conexion.Suspendida = aviso.Evento == "app/suspended";
                await _conexiones.GuardarAsync(@alias, conexion, default);
                _actividad.Registrar(@alias, conexion.Suspendida
                    ? Sistema(TiendanubeResultado.Atencion, "Tienda suspendida", "Tiendanube suspendió el acceso a la tienda hasta que se pague su plan.",
                        "Revisá el plan en el panel de Tiendanube: al pagarlo se reanuda solo.", aviso.Evento)
                    : Sistema(TiendanubeResultado.Ok, "Tienda reanudada", "Tiendanube volvió a dar acceso a la tienda.", null, aviso.Evento));
                _actividad.AvisarEstado(@alias);
                return;
            }

            TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
            // Order handling needs a numeric id; an "order/" event without one is only described,
            // with DescribirAsync fetching the order itself.
            bool esPedido = aviso.Evento.StartsWith("order/", StringComparison.Ordinal) && long.TryParse(aviso.Id, out _);
            if (esPedido) TiendanubeMemo.Olvidar(@alias);
            // The full order is read once and shared with DescribirAsync and PedidoAsync; a
            // response that is not a JSON object counts as missing.
            JsonObject? orden = esPedido ? await api.LeerAsync("orders/" + aviso.Id, default) as JsonObject : null;
            (string que, string? detalle, bool sinAccion) = await DescribirAsync(@alias, conexion, api, aviso, orden);
            if (esPedido && orden is not null)
            {
                // ERP work happens before the duplicate and self-made checks below, so those
                // checks only hide the history entry, not the ERP update.
                await PedidoAsync(@alias, conexion, api, aviso.Evento, long.Parse(aviso.Id!, CultureInfo.InvariantCulture), orden);
            }

            // The key uses only the resource kind and id, so order/paid and order/updated for the
            // same order share a key. For example, order/paid at t and order/updated at t+10 s
            // hides the second entry; at t+25 s it would be recorded.
            string clave = $"{@alias}|{aviso.Evento.Split('/')[0]}|{aviso.Id}";
            DateTime ahora = DateTime.UtcNow;
            bool pegado = aviso.Evento.EndsWith("/updated", StringComparison.Ordinal)
                && _anotados.TryGetValue(clave, out DateTime anterior) && ahora - anterior < Pegados;
            // The time is refreshed on every event, so a steady run of updates less than 20 s
            // apart keeps hiding entries.
            Recordar(clave, ahora);
            // A hidden duplicate or a change made by Sabio itself also skips the domain refresh
            // and the location-rule update below, not just the history entry.
            if (pegado | sinAccion) return;

            if (aviso.Evento == "domain/updated" && await api.LeerAsync("store", default) is JsonObject tienda)
            {
                // The stored store URL changes only when the store returns a value; otherwise the
                // old one stays.
                conexion.Tienda.Url = Texto(tienda["url_with_protocol"]) ?? conexion.Tienda.Url;
                await _conexiones.GuardarAsync(@alias, conexion, default);
                _actividad.AvisarEstado(@alias);
            }

            string? queHacer = null;
            // Any location event rechecks the stock rules. An automatic change is added to the
            // detail, and a pending choice turns the entry into "Atencion".
            if (aviso.Evento.StartsWith("location/", StringComparison.Ordinal))
            {
                (string? cambio, string? pendiente) = await UbicacionesAlDiaAsync(@alias, api);
                detalle = cambio is null ? detalle : $"{detalle}. {cambio}";
                queHacer = pendiente;
            }

            _actividad.Registrar(@alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Entrada,
                Resultado = queHacer is not null ? TiendanubeResultado.Atencion : TiendanubeResultado.Ok,
                Que = que,
                Detalle = detalle,
                QueHacer = queHacer,
                Evento = aviso.Evento,
                Recurso = aviso.Id,
                Ms = (int)(DateTime.UtcNow - inicio).TotalMilliseconds,
            });
        }

        /// <summary>Pone al día los depósitos de las reglas con los centros de distribución de la tienda. Devuelve qué se
        /// cambió solo y qué queda por elegir a mano.</summary>
        private async Task<(string? Cambio, string? QueHacer)> UbicacionesAlDiaAsync(string @alias, TiendanubeApiTienda api)
        {
            // With no location rules set up, there is nothing to keep in sync.
            TiendanubeReglasDTO reglas = await _conexiones.LeerReglasAsync(@alias, default);
            if (reglas.Ubicaciones.Count == 0) return (null, null);
            List<TiendanubeOpcionDTO> centros = await TiendanubeAjustesService.UbicacionesAsync(api, CancellationToken.None);
            string? cambio = null;
            // The store no longer has any distribution centers while some rules point to one: all
            // rules collapse into a single rule without an id (the store itself), keeping the
            // first rule's deposits and reserve.
            if (centros.Count == 0 && reglas.Ubicaciones.Any(u => u.Id != null))
            {
                TiendanubeUbicacionReglaDTO primera = reglas.Ubicaciones[0];
                reglas.Ubicaciones = new List<TiendanubeUbicacionReglaDTO>(1)
                {
                    new TiendanubeUbicacionReglaDTO { Nombre = "Tienda", Depositos = primera.Depositos, Resguardo = primera.Resguardo },
                };
                cambio = "La tienda ya no tiene centros de distribución: el stock va a la tienda";
            }
            else if (centros.Count == 1 && reglas.Ubicaciones.Count == 1 && reglas.Ubicaciones[0] is { Id: null } unica)
            {
                unica.Id = centros[0].Clave;
                unica.Nombre = centros[0].Texto;
                cambio = $"El stock que iba a la tienda va ahora a «{centros[0].Texto}», con los mismos depósitos y resguardo";
            }
            else
            {
                // Rules whose center is gone are removed only when some, but not all, are gone.
                // For example, rules A and B with only A left removes B, while a single rule A
                // with only C left removes nothing.
                List<TiendanubeUbicacionReglaDTO> sobran = reglas.Ubicaciones.Where(u => u.Id != null && centros.All(c => c.Clave != u.Id)).ToList();
                if (sobran.Count > 0 && sobran.Count < reglas.Ubicaciones.Count)
                {
                    reglas.Ubicaciones.RemoveAll(sobran.Contains);
                    cambio = $"Se dejó de mandar stock a {string.Join(", ", sobran.Select(b => $"«{b.Nombre}»"))}, que ya no está en la tienda";
                }
            }

            if (cambio is not null)
            {
                // After an automatic change the rules are saved, this alias's references are
                // cleared and all stock output is queued again, so the store gets quantities under
                // the new mapping.
                await _conexiones.GuardarReglasAsync(@alias, reglas, default);
                _referencias.Borrar(@alias);
                _salida.EncolarTodo(@alias);
            }

            // Centers with no rule are listed for the user. If a store-level rule without an id is
            // still there, the message says the store has several centers; otherwise it names the
            // centers that get no stock.
            List<string> sinDepositos = centros.Where(c => reglas.Ubicaciones.All(u => u.Id != c.Clave)).Select(c => $"«{c.Texto}»").ToList();
            return (cambio, sinDepositos.Count == 0
                ? null
                : reglas.Ubicaciones.Any(u => u.Id == null)
                    ? $"La tienda tiene varios centros de distribución: en Ajustes › Depósitos elegí qué depósitos del ERP van a cada uno ({string.Join(", ", sinDepositos)})."
                    : $"En Ajustes › Depósitos elegí qué depósitos del ERP van a {string.Join(", ", sinDepositos)}: hasta entonces no recibe stock del ERP.");
        }

        /// <summary>Lleva un aviso de pedido al ERP: reserva, importación, anulación, nota de crédito, ajuste y factura,
        /// según las reglas de la tienda.</summary>
        private async Task PedidoAsync(string @alias, TiendanubeConexion conexion, TiendanubeApiTienda api, string evento, long id, JsonObject orden)
        {
            // The part after the slash; packed, fulfilled, pending and voided never reach the ERP.
            string accion = evento.Split('/')[1];
            if (accion is not ("created" or "paid" or "cancelled" or "edited" or "updated")) return;
            TiendanubeReglasDTO reglas = await _conexiones.LeerReglasAsync(@alias, default);
            if (!reglas.Activa) return;
            TiendanubePedidoErp? pedido = _pedidos.Leer(@alias, id);
            // An order not yet recorded in the ERP (missing, or Numint of 0 or less) is skipped
            // when TiendanubePedidosErp.EsAnterior says so for these rules, this connection and
            // this order.
            if ((pedido is null || pedido.Numint <= 0) && TiendanubePedidosErp.EsAnterior(reglas, conexion, orden)) return;

            // Both values come from the order as read now, not from the event name, so a "paid"
            // event for an order that is now cancelled takes the cancellation path.
            bool cancelada = Texto(orden["status"]) == "cancelled";
            string? pago = Texto(orden["payment_status"]);
            // Ya grabado en el ERP: un alta repetida, un pago ya facturado o un cambio que no es un reembolso no traen nada nuevo.
            if (!cancelada && pedido is not null && pedido.Numint > 0 && pedido.Estado != TiendanubePedidoEnErp.Anulado
                && (accion == "created"
                    || accion == "paid" && pedido.FacturaAsiento > 0 && (pedido.FacturaContado || pedido.ReciboAsiento > 0 || pedido.NotaCreditoAsiento > 0)
                    || accion == "updated" && pago is not ("refunded" or "partially_refunded")))
            {
                return;
            }

            // Shipping data is completed for every action except updates, and only while the order
            // is not cancelled.
            if (!cancelada && accion != "updated")
            {
                await TiendanubeEnvio.CompletarAsync(api, orden, default);
            }

            // Without a qualified user nothing is written to the ERP, and the failure is recorded
            // as an error entry.
            TiendanubeOperador.Usuario? usuario = await _operador.UsuarioAsync(@alias, conexion, CancellationToken.None);
            if (usuario is null)
            {
                _actividad.Registrar(@alias, Sistema(TiendanubeResultado.Error, "Pedidos", "No hay un usuario supervisor habilitado para grabar los pedidos de la tienda.",
                    "Habilitá un usuario supervisor (o reconectá la tienda con un usuario habilitado).", evento));
                return;
            }

            // The work runs under that user's identity, with services resolved from the scope the
            // operator provides rather than from this class.
            await _operador.ComoAsync<bool>(@alias, usuario, async servicios =>
            {
                TiendanubePedidosErp erp = servicios.GetRequiredService<TiendanubePedidosErp>();
                int numero = TiendanubeMapa.Entero(orden["number"]).GetValueOrDefault();
                // The reservation is recorded for every action that gets this far, including
                // updates and cancellations, before any of the branches below.
                await erp.AnotarReservaAsync(@alias, orden, default);
                TiendanubeFacturacion facturacion = servicios.GetRequiredService<TiendanubeFacturacion>();
                // The ERP record is read again inside the scope, after the reservation. An order
                // counts as invoiced only with an invoice entry and no credit note.
                TiendanubePedidoErp? grabado = servicios.GetRequiredService<TiendanubePedidosMapa>().Leer(@alias, id);
                bool facturado = grabado is not null && grabado.FacturaAsiento > 0 && grabado.NotaCreditoAsiento == 0;

                if (accion == "updated")
                {
                    // An update only changes the ERP for a full or partial refund of an invoiced
                    // order that is not cancelled; every other update ends here.
                    if (facturado && Texto(orden["status"]) != "cancelled" && Texto(orden["payment_status"]) is "refunded" or "partially_refunded")
                    {
                        await AjustarAsync(facturacion, @alias, conexion, reglas, id, numero, "reembolso");
                    }
                    return true;
                }

                // Checking the status as well catches any later event for an order that is now
                // cancelled.
                if (accion == "cancelled" || Texto(orden["status"]) == "cancelled")
                {
                    // A credit note is made only for invoiced orders, and only when the rules ask
                    // for it. Otherwise the ERP order is cancelled, even if it was invoiced.
                    if (facturado && reglas.NotaCreditoAlCancelar)
                    {
                        // A non-null result is the reason the credit note failed; it is recorded
                        // for manual follow-up, not retried.
                        string? problema = await facturacion.AnularConNotaDeCreditoAsync(@alias, id, reglas, conexion, default);
                        if (problema is not null)
                        {
                            _actividad.Registrar(@alias, DelPedido(id, $"Pedido #{numero} cancelado", "No se pudo hacer la nota de crédito: " + problema,
                                "Hacela desde Pedidos cuando esté resuelto."));
                        }
                    }
                    else
                    {
                        await erp.AnularAsync(@alias, id, numero, default, false);
                    }
                    return true;
                }

                if (accion == "edited")
                {
                    // An edit to an invoiced order only adjusts the invoice. An edit to an order
                    // not yet invoiced rebuilds the ERP order and then goes on to the import
                    // below.
                    if (facturado)
                    {
                        await AjustarAsync(facturacion, @alias, conexion, reglas, id, numero, "edición");
                        return true;
                    }
                    await erp.RehacerAsync(@alias, id, numero, default);
                }

                bool pagado = Texto(orden["payment_status"]) == "paid";
                // With "only paid orders" set, an unpaid order is not imported.
                if (reglas.PedidosSoloPagados && !pagado) return true;
                await erp.ImportarAsync(@alias, reglas, orden, usuario.Numero, default);
                // Invoicing happens only on payment when the rules ask for it; a non-null result
                // is the failure reason and is recorded as an error entry.
                if (pagado && reglas.FacturarAlPagar && await facturacion.FacturarAsync(@alias, conexion, reglas, id, default) is { } problemaFactura)
                {
                    _actividad.Registrar(@alias, DelPedido(id, $"Pedido #{numero}", "No se pudo facturar solo: " + problemaFactura,
                        "Facturalo desde Pedidos cuando esté resuelto."));
                }
                return true;
            }, CancellationToken.None);
        }

        /// <summary>Ajusta la factura de un pedido que cambió después de facturarse; si no se pudo, lo anota.</summary>
        private async Task AjustarAsync(TiendanubeFacturacion facturacion, string @alias, TiendanubeConexion conexion, TiendanubeReglasDTO reglas, long id, int numero, string motivo)
        {
            // A non-null result means the adjustment failed; it becomes an error entry that asks
            // for the credit note or the difference invoice to be done by hand.
            string? problema = await facturacion.AjustarFacturaAsync(@alias, conexion, reglas, id, motivo, false, default);
            if (problema is not null)
            {
                _actividad.Registrar(@alias, DelPedido(id, $"Pedido #{numero}: {motivo} después de facturar", "No se pudo ajustar la factura: " + problema,
                    "Hacé la nota de crédito o la factura de la diferencia a mano, o avisá a soporte."));
            }
        }

        /// <summary>Describe un aviso para el historial: qué recurso fue, qué cambió y si el cambio lo hizo Sabio mismo
        /// (entonces no se anota).</summary>
        private async Task<(string Que, string? Detalle, bool SinAccion)> DescribirAsync(string @alias, TiendanubeConexion conexion, TiendanubeApiTienda api, Aviso aviso, JsonObject? orden = null)
        {
            // Splits into at most two parts, so an event without a slash leaves the action empty.
            string[] partes = aviso.Evento.Split('/', 2);
            string accion = partes.Length > 1 ? partes[1] : string.Empty;
            // The id is escaped before going into request paths; a null id becomes empty.
            string id = Uri.EscapeDataString(aviso.Id ?? string.Empty);
            switch (partes[0])
            {
                case "order":
                    // The full order from AtenderAsync is reused when given; otherwise a small
                    // field set is fetched. A null result means the order is gone and is shown as
                    // such.
                    JsonNode? nodo = orden ?? await api.LeerAsync($"orders/{id}?fields=number,contact_name,customer,total,currency", CancellationToken.None);
                    string etiqueta = Texto(nodo?["number"]) is { } numero ? $"Pedido #{numero}" : $"Pedido {aviso.Id}";
                    string? quien = Texto(nodo?["contact_name"]) ?? Texto(nodo?["customer"]?["name"]);
                    string? plata = Importe(Texto(nodo?["total"]), Texto(nodo?["currency"]));
                    // Only the non-blank parts (buyer and amount) are joined with " · "; with
                    // neither, only the action text is shown.
                    string ficha = string.Join(" · ", new[] { quien, plata }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    string que = accion switch
                    {
                        "created" => "Entró",
                        "paid" => "Pago acreditado",
                        "packed" => "Empaquetado",
                        "fulfilled" => "Enviado",
                        "cancelled" => "Cancelado",
                        "edited" => "Se editó",
                        "pending" => "Esperando el pago",
                        "voided" => "Se anuló el pago",
                        _ => "Cambió",
                    };
                    // Only packing, shipping and general updates are checked against the shipping
                    // changes marked as Sabio's own with the "envio:" key.
                    bool tocada = accion is "packed" or "fulfilled" or "updated" && _mapa.EsPropio(@alias, $"envio:{aviso.Id}");
                    return (etiqueta, nodo is null ? $"{que} (ya no está en la tienda)" : (ficha.Length > 0 ? $"{que}: {ficha}" : que), tocada);
                case "product":
                    // A non-numeric product id gets a generic entry and no map update.
                    if (!long.TryParse(aviso.Id, out long rid)) return ($"Producto {aviso.Id}", "Aviso de la tienda", false);
                    if (accion == "deleted")
                    {
                        // Deletion removes the product from the local map.
                        await _mapa.QuitarAsync(@alias, rid, CancellationToken.None);
                        return ($"Producto {aviso.Id}", "Se borró en la tienda", false);
                    }
                    // The entry before rereading is kept, so it can be compared with the entry
                    // after rereading.
                    TiendanubeProductoMapa? productoAntes = _mapa.Leer(@alias).Productos.GetValueOrDefault(rid);
                    TiendanubeProductoMapa? producto = await _mapa.ReleerProductoAsync(@alias, conexion, rid, CancellationToken.None);
                    // The change counts as Sabio's own if the reread product equals the earlier
                    // entry, or if the product or any variant SKU is marked as its own.
                    bool tocado = producto is not null
                        && (productoAntes is not null && TiendanubeMapa.Igual(productoAntes, producto)
                            || _mapa.EsPropio(@alias, $"producto:{rid}")
                            || producto.Variantes.Any(v => TiendanubeMapa.Clave(v.Sku) is { } clave && _mapa.EsPropio(@alias, "sku:" + clave)));
                    List<TiendanubeVarianteMapa>? variantes = producto?.Variantes;
                    TiendanubeVarianteMapa? variante = variantes is { Count: 1 } ? variantes[0] : null;
                    // With one variant or none, the detail shows the SKU and price; with several,
                    // only how many there are.
                    string referencia = variantes is null or { Count: <= 1 }
                        ? string.Join(" · ", new[] { variante?.Sku, Importe(variante?.Precio?.ToString(CultureInfo.InvariantCulture), null) }.Where(x => !string.IsNullOrWhiteSpace(x)))
                        : $"{variantes.Count} variantes";
                    return (producto is not null ? $"Producto «{producto.Nombre}»" : $"Producto {aviso.Id}",
                        $"{(accion == "created" ? "Se creó en la tienda" : "Cambió en la tienda")}{(referencia.Length > 0 ? $": {referencia}" : "")}", tocado);
                case "category":
                    // A failed parse leaves cid at 0, and both lookups then use that key.
                    long.TryParse(aviso.Id, out long cid);
                    TiendanubeCategoriaMapa? antes = _mapa.Leer(@alias).Categorias.GetValueOrDefault(cid);
                    // Categories are reread before the deletion check, so a deletion also
                    // refreshes the map.
                    await _mapa.ReleerCategoriasAsync(@alias, conexion, CancellationToken.None);
                    if (accion == "deleted") return ($"Categoría {aviso.Id}", "Se borró en la tienda", false);
                    TiendanubeCategoriaMapa? despues = _mapa.Leer(@alias).Categorias.GetValueOrDefault(cid);
                    // The change counts as Sabio's own when the before and after entries compare
                    // equal with ==, or when a change is marked for the same parent and normalized
                    // name.
                    return (despues is not null ? $"Categoría «{despues.Nombre}»" : $"Categoría {aviso.Id}", accion == "created"
                        ? "Se creó en la tienda" : "Cambió en la tienda", despues is not null && (antes == despues || _mapa.EsPropio(@alias, $"categoria:{despues.Padre}:{QuataTia.DTOs.Articulos.AtributoEtiquetas.Normalizar(despues.Nombre)}")));
                case "customer":
                    if (accion == "deleted") return ($"Cliente {aviso.Id}", "Se borró en la tienda", false);
                    // Ficha mínima: nombre y correo para reconocer cuál fue.
                    JsonNode? cliente = await api.LeerAsync($"customers/{id}?fields=name,email", CancellationToken.None);
                    string? correo = Texto(cliente?["email"]), quienCliente = Texto(cliente?["name"]);
                    return ($"{(quienCliente is { Length: > 0 } ? $"Cliente {quienCliente}" : $"Cliente {aviso.Id}")}", $"{(accion == "created" ? "Se registró en la tienda" : "Cambió sus datos en la tienda")}{(string.IsNullOrWhiteSpace(correo) ? "" : $": {correo}")}", false);
                case "location":
                    if (accion == "deleted") return ($"Depósito {aviso.Id}", "Se borró en la tienda", false);
                    JsonNode? deposito = await api.LeerAsync($"locations/{id}", CancellationToken.None);
                    // Nombre picks the Spanish text when the name is a translation object.
                    string? nombre = Nombre(deposito?["name"]);
                    return (nombre is not null ? $"Depósito «{nombre}»" : $"Depósito {aviso.Id}",
                        accion == "created" ? "Se creó en la tienda" : "Cambió en la tienda", false);
                case "domain":
                    return ("Dominio de la tienda", "Cambió el dominio de la tienda", false);
                default:
                    return (QueDe(aviso.Evento, aviso.Id), "Aviso de la tienda", false);
            }
        }

        /// <summary>Recuerda cuándo llegó el último aviso de un recurso. Pasadas las 2000 claves, olvida las que ya no
        /// están pegadas.</summary>
        private void Recordar(string clave, DateTime cuando)
        {
            // The newest time always replaces the older one for the key.
            _anotados[clave] = cuando;
            // Cleanup runs only above 2000 keys, and removes just the entries more than 20 s older
            // than the current notice. If every entry is recent, the dictionary stays above 2000.
            if (_anotados.Count > 2000)
            {
                foreach (string vieja in _anotados.Where(x => cuando - x.Value > Pegados).Select(x => x.Key).ToList())
                {
                    _anotados.TryRemove(vieja, out _);
                }
            }
        }
        #endregion

        /// <summary>
        /// Order failures in the ERP are recorded as errors under the event "order/factura", with
        /// the order id as the resource.
        /// </summary>
        private static TiendanubeActividadDTO DelPedido(long id, string que, string detalle, string queHacer) => new()
        {
            Sentido = TiendanubeSentido.Entrada,
            Resultado = TiendanubeResultado.Error,
            Que = que,
            Detalle = detalle,
            QueHacer = queHacer,
            Evento = "order/factura",
            Recurso = id.ToString(CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// System entries (connection and app state) are internal and carry no resource id.
        /// </summary>
        private static TiendanubeActividadDTO Sistema(TiendanubeResultado resultado, string que, string detalle, string? queHacer, string evento) => new()
        {
            Sentido = TiendanubeSentido.Interno,
            Resultado = resultado,
            Que = que,
            Detalle = detalle,
            QueHacer = queHacer,
            Evento = evento,
        };

        /// <summary>
        /// Builds a readable label from the event's first part and the id; unknown kinds show the
        /// whole event name.
        /// </summary>
        private static string QueDe(string evento, string? id) => evento.Split('/')[0] switch
        {
            "order" => "Pedido " + id,
            "product" => "Producto " + id,
            "category" => "Categoría " + id,
            "customer" => "Cliente " + id,
            "location" => "Depósito " + id,
            _ => evento,
        };

        /// <summary>El nombre de un recurso: en castellano si lo hay, si no el primero que tenga texto.</summary>
        internal static string? Nombre(JsonNode? nodo) => nodo is JsonObject traducciones
            ? (Texto(traducciones["es"]) is { Length: > 0 } es ? es : traducciones.Select(x => Texto(x.Value)).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)))
            : Texto(nodo);

        /// <summary>
        /// All JSON text reads go through TiendanubeApp.Texto, so missing and non-text values are
        /// handled the same way throughout this class.
        /// </summary>
        private static string? Texto(JsonNode? nodo) => TiendanubeApp.Texto(nodo);

        private static string? Importe(string? valor, string? moneda)
        {
            // Amounts are parsed as invariant text, as the store sends them; anything that doesn't
            // parse gives null, and the amount is then left out.
            if (!decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal monto)) return null;
            // Whole amounts have no decimals, others keep two, with es-AR separators: "1234.5"
            // becomes "1.234,50".
            string texto = monto.ToString(monto % 1 == 0 ? "#,0" : "#,0.00", Ar);
            // Pesos, or a missing currency, get "$"; other currencies get their code, for example
            // "USD 1.234,50".
            return !string.IsNullOrEmpty(moneda) && moneda != "ARS" ? $"{moneda} {texto}" : $"$ {texto}";
        }

        /// <summary>
        /// Shows the largest whole unit and truncates: 30 s gives "30 s", 2 minutes gives "2 min",
        /// 90 s would give "1 min".
        /// </summary>
        private static string Texto(TimeSpan espera) => espera.TotalMinutes < 1
            ? $"{(int)espera.TotalSeconds} s"
            : espera.TotalHours < 1 ? $"{(int)espera.TotalMinutes} min" : $"{(int)espera.TotalHours} h";

        private string Carpeta(string @alias)
        {
            string carpeta = Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(@alias));
            // Creates the alias folder if needed; only Recibir uses this, the other readers just
            // check that the folder exists.
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        private static string Seguro(string texto)
        {
            // The slash becomes '-', then any character not valid in a file name becomes '_', so
            // "order/paid" gives "order-paid".
            string seguro = texto.Trim().Replace('/', '-');
            foreach (char invalido in Path.GetInvalidFileNameChars())
            {
                seguro = seguro.Replace(invalido, '_');
            }
            // Names are cut to 80 characters, so two long ids that share their first 80 characters
            // map to the same file.
            return seguro.Length <= 80 ? seguro : seguro.Substring(0, 80);
        }

        private static void TryBorrar(string archivo)
        {
            try
            {
                // Deleting a file that is already gone does not throw; any IOException is ignored,
                // so cleanup never interrupts the caller.
                File.Delete(archivo);
            }
            catch (IOException)
            {
            }
        }
    }
}
