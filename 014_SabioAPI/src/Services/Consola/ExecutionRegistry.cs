using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using SabioAPI.Configuration;

namespace SabioAPI.Services.Consola;

/// <summary>
/// Registro in-memory de ejecuciones en curso de la Consola SQL, indexado por el GUID
/// de la ejecución, para poder cancelarla desde otra petición.
///
/// Los registros olvidados se quitan con un barrido periódico por edad, además de la
/// liberación explícita por id.
/// </summary>
public sealed class ExecutionRegistry : IDisposable
{
    private readonly ConcurrentDictionary<Guid, Entrada> _byId = new();
    private readonly TimeSpan _ttl;
    private readonly Timer _sweepTimer;
    private bool _disposed;

    public ExecutionRegistry(IOptions<ConsolaSqlOptions> options)
    {
        // At least one minute; entries older than this are dropped even if their execution is
        // still running, after which they can no longer be cancelled.
        _ttl = TimeSpan.FromMinutes(Math.Max(1, options.Value.ExecutionRegistryTtlMinutes));
        _sweepTimer = new Timer(_ => SweepExpired(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <returns>false si el id ya está en uso o tras <see cref="Dispose"/>.</returns>
    public bool Register(Guid executionId, CancellationTokenSource cts, string dueno)
    {
        // After Dispose it returns false so nothing is left registered that no one would cancel.
        return !_disposed && _byId.TryAdd(executionId, new Entrada(cts, dueno, DateTimeOffset.UtcNow));
    }

    /// <summary>Cancela solo si la ejecución existe Y pertenece a quien pide.</summary>
    public bool TryCancel(Guid executionId, string dueno)
    {
        // Another user's execution looks the same as one that does not exist: false in both cases.
        if (!_byId.TryGetValue(executionId, out var entrada) ||
            !string.Equals(entrada.Dueno, dueno, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            entrada.Cts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // Carrera con el finally del streaming
            return false;
        }
    }

    /// <summary>ReferenceEquals: solo quita la entrada si sigue siendo la de esa CTS.</summary>
    public void Release(Guid executionId, CancellationTokenSource cts)
    {
        if (_byId.TryGetValue(executionId, out var entrada) && ReferenceEquals(entrada.Cts, cts))
        {
            // Removes the exact key-value pair, so it cannot remove a newer entry registered
            // between the read and the removal.
            _byId.TryRemove(new KeyValuePair<Guid, Entrada>(executionId, entrada));
        }
    }

    private void SweepExpired()
    {
        if (_disposed)
        {
            return;
        }
        var limite = DateTimeOffset.UtcNow - _ttl;
        foreach (var item in _byId.ToArray())
        {
            // The sweep only forgets the entry; it does not cancel or dispose the CTS.
            if (item.Value.Creada < limite)
            {
                _byId.TryRemove(item);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _sweepTimer.Dispose();

        // Cancelar todo lo que quedó vivo.
        foreach (var item in _byId.ToArray())
        {
            try
            {
                item.Value.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Carrera con el finally del streaming
            }
        }
        _byId.Clear();
    }

    private sealed record Entrada(CancellationTokenSource Cts, string Dueno, DateTimeOffset Creada);
}
