using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.DependencyInjection;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Actualiza la tienda del cliente a medida que cambian acá los artículos: cuando se
    /// guarda uno, cuando se mueve stock, cuando entra un pedido. Cada tienda conectada tiene
    /// un buzón en disco, Sabio escribe los códigos que cambiaron, y un trabajador del proceso
    /// manda lotes a la API de Tiendanube despacio, dentro de los límites.
    /// </summary>
    public sealed class TiendanubeSalida
    {
        /// <summary>
        /// Espera para juntar cambios seguidos en un lote. Un guardado son varios; uno suelto
        /// forma lote de uno.
        /// </summary>
        public static readonly TimeSpan Ventana = TimeSpan.FromSeconds(2);

        /// <summary>Si la tienda no acepta, no se la martilla: se espera entre intentos.</summary>
        private static readonly TimeSpan[] Esperas = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30)];

        private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "salida");
        private readonly object _lock = new();
        /// <summary>
        /// Holds a name only while its worker runs; Despertar uses TryAdd on it so each store has
        /// at most one worker.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _trabajando = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consecutive failed batches per store; reset on the first full success and used to pick
        /// the wait.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _fallas = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are alias plus the round-trip time string, so the same hour set twice for one store
        /// is scheduled once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _programadas = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> _todoTomado = new(StringComparer.OrdinalIgnoreCase);

        public TiendanubeSalida(IServiceScopeFactory scopes)
        {
            _scopes = scopes;
        }

        /// <summary>
        /// Programa una pasada completa de la tienda para más adelante, dentro de los próximos
        /// 30 días. Una hora que ya pasó no se programa.
        /// </summary>
        public void ProgramarTodo(string alias, DateTime cuando)
        {
            var espera = cuando - DateTime.Now;
            // The 30-day cap also keeps the delay within what Task.Delay accepts; a time already
            // past is dropped, not run now.
            if (espera <= TimeSpan.Zero || espera > TimeSpan.FromDays(30)) return;

            // El horario se cambia seguido: si se vuelve a programar una hora que ya está,
            // no se duplica, y si queda pendiente se manda una sola vez.
            if (!_programadas.TryAdd($"{alias}|{cuando:O}", true)) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(espera);
                    // Removed before queuing, so the same hour can be scheduled again once it has
                    // fired.
                    _programadas.TryRemove($"{alias}|{cuando:O}", out _);
                    EncolarTodo(alias);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Tiendanube: no se pudo encolar la pasada programada de {Alias}", alias);
                }
            });
        }

        /// <summary>Anota artículos que cambiaron y despierta al trabajador de la tienda.</summary>
        public void Encolar(string alias, IEnumerable<string> codigos)
        {
            Anotar(alias, "pend", codigos);
        }

        /// <summary>
        /// Push completo: vuelve a mandar todos los artículos y el catálogo que le corresponde
        /// a la tienda según sus premisas. Es para cuando cambiaron las premisas o el catálogo
        /// de la tienda y todo tiene que volver a decidirse contra las reglas nuevas.
        /// </summary>
        public void EncolarTodo(string alias)
        {
            Marcar(alias, "todo");
        }

        /// <summary>
        /// Pasada de stock y precio: actualiza el inventario y el precio de los artículos que
        /// la tienda ya tiene.
        /// </summary>
        public void EncolarStock(string alias)
        {
            Marcar(alias, "stock");
        }

        /// <summary>
        /// Pedido urgente: la tienda pidió stock y el cliente está esperando. No espera a que
        /// se junten cambios para mandar.
        /// </summary>
        public void Pedir(string alias, IEnumerable<string> codigos, string? que = null)
        {
            Anotar(alias, ColaDePedidos(que), codigos);
        }

        /// <summary>Stock y precio piden cola aparte: un lote no mezcla las dos cosas.</summary>
        private static string ColaDePedidos(string? que) => que?.Trim().ToLowerInvariant() switch
        {
            "stock" => "pedis",
            "precio" => "pedip",
            _ => "pedi",
        };

        /// <summary>
        /// Recorre la tienda entera para dejarla al día, aunque no haya nada anotado.
        /// </summary>
        public void PedirTodo(string alias)
        {
            Marcar(alias, "aldia");
        }

        /// <summary>
        /// -1 cuando lo que toca es la recorrida de todo lo que hay, que no se cuenta de a
        /// códigos.
        /// </summary>
        public int Pendientes(string alias)
        {
            lock (_lock)
            {
                // A full pass pending makes the count meaningless, hence -1 instead of a number of
                // codes.
                if (File.Exists(Archivo(alias, "todo")) || File.Exists(Archivo(alias, "aldia"))) return -1;

                // A code queued in several files counts once: "A" in pend and in pedis gives 1.
                return Leer(alias, "pend").Concat(Leer(alias, "pedi")).Concat(Leer(alias, "pedis")).Concat(Leer(alias, "pedip"))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            }
        }

        /// <summary>
        /// Arranque: se retoman los lotes que se habían programado o que quedaron a medio
        /// mandar cuando se reinició.
        /// </summary>
        public void Retomar()
        {
            if (!Directory.Exists(_raiz)) return;

            foreach (var alias in Directory.GetFiles(_raiz).Select(Path.GetFileNameWithoutExtension).OfType<string>().Distinct())
            {
                Despertar(alias);
            }
        }

        /// <summary>
        /// Retoma en segundo plano lo que el publicador tenga pendiente para la tienda de la
        /// empresa, por si se reinició el proceso antes de que llegara a mandarse.
        /// </summary>
        public void RetomarEmpresa(string alias)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<TiendanubePublicador>().RetomarAsync(alias);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Tiendanube: no se pudo retomar la tienda de {Alias} al arrancar", alias);
                }
            });
        }

        private void Anotar(string alias, string tipo, IEnumerable<string> codigos)
        {
            // Blank and null codes are dropped and duplicates merged case-insensitively; an empty
            // result writes nothing and wakes nobody.
            var nuevos = codigos.Select(c => c?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c!)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (nuevos.Count == 0) return;

            lock (_lock)
            {
                Directory.CreateDirectory(_raiz);
                // Appended rather than rewritten, so codes queued while a batch is in flight are
                // kept; duplicates across appends are removed on read.
                File.AppendAllLines(Archivo(alias, tipo), nuevos);
            }

            Despertar(alias);
        }

        private void Marcar(string alias, string tipo)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_raiz);
                // Flags carry their existence; the timestamp inside is read only to tell a
                // rewritten todo flag apart.
                File.WriteAllText(Archivo(alias, tipo), DateTime.Now.ToString("O"));
            }

            Despertar(alias);
        }

        private List<string> Leer(string alias, string tipo)
        {
            var archivo = Archivo(alias, tipo);
            if (!File.Exists(archivo)) return [];

            return File.ReadAllLines(archivo).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void Despertar(string alias)
        {
            // Si ya hay un trabajador para la tienda, no se levanta otro: al terminar el lote
            // vuelve a mirar el buzón y toma lo que se haya ido juntando.
            if (!_trabajando.TryAdd(alias, true)) return;

            _ = Task.Run(() => TrabajarAsync(alias));
        }

        private async Task TrabajarAsync(string alias)
        {
            try
            {
                while (true)
                {
                    // Se da tiempo a que se junten los cambios del mismo guardado.
                    await Task.Delay(Ventana);

                    var lote = Tomar(alias);
                    // An empty mailbox ends the worker; the finally block decides whether to start
                    // another.
                    if (lote.Vacio) return;

                    bool entero;
                    int fallas;
                    using (var scope = _scopes.CreateScope())
                    {
                        entero = await scope.ServiceProvider.GetRequiredService<TiendanubePublicador>()
                            .MandarAsync(alias, lote);
                    }

                    if (entero)
                    {
                        Confirmar(alias, lote);
                        _fallas.TryRemove(alias, out _);
                        // Lo que se haya anotado mientras se mandaba queda para el próximo lote
                    }
                    else
                    {
                        // Sigue anotado a propósito: el próximo intento lo retoma.
                        fallas = _fallas.AddOrUpdate(alias, 1, (_, n) => n + 1);
                        // Failure n waits entry n, capped at the last: 1→30 s, 2→2 min, 3→10 min,
                        // 4 and later→30 min.
                        await Task.Delay(Esperas[Math.Min(fallas, Esperas.Length) - 1]);
                    }
                }
            }
            catch (Exception ex)
            {
                _fallas.AddOrUpdate(alias, 1, (_, n) => n + 1);
                MyLogger.logger.Error(ex, "Tiendanube: falló el envío a la tienda de {Alias}; queda en la cola para el próximo cambio", alias);
            }
            finally
            {
                _trabajando.TryRemove(alias, out _);

                // Si algo quedó anotado mientras se mandaba y la tienda no está esperando
                // turno por una tanda que falló, se sigue. Si quedó esperando, no se le vuelve
                // a llamar la atención: la tanda de después se lo lleva.
                if (Pendientes(alias) != 0 && _fallas.GetValueOrDefault(alias) == 0) Despertar(alias);
            }
        }

        private TiendanubeLote Tomar(string alias)
        {
            lock (_lock)
            {
                // Read under the lock so the snapshot is consistent with Confirmar, which removes
                // exactly these codes later.
                if (File.Exists(Archivo(alias, "todo"))) _todoTomado[alias] = File.ReadAllText(Archivo(alias, "todo"));
                return new(File.Exists(Archivo(alias, "todo")), Leer(alias, "pend"), File.Exists(Archivo(alias, "aldia")), Leer(alias, "pedi"), File.Exists(Archivo(alias, "stock")))
                {
                    PedidosStock = Leer(alias, "pedis"),
                    PedidosPrecio = Leer(alias, "pedip"),
                };
            }
        }

        /// <summary>
        /// Se saca sólo lo que se mandó: lo que se anotó mientras el lote se publicaba queda
        /// para el próximo lote.
        /// </summary>
        private void Confirmar(string alias, TiendanubeLote lote)
        {
            lock (_lock)
            {
                // The aldia and stock flags set again while the batch was being sent are deleted
                // too, since those files hold no per-request record; a rewritten todo flag stays.
                if (lote.Todo && _todoTomado.TryRemove(alias, out var marca) && File.Exists(Archivo(alias, "todo"))
                    && File.ReadAllText(Archivo(alias, "todo")) == marca) File.Delete(Archivo(alias, "todo"));
                if (lote.AlDia) File.Delete(Archivo(alias, "aldia"));
                if (lote.Stock) File.Delete(Archivo(alias, "stock"));

                Sacar(alias, "pend", lote.Codigos);
                Sacar(alias, "pedi", lote.Pedidos);
                Sacar(alias, "pedis", lote.PedidosStock);
                Sacar(alias, "pedip", lote.PedidosPrecio);
            }
        }

        private void Sacar(string alias, string tipo, List<string> mandados)
        {
            var archivo = Archivo(alias, tipo);
            if (!File.Exists(archivo)) return;

            var hechos = mandados.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Lines are compared without trimming, matching what Anotar wrote; any code not in the
            // batch survives, even if added during the send.
            var queda = File.ReadAllLines(archivo).Where(l => l.Length > 0 && !hechos.Contains(l)).ToList();
            // An emptied file is deleted so Pendientes and Retomar see the store as idle.
            if (queda.Count == 0) File.Delete(archivo);
            else File.WriteAllLines(archivo, queda);
        }

        private string Archivo(string alias, string tipo) => Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(alias) + "." + tipo);
        private IServiceScopeFactory _scopes;
    }
}
