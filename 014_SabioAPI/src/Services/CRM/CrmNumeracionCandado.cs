using System.Collections.Concurrent;

namespace SabioAPI.Services.CRM;

// cerrojo de proceso por alias CRM: dos chats reservando el mismo número toman
// el turno uno detrás del otro. Un proceso por alias: si Sabio llegara a correr en varias
// instancias habría que reemplazarlo por un bloqueo en la base.
internal static class CrmNumeracionCandado
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Candados = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> TomarAsync(string alias, CancellationToken ct = default)
    {
        // A null alias shares the lock of the empty alias; one semaphore per alias, never removed,
        // compared case-insensitively.
        var candado = Candados.GetOrAdd(alias ?? string.Empty, _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting throws before any Turno exists, so nothing is released.
        await candado.WaitAsync(ct);
        return new Turno(candado);
    }

    private sealed class Turno : IDisposable
    {
        private SemaphoreSlim? _candado;

        public Turno(SemaphoreSlim candado)
        {
            _candado = candado;
        }

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so the semaphore is released once only.
            var candado = Interlocked.Exchange(ref _candado, null);
            candado?.Release();
        }
    }
}
