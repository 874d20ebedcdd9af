using System.Collections.Concurrent;

namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Implementación en memoria de <see cref="IEleccionPendiente"/>.
/// </summary>
/// <remarks>
/// <para>Compartida entre el acto de consultar y el de responder: el hueco donde se encuentran las
/// dos puntas, una del lado de la herramienta de la duda y la otra del lado de quien recoge la
/// respuesta. La clave de cada elección liga por sí sola un extremo con el otro.</para>
///
/// <para>Tres mecanismos. El de abrir y esperar deja una elección a la espera; el de responder en
/// ese mismo acto la entrega; y el de recordarla para el turno siguiente cuando la persona responde
/// por otro canal. Esa recogida conserva solo la clave elegida y no el texto.</para>
///
/// <para>Sesión y usuario se comprueban en todos los puntos del viaje.</para>
/// </remarks>
public sealed class EleccionPendienteStore : IEleccionPendiente
{
    // Lo que se ha preguntado en espera de respuesta, con sesión y usuario para que nadie ajeno la
    // cierre respondiéndola.
    private readonly ConcurrentDictionary<string, Pendiente> _abiertas =
        new(StringComparer.Ordinal);

    // Lo que se ha elegido y todavía no lo ha recogido el turno siguiente. Anda en un diccionario
    // aparte porque responder y recoger pasan en distintos momentos.
    private readonly ConcurrentDictionary<string, Resuelta> _resueltas =
        new(StringComparer.Ordinal);

    // Lo que se guarda una respuesta sin recoger antes de descartarse.
    private static readonly TimeSpan VigenciaResuelta = TimeSpan.FromMinutes(10);

    /// <inheritdoc />
    public void Abrir(
        string id,
        string sesion,
        string usuario,
        IReadOnlyCollection<string> opcionesValidas,
        int minimo,
        int maximo)
    {
        // Calling Abrir again with the same id replaces the waiting question, and a later answer
        // completes only the new one.
        _abiertas[id] = new Pendiente
        {
            Sesion = sesion,
            Usuario = usuario,
            Opciones = new HashSet<string>(opcionesValidas, StringComparer.Ordinal),
            Minimo = minimo,
            Maximo = maximo,
        };
    }

    /// <inheritdoc />
    public async Task<RespuestaEleccion?> EsperarAsync(
        string id,
        TimeSpan espera,
        CancellationToken cancellationToken)
    {
        // If no question is open under this id, there is nothing to wait on. The method returns
        // null straight away instead of waiting out the full time.
        if (!_abiertas.TryGetValue(id, out var pendiente))
        {
            return null;
        }

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limite.CancelAfter(espera);

        try
        {
            // The linked source ends the wait at whichever comes first, the caller's cancellation
            // or the deadline. An answer that arrives before either is returned as it is.
            return await pendiente.Listo.Task.WaitAsync(limite.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // No han contestado a tiempo o se ha cancelado la espera.
            return null;
        }
        finally
        {
            // The question is removed on every exit path, whether answered, timed out or
            // cancelled. A late answer then finds no entry and Responder returns false.
            _abiertas.TryRemove(new KeyValuePair<string, Pendiente>(id, pendiente));
        }
    }

    /// <inheritdoc />
    public bool Responder(string id, string usuario, IReadOnlyList<string> opcionIds)
    {
        if (!_abiertas.TryGetValue(id, out var pendiente))
        {
            return false;
        }

        // Quien contesta es el usuario de la sesión donde se hizo la pregunta.
        if (!string.Equals(pendiente.Usuario, usuario, StringComparison.Ordinal))
        {
            return false;
        }

        // Blank ids are dropped and the rest are trimmed and de-duplicated before counting. For
        // example, [" a", "a", ""] counts as one choice, "a", when checked against Minimo and
        // Maximo.
        var elegidas = opcionIds
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Both bounds are inclusive. With Minimo 1 and Maximo 2, an answer with zero valid ids or
        // with three is rejected, and the question stays open.
        if (elegidas.Count < pendiente.Minimo || elegidas.Count > pendiente.Maximo)
        {
            return false;
        }

        // Y ninguna que la herramienta no ofreciera: una clave inventada no puede abrir nada.
        if (elegidas.Any(o => !pendiente.Opciones.Contains(o)))
        {
            return false;
        }

        lock (pendiente)
        {
            if (pendiente.Listo.Task.IsCompleted)
            {
                return false;
            }

            // Se deja hecho antes de despertar a nadie, para que cuando el turno siga y la recoja ya
            // esté.
            var resuelta = new Resuelta(
                pendiente.Sesion,
                pendiente.Usuario,
                elegidas,
                DateTimeOffset.UtcNow);
            _resueltas[id] = resuelta;

            // The task completes only once. If an earlier answer, text or choice, got there first,
            // this call loses.
            if (pendiente.Listo.TrySetResult(new RespuestaEleccion(elegidas)))
            {
                return true;
            }

            // La pregunta ya tenía respuesta, así que esta no se guarda.
            _resueltas.TryRemove(new KeyValuePair<string, Resuelta>(id, resuelta));
            return false;
        }
    }

    /// <inheritdoc />
    public bool ResponderTexto(string id, string usuario, string texto)
    {
        if (string.IsNullOrWhiteSpace(texto) || !_abiertas.TryGetValue(id, out var pendiente))
        {
            return false;
        }

        // El mismo perímetro de quien contesta que en Responder.
        if (!string.Equals(pendiente.Usuario, usuario, StringComparison.Ordinal))
        {
            return false;
        }

        // A free-text answer carries no option ids. It is not recorded in _resueltas, so
        // ConsumirResuelta can never pick it up.
        return pendiente.Listo.TrySetResult(
            new RespuestaEleccion([], texto.Trim()));
    }

    /// <inheritdoc />
    public void ConfirmarPorOtroCanal(string sesion, string usuario, string clave)
    {
        // A fresh random key means repeated confirmations never overwrite each other. Each one is
        // consumed separately.
        _resueltas[Guid.NewGuid().ToString("N")] =
            new Resuelta(sesion, usuario, [clave], DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public bool ConsumirResuelta(string sesion, string usuario, string clave)
    {
        // Lo caducado se descarta al pasar por ello; de lo demás se toma una que sea de esta
        // sesión, de este usuario y que contenga la clave.
        var limite = DateTimeOffset.UtcNow - VigenciaResuelta;
        // Iterating a ConcurrentDictionary while removing from it does not throw. Entries added
        // during the loop may or may not be seen.
        foreach (var (id, res) in _resueltas)
        {
            // An entry is expired once it is more than ten minutes old. It is dropped even if it
            // belongs to another session.
            if (res.Cuando < limite)
            {
                _resueltas.TryRemove(id, out _);
            }
            // Y no se devuelve dos veces: si a la vez otro camino la estaba tomando, uno solo gana.
            else if (string.Equals(res.Sesion, sesion, StringComparison.Ordinal)
                && string.Equals(res.Usuario, usuario, StringComparison.Ordinal)
                && res.Elegidas.Contains(clave, StringComparer.Ordinal)
                && _resueltas.TryRemove(id, out _))
            {
                return true;
            }
        }

        return false;
    }

    // Una pregunta viva: quién puede responder y qué opciones valen.
    private sealed class Pendiente
    {
        public required string Sesion { get; init; }

        public required string Usuario { get; init; }

        public required HashSet<string> Opciones { get; init; }

        public required int Minimo { get; init; }

        public required int Maximo { get; init; }

        public TaskCompletionSource<RespuestaEleccion> Listo { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    // Una respuesta esperando al siguiente turno.
    private sealed record Resuelta(
        string Sesion,
        string Usuario,
        IReadOnlyList<string> Elegidas,
        DateTimeOffset Cuando);
}
