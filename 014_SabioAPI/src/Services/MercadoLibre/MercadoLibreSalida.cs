using IPath = System.IO.Path;
using IDirectory = System.IO.Directory;
using IFile = System.IO.File;

using System.Collections.Concurrent;

using Comunes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// La cola del envío por venta (PROYECTO ML — envío por venta). Cada venta de Mercado Libre
/// agrega sus códigos a la cola de su negocio, y un <b>envío único</b> los manda al terminar
/// la ráfaga de ventas: así dos ventas seguidas envían una sola vez y lo que llega lleva
/// novedades de las dos. Sale <see cref="MercadoLibrePublicador.MandarAsync"/> sin esperar a
/// nadie: la venta no tiene por qué esperar a que suban a Mercado Libre; se reintenta sola.
/// </summary>
/// <remarks>
/// <para>
/// La cola vive en archivos bajo <c>salida/</c>, así sobrevive de una sesión a otra de Sabio:
/// una venta agregada al cerrar no se pierde, y <see cref="Retomar"/> la retoma al volver a
/// abrir. Dos archivos por negocio: <c>pend</c> con los códigos anotados (una línea por
/// código — no hace falta parsear JSON para agregar) y <c>todo</c>, que se crea cuando la cola
/// es «toda la tienda».
/// </para>
/// <para>
/// <b>Sin envíos en ráfaga.</b> Cada negocio tiene un solo envío corriendo a la vez: espera
/// <see cref="Ventana"/>, toma lo pendiente y lo manda; lo que se anotó mientras se mandaba
/// queda para la vuelta siguiente. <b>Un envío que no se pudo mandar se reintenta solo</b>,
/// esperando cada vez más según <see cref="Esperas"/> (la última espera se repite).
/// </para>
/// </remarks>
public sealed class MercadoLibreSalida
{
    private readonly IServiceScopeFactory _scopes;
    private readonly string _raiz;
    /// <summary>Guarda los archivos de las colas — lo corto, jamás espera.</summary>
    private readonly object _lock;
    /// <summary>
    /// Maps an alias to a running worker. Whether the key is present is the whole signal; the value
    /// is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _trabajando;
    /// <summary>
    /// Counts consecutive failed sends per alias. A missing key means zero, and a success removes
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _fallas;
    // Una sola vez por momento: muchas ventas seguidas programan muchos avisos al mismo instante, de toda la tienda.
    private readonly ConcurrentDictionary<string, bool> _programadas;

    /// <summary>La ráfaga que junta en un solo envío a las ventas seguidas de una misma cuenta.</summary>
    public static readonly TimeSpan Ventana = TimeSpan.FromSeconds(2);

    // Intentos fallidos seguidos → cuánto se espera antes del próximo (al capar en el último), así no se
    // arma el mismo reintento cada <see cref="Ventana"/> contra un servidor que ya mostró que no está.
    private static readonly TimeSpan[] Esperas =
    [
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
    ];

    public MercadoLibreSalida(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        _raiz = IPath.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "salida");
        _lock = new object();
        _trabajando = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        _fallas = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _programadas = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    // ----- API -----------------------------------------------------------------------------

    /// <summary>Programa el envío de <b>toda la tienda</b> para cuando venza la espera de Mercado Libre.</summary>
    public void ProgramarTodo(string alias, DateTime cuando)
    {
        TimeSpan espera = cuando - DateTime.Now;
        // The delay is measured against the local clock. Times already past, or more than 30 days
        // ahead, are ignored.
        if (espera <= TimeSpan.Zero || espera > TimeSpan.FromDays(30)) return; // el reloj de hoy: sin espera, o no creíble
        // The key combines the alias with the exact instant in round-trip format, so different
        // instants for the same alias are each scheduled.
        if (!_programadas.TryAdd($"{alias}|{cuando:O}", true)) return; // ya hay un envío para ese mismo momento

        _ = Task.Run(async () =>
        {
            await Task.Delay(espera);
            // The key is removed before enqueueing, so a later schedule for that same instant can
            // be added again.
            _programadas.TryRemove($"{alias}|{cuando:O}", out _);
            EncolarTodo(alias);
        });
    }

    /// <summary>Anota códigos en la cola y, si todavía no hay envío corriendo, lo deja para el de la ráfaga.</summary>
    public void Encolar(string alias, IEnumerable<string> codigos)
    {
        // Codes are trimmed, blanks are dropped and duplicates removed ignoring case. If nothing
        // remains, no file is touched and no worker is woken.
        var cola = codigos.Select(c => c?.Trim()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (cola.Count == 0) return;

        lock (_lock)
        {
            IDirectory.CreateDirectory(_raiz);
            // Each call appends one line per code. Repeats across calls are allowed, because Tomar
            // and Pendientes remove them when reading.
            IFile.AppendAllLines(Archivo(alias, "pend"), cola);
        }

        Despertar(alias);
    }

    /// <summary>Marca la cola de la tienda entera: el próximo envío la vuelve a mostrar de punta a punta.</summary>
    public void EncolarTodo(string alias)
    {
        lock (_lock)
        {
            IDirectory.CreateDirectory(_raiz);
            // Only the file's existence matters; its timestamp content is never read.
            IFile.WriteAllText(Archivo(alias, "todo"), DateTime.Now.ToString("O"));
        }

        Despertar(alias);
    }

    /// <summary>Cuántos productos están esperando envío: <c>-1</c> si la cola completa, <c>0</c> si no hay nada.</summary>
    public int Pendientes(string alias)
    {
        lock (_lock)
        {
            // A whole-store flag takes priority over any count of pending codes.
            if (IFile.Exists(Archivo(alias, "todo"))) return -1;
            string path = Archivo(alias, "pend");
            return IFile.Exists(path) ? IFile.ReadAllLines(path).Distinct(StringComparer.OrdinalIgnoreCase).Count() : 0;
        }
    }

    /// <summary>Retoma las colas con pendientes de la sesión anterior (al arrancar).</summary>
    public void Retomar()
    {
        if (!IDirectory.Exists(_raiz)) return;

        foreach (string alias in IDirectory.GetFiles(_raiz).Select(IPath.GetFileNameWithoutExtension).Distinct()!)
            Despertar(alias);
    }

    // ----- trabajo -------------------------------------------------------------------------

    private void Despertar(string alias)
    {
        // TryAdd is the gate: only the caller that adds the key starts a worker.
        if (!_trabajando.TryAdd(alias, true)) return; // ya hay un envío corriendo para este negocio

        _ = Task.Run(() => TrabajarAsync(alias));
    }

    private async Task TrabajarAsync(string alias)
    {
        try
        {
            while (true)
            {
                await Task.Delay(Ventana); // la ráfaga: junta a las ventas seguidas en un solo envío

                (bool todo, List<string> codigos) = Tomar(alias);
                // The loop ends only when the queue is empty. The finally block then checks again
                // for codes that arrived in between.
                if (!todo && codigos.Count == 0) return;

                bool mandado;
                // A new scope is created for each send, so every send gets its own publisher
                // instance.
                using (IServiceScope scope = _scopes.CreateScope())
                {
                    MercadoLibrePublicador publicador = scope.ServiceProvider.GetRequiredService<MercadoLibrePublicador>();
                    mandado = await publicador.MandarAsync(alias, todo, codigos);
                }

                if (mandado)
                {
                    // Only what was taken is confirmed. Codes added during the send remain for the
                    // next pass.
                    Confirmar(alias, todo, codigos);
                    _fallas.TryRemove(alias, out _);
                }
                else
                {
                    // El envío no se pudo mandar: queda anotado y el bucle insiste, esperando cada vez
                    // más para no reventar una API que ya dijo que no.
                    int intento = _fallas.AddOrUpdate(alias, 1, (_, n) => n + 1);
                    // For example, failure 1 waits 30 s and failure 2 waits 2 min. Failures 4, 5,
                    // 6 and so on all wait 30 min.
                    await Task.Delay(Esperas[Math.Min(intento, Esperas.Length) - 1]);
                }
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Mercado Libre: falló el envío de {Alias}; queda en la cola para el próximo cambio", alias);
        }
        finally
        {
            _trabajando.TryRemove(alias, out _);

            // Lo que se anotó entre la última vuelta y liberar la cola no encontró quién lo mandara:
            // si no venimos de una falla, se vuelve a despertar.
            if (Pendientes(alias) != 0 && _fallas.GetValueOrDefault(alias) == 0)
                Despertar(alias);
        }
    }

    // ----- la cola -------------------------------------------------------------------------

    private (bool Todo, List<string> Codigos) Tomar(string alias)
    {
        lock (_lock)
        {
            bool todo = IFile.Exists(Archivo(alias, "todo"));
            string path = Archivo(alias, "pend");
            List<string> codigos = IFile.Exists(path)
                ? IFile.ReadAllLines(path).Where(l => l.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
            return (todo, codigos);
        }
    }

    private void Confirmar(string alias, bool todo, List<string> codigos)
    {
        lock (_lock)
        {
            if (todo) IFile.Delete(Archivo(alias, "todo"));

            string path = Archivo(alias, "pend");
            if (!IFile.Exists(path)) return;

            var mandados = codigos.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each line is compared with the sent codes ignoring case, and blank lines are
            // dropped.
            List<string> quedan = IFile.ReadAllLines(path).Where(l => l.Length > 0 && !mandados.Contains(l)).ToList();
            if (quedan.Count == 0) IFile.Delete(path);
            else IFile.WriteAllLines(path, quedan); // lo que se anotó mientras se mandaba espera el próximo envío
        }
    }

    private string Archivo(string alias, string tipo) => IPath.Combine(_raiz, $"{MercadoLibreActividad.NombreSeguro(alias)}.{tipo}");
}
